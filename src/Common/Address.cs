/*
 * Wraps a 64-bit offset that is parsed from 0x-prefixed hex or from decimal and printed as
 * 0x-prefixed uppercase hex, for example 255 as 0xFF.
 */
using System;
using System.Globalization;

namespace Intel.DAL.Services.CommandsLibrary.Common
{
    public class Address
    {
        public Address(ulong offset)
        {
            Offset = offset;
        }

        public ulong Offset { get; }

        public static Address Parse(string text) => new Address(text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? ulong.Parse(text.Substring(2), NumberStyles.HexNumber) : ulong.Parse(text));

        public override string ToString() => "0x" + Offset.ToString("X");
    }
}
