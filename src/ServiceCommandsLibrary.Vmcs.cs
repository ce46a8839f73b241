/*
 * Serves VMCS field access and enclave structure views over target memory through MemoryBits.
 * MemoryBits reads the bytes covering a bit field, optionally deposits a new value and writes them
 * back, and returns the field. VmcsField checks the thread's vmcsptr register and the encoding,
 * sets an error code, and turns the encoding into a 64-bit slot in the block that pointer
 * addresses; the array overloads repeat this per element. The SE commands wrap an address in a
 * StructureView whose text layout gives each field's bit offset and width, so every field read or
 * write goes to target memory at that moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Common.IState;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.CommandsLibrary
{
    public partial class ServiceCommandsLibrary : IVmcsCommands, ISECommands
    {
        #region IVmcsCommands

        public string VmcsinfoAll(string infoKind) => PerThread(thread => Vmcsptr(thread, infoKind));
        public BitData Vmcsinfo(LNodeThread thread, string infoKind) => Vmcsptr(thread, infoKind);
        /// <summary>
        /// Reads and writes the thread register named by ptrKind itself, while VmcsField always
        /// uses the one named vmcsptr.
        /// </summary>
        public BitData Vmcsptr(LNodeThread thread, string ptrKind) => thread.Registers[ptrKind];
        /// <summary>
        /// Stored as 64 bits, whatever the register held before.
        /// </summary>
        public void Vmcsptr(LNodeThread thread, string ptrKind, ulong newValue) => thread.Registers[ptrKind] = new BitData(64, newValue);
        public void Vmcsread(LNodeThread thread, uint encoding, out BitData data, out BitData error) => data = VmcsField(thread, encoding, null, out error);

        /// <summary>
        /// Both outputs get one entry per encoding; an element that fails has null data and its own
        /// error code, and the others still run.
        /// </summary>
        public void Vmcsread(LNodeThread thread, uint[] encoding, out BitData[] data, out BitData[] error)
        {
            data = new BitData[encoding.Length];
            error = new BitData[encoding.Length];
            for (int i = 0; i < encoding.Length; i++)
                Vmcsread(thread, encoding[i], out data[i], out error[i]);
        }

        public void Vmcswrite(LNodeThread thread, uint encoding, BitData data, out BitData error) => VmcsField(thread, encoding, data, out error);

        /// <summary>
        /// data is indexed in step with encoding, so it needs at least as many entries; writes go
        /// in order, and one failing element does not stop the rest.
        /// </summary>
        public void Vmcswrite(LNodeThread thread, uint[] encoding, BitData[] data, out BitData[] error)
        {
            error = new BitData[encoding.Length];
            for (int i = 0; i < encoding.Length; i++)
                Vmcswrite(thread, encoding[i], data[i], out error[i]);
        }

        // Writes data first unless it is null; null on an error.
        static BitData VmcsField(LNodeThread thread, uint encoding, BitData data, out BitData error)
        {
            // A pointer of all ones means none is loaded and yields error 1.
            ulong vmcs = thread.Registers["vmcsptr"].ToUInt64();
            // High access needs bits 0 and 13 both set, so it applies to width codes 1 and 3, and
            // takes the upper 32 bits of the field's slot.
            bool high = (encoding & 0x2001) == 0x2001; // bit 0 of a 64-bit field
            // The first failure wins: 1 for no pointer, 12 when any bit of 0xFFFF93C0 is set
            // (leaving bits 0-5, 10-11 and 13-14 usable), 13 when writing a field whose bits 10-11
            // equal 1, else 0.
            error = new BitData(32, vmcs == ulong.MaxValue ? 1 : (encoding & 0xFFFF93C0) != 0 ? 12 : data != null && (encoding >> 10 & 3) == 1 ? 13 : 0);
            // Slot = index (bits 1-5) + 32 × type (bits 10-11) + 128 × width (bits 13-14), 64 bits
            // each, so slots run 0 to 511; encoding 0x681E has index 15, type 2 and width 3,
            // giving slot 463, bit offset 29632 (byte 3704) and a 64-bit access.
            return error.Value != 0 ? null : MemoryBits(thread, vmcs, 64 * ((encoding >> 1 & 0x1F) | (encoding >> 10 & 3) << 5 | (encoding >> 13 & 3) << 7) + (high ? 32u : 0),
                high ? 32 : new uint[] { 16, 64, 32, 64 }[encoding >> 13 & 3], data);
        }

        #endregion

        #region ISECommands

        /// <summary>
        /// A plain 64-bit access at address with no bit offset; the write form drops the value
        /// MemoryBits returns.
        /// </summary>
        public BitData edbgread(LNodeThread thread, Address address) => MemoryBits(thread, address.Offset, 0, 64, null);
        public void edbgwrite(LNodeThread thread, Address address, BitData writeValue) => MemoryBits(thread, address.Offset, 0, 64, writeValue);

        // NAME:bit offset:bits
        public IStateNav get_SECS(LNodeThread thread, Address address) => new StructureView(thread, address, "SIZE:0:64 BASEADDR:64:64 SSAFRAMESIZE:128:32 MISCSELECT:160:32 ATTRIBUTES:384:128");
        public IStateNav get_EPCM(LNodeThread thread, Address address) => new StructureView(thread, address, "R:0:1 W:1:1 X:2:1 PT:8:8 ENCLAVEADDRESS:64:64");
        public IStateNav get_TCS(LNodeThread thread, Address address) => new StructureView(thread, address, "STATE:0:64 FLAGS:64:64 OSSA:128:64 CSSA:192:32 NSSA:224:32 OENTRY:256:64");
        /// <summary>
        /// Eighteen names at 64-bit steps, so RAX is at bit 0 and RIP at 17 × 64 = 1088.
        /// </summary>
        public IStateNav get_SSA(LNodeThread thread, Address address) => new StructureView(thread, address, string.Join(" ", "RAX RCX RDX RBX RSP RBP RSI RDI R8 R9 R10 R11 R12 R13 R14 R15 RFLAGS RIP".Split(' ').Select((name, i) => name + ":" + 64 * i + ":64")));

        /// <summary>
        /// Sets bit 0 of TCS FLAGS and keeps the other bits; the view reads memory for the old
        /// value and again when writing it back.
        /// </summary>
        public void set_debugoptin(LNodeThread thread, Address address)
        {
            IStateNav tcs = get_TCS(thread, address);
            tcs["FLAGS"] = new BitData(64, tcs["FLAGS"].Value | 1);
        }

        // Writes value first unless it is null.
        static BitData MemoryBits(LNodeThread thread, ulong address, uint offset, uint size, BitData value)
        {
            // Bytes needed to cover the field from its first byte: offset 29 and size 32 start at
            // byte 3, bit 5, and need (5 + 32 + 7) / 8 = 5 bytes.
            int count = (int)(offset % 8 + size + 7) / 8;
            BitData bytes = FromBytes(thread.Read(address + offset / 8, count));
            // A write deposits into the fetched bytes and writes all of them back, so bits outside
            // the field keep what was just read.
            if (value != null)
            {
                bytes.Deposit(offset % 8, size, value.Value);
                thread.Write(address + offset / 8, bytes.ToBytes());
            }
            // On a write, this is the field as it now stands in the buffer, not a fresh read.
            return bytes.Extract(offset % 8, size);
        }

        /// <summary>A structure in target memory, read and written through the thread on each access.</summary>
        class StructureView(LNodeThread thread, Address address, string layout) : IStateNav
        {
            /// <summary>
            /// Maps each field name to its bit offset and width; a repeated name makes construction
            /// throw, and an unknown name throws KeyNotFoundException on access.
            /// </summary>
            readonly Dictionary<string, uint[]> fields = layout.Split(' ').ToDictionary(entry => entry.Split(':')[0], entry => Array.ConvertAll(entry.Split(':')[1..], uint.Parse));

            public BitData this[string field]
            {
                get => MemoryBits(thread, address.Offset, fields[field][0], fields[field][1], null);
                set => MemoryBits(thread, address.Offset, fields[field][0], fields[field][1], value);
            }

            /// <summary>
            /// Reads every field from memory again to build one line per field.
            /// </summary>
            public override string ToString() => Lines(fields.Keys.Select(field => field + " = " + this[field]));
        }

        #endregion
    }
}
