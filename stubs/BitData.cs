// Stand-in for Intel.DAL.Common.BinaryUtilities: a value of a given bit width over BigInteger.
using System;
using System.Numerics;

namespace Intel.DAL.Common.BinaryUtilities
{
    public class BitData
    {
        public BitData(uint bitSize, BigInteger value)
        {
            BitSize = bitSize;
            Value = value & Mask(bitSize);
        }

        public uint BitSize { get; }

        public BigInteger Value { get; private set; }

        static BigInteger Mask(uint size) => (BigInteger.One << (int)size) - 1;

        public ulong ToUInt64() => (ulong)(Value & ulong.MaxValue);

        public BitData Extract(uint offset, uint size) => new BitData(size, Value >> (int)offset);

        public void Deposit(uint offset, uint size, BigInteger value)
        {
            BigInteger field = Mask(size) << (int)offset;
            Value = (Value & ~field | value << (int)offset & field) & Mask(BitSize);
        }

        public byte[] ToBytes()
        {
            byte[] bytes = new byte[(BitSize + 7) / 8];
            byte[] value = Value.ToByteArray(true);
            Array.Copy(value, bytes, Math.Min(value.Length, bytes.Length));
            return bytes;
        }

        public override string ToString() => "0x" + Value.ToString("X").TrimStart('0').PadLeft((int)(BitSize + 3) / 4, '0');
    }
}
