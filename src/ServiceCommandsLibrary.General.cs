/*
 * General and hook commands: bit fields, memory, I/O ports, MSRs, CPUID, resets, status and
 * waiting, all on the Target's state or per-thread data. Memory commands go through thread.Read
 * and thread.Write and pack bytes into BitData with FromBytes, first byte lowest. Port commands
 * treat Target.IoPorts as single bytes, low byte at the lowest port. Resets and power-good pulses
 * reset the threads behind a port and, unless that port ignores them, record an event in
 * pendingEvents, which WaitForEvent consumes together with halts seen on polled ports. Holdhook
 * sets a hook level, while Pulsehook only counts pulses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.CommandsLibrary.Common;

namespace Intel.DAL.Services.CommandsLibrary
{
    public partial class ServiceCommandsLibrary : IGeneralCommands, IHooksCommands
    {
        /// <summary>
        /// Holds events raised by ResetPort and not yet taken; a successful wait clears only the
        /// bits it asked for.
        /// </summary>
        EventType pendingEvents;

        #region IGeneralCommands

        public BitData Bits(LNodeThread thread, string register, uint offset, uint size) => Bits(thread.Registers[register], offset, size);
        public void Bits(LNodeThread thread, string register, uint offset, uint size, ulong newValue) => Bits(thread, register, offset, size, new BitData(64, newValue));
        public void Bits(LNodeThread thread, string register, uint offset, uint size, BitData newValue) => Bits(thread.Registers[register], offset, size, newValue);
        /// <summary>
        /// The ulong forms first place the value in a 64-bit BitData.
        /// </summary>
        public BitData Bits(ulong value, uint offset, uint size) => Bits(new BitData(64, value), offset, size);
        public BitData Bits(BitData value, uint offset, uint size) => value.Extract(offset, size);

        /// <summary>
        /// The value is changed in a local BitData that is returned; the caller's ulong cannot
        /// change.
        /// </summary>
        public BitData Bits(ulong value, uint offset, uint size, ulong newValue)
        {
            BitData result = new BitData(64, value);
            Bits(result, offset, size, newValue);
            return result;
        }

        public void Bits(BitData value, uint offset, uint size, ulong newValue) => Bits(value, offset, size, new BitData(64, newValue));
        public void Bits(BitData value, uint offset, uint size, BitData newValue) => value.Deposit(offset, size, newValue.Value);
        /// <summary>
        /// Register index 0 to 3 selects eax, ebx, ecx or edx from the stored leaf.
        /// </summary>
        public BitData Cpuid_eax(LNodeThread thread) => Cpuid(thread, 0);
        public BitData Cpuid_eax(LNodeThread thread, uint eax, uint? ecx) => Cpuid(thread, 0, eax, ecx);
        public BitData Cpuid_ebx(LNodeThread thread) => Cpuid(thread, 1);
        public BitData Cpuid_ebx(LNodeThread thread, uint eax, uint? ecx) => Cpuid(thread, 1, eax, ecx);
        public BitData Cpuid_ecx(LNodeThread thread) => Cpuid(thread, 2);
        public BitData Cpuid_ecx(LNodeThread thread, uint eax, uint? ecx) => Cpuid(thread, 2, eax, ecx);
        public BitData Cpuid_edx(LNodeThread thread) => Cpuid(thread, 3);
        public BitData Cpuid_edx(LNodeThread thread, uint eax, uint? ecx) => Cpuid(thread, 3, eax, ecx);
        /// <summary>
        /// Dport spans 4 bytes from portNumber, Wport 2 and Port 1.
        /// </summary>
        public BitData Dport(LNodeThread thread, uint portNumber) => ReadPorts(portNumber, 4);
        public void Dport(LNodeThread thread, uint portNumber, uint newValue) => Dport(thread, portNumber, new BitData(32, newValue));
        public void Dport(LNodeThread thread, uint portNumber, BitData newValue) => WritePorts(portNumber, 4, newValue);
        /// <summary>
        /// For a thread, a register with that name takes precedence; otherwise the name is looked
        /// up in the node's Properties.
        /// </summary>
        public string Display(Node device, string registerNameOrSNL) => registerNameOrSNL + " = " + (device is LNodeThread thread && thread.Registers.TryGetValue(registerNameOrSNL, out BitData value) ? value : device.Properties[registerNameOrSNL]);
        /// <summary>
        /// Always eight uppercase hex digits, for example 0x0000ABCD.
        /// </summary>
        public string Idcode(LNode device) => "0x" + device.Idcode.ToString("X8");
        public bool Ignorepowergood(PNodeDebugPort debugPort) => Setting(debugPort, "Ignorepowergood", false);
        public void Ignorepowergood(PNodeDebugPort debugPort, bool doIgnore) => debugPort.Properties["Ignorepowergood"] = doIgnore;
        public bool Ignoreresetdetection(PNodeDebugPort debugPort) => Setting(debugPort, "Ignoreresetdetection", false);
        public void Ignoreresetdetection(PNodeDebugPort debugPort, bool doIgnore) => debugPort.Properties["Ignoreresetdetection"] = doIgnore;
        /// <summary>
        /// Mem is a Memblock of one item of dataSize bytes.
        /// </summary>
        public BitData Mem(LNodeThread thread, Address address, uint dataSize) => Memblock(thread, address, 1, dataSize);
        public void Mem(LNodeThread thread, Address address, uint dataSize, ulong newValue) => Mem(thread, address, dataSize, new BitData(64, newValue));
        /// <summary>
        /// The value is re-wrapped at 8 * dataSize bits, so Mem with size 4 and 0xDEADBEEF writes
        /// exactly 4 bytes.
        /// </summary>
        public void Mem(LNodeThread thread, Address address, uint dataSize, BitData newValue) => Memblock(thread, address, 1, dataSize, new BitData(8 * dataSize, newValue.Value));
        /// <summary>
        /// count * dataSize bytes come back as one BitData, first byte lowest.
        /// </summary>
        public BitData Memblock(LNodeThread thread, Address address, uint count, uint dataSize) => FromBytes(thread.Read(address.Offset, (int)(count * dataSize)));
        public BitData Memblock(LNodeThread thread, Address address, Address toaddress, uint dataSize) => Memblock(thread, address, Count(address, toaddress, dataSize), dataSize);
        public void Memblock(LNodeThread thread, Address address, uint count, uint dataSize, ulong[] values) => Memblock(thread, address, count, dataSize, Items(values, dataSize));

        public void Memblock(LNodeThread thread, Address address, uint count, uint dataSize, BitData values)
        {
            // The pattern repeats to fill count * dataSize bytes: bytes AB CD over 3 items of 2
            // give AB CD AB CD AB CD.
            byte[] pattern = values.ToBytes();
            thread.Write(address.Offset, Enumerable.Range(0, (int)(count * dataSize)).Select(i => pattern[i % pattern.Length]).ToArray());
        }

        public void Memblock(LNodeThread thread, Address address, Address toaddress, uint dataSize, ulong[] values) => Memblock(thread, address, Count(address, toaddress, dataSize), dataSize, Items(values, dataSize));
        public void Memblock(LNodeThread thread, Address address, Address toaddress, uint dataSize, BitData values) => Memblock(thread, address, Count(address, toaddress, dataSize), dataSize, values);

        /// <summary>
        /// Prints 16 bytes per line, each line prefixed by its own address, with each dataSize
        /// group formatted by BitData minus its first two characters; 8 bytes of size 1 fit on one
        /// line.
        /// </summary>
        public string Memdump(LNodeThread thread, Address address, uint count, uint dataSize) => Lines(thread.Read(address.Offset, (int)(count * dataSize)).Chunk(16).Select((line, i) =>
            $"0x{address.Offset + 16 * (ulong)i:X16}: " + string.Join(" ", line.Chunk((int)dataSize).Select(item => FromBytes(item).ToString()[2..]))));

        public string Memdump(LNodeThread thread, Address address, Address toaddress, uint dataSize) => Memdump(thread, address, Count(address, toaddress, dataSize), dataSize);
        /// <summary>
        /// The length is the whole file size.
        /// </summary>
        public void Memload(LNodeThread thread, string filename, Address address) => Memload(thread, filename, address, (uint)new FileInfo(filename).Length);
        /// <summary>
        /// With item size 1 the range is an inclusive byte count, so 0x100 to 0x1FF loads 256
        /// bytes.
        /// </summary>
        public void Memload(LNodeThread thread, string filename, Address address, Address toAddress) => Memload(thread, filename, address, Count(address, toAddress, 1));
        /// <summary>
        /// Writes at most length bytes; a shorter file writes all of its bytes.
        /// </summary>
        public void Memload(LNodeThread thread, string filename, Address address, uint length) => thread.Write(address.Offset, File.ReadAllBytes(filename).Take((int)length).ToArray());
        public void Memsave(LNodeThread thread, string filename, Address address, Address toAddress, bool overwrite) => Memsave(thread, filename, address, Count(address, toAddress, 1), overwrite);

        /// <summary>
        /// When overwrite is false, FileMode.CreateNew throws an IOException if the file already
        /// exists.
        /// </summary>
        public void Memsave(LNodeThread thread, string filename, Address address, uint length, bool overwrite)
        {
            using FileStream file = new(filename, overwrite ? FileMode.Create : FileMode.CreateNew);
            file.Write(thread.Read(address.Offset, (int)length));
        }

        public void MemCheck(LNodeThread thread, Address address, ulong offset, out ulong limit)
        {
            // limit is the largest offset from address that stays inside Memory: with 0x1000 bytes
            // and address 0xF00 it is 0xFF, and any larger offset throws.
            limit = (ulong)Target.Memory.Length - 1 - address.Offset;
            if (offset > limit)
                throw new ArgumentOutOfRangeException(nameof(offset));
        }

        /// <summary>
        /// An MSR that was never written reads as 0.
        /// </summary>
        public BitData Msr(LNodeThread thread, uint registerIndex) => new BitData(64, thread.Msrs.GetValueOrDefault(registerIndex));
        public void Msr(LNodeThread thread, uint registerIndex, BitData newValue) => thread.Msrs[registerIndex] = newValue.ToUInt64();
        public BitData[] Msrs(LNodeThread thread, uint[] registerIndices) => registerIndices.Select(index => Msr(thread, index)).ToArray();

        /// <summary>
        /// Indices and values pair by position, so values must be at least as long as
        /// registerIndices.
        /// </summary>
        public void Msrs(LNodeThread thread, uint[] registerIndices, BitData[] values)
        {
            for (int i = 0; i < registerIndices.Length; i++)
                Msr(thread, registerIndices[i], values[i]);
        }

        public string Msrall(uint registerIndex) => PerThread(thread => Msr(thread, registerIndex));
        public void Msrall(uint registerIndex, BitData newValue) => Target.Threads.ForEach(thread => Msr(thread, registerIndex, newValue));
        /// <summary>
        /// Lists hooks 0 to 7 as 1 or 0, then the OBS byte as two hex digits, such as "HOOK0=1 ...
        /// OBS=0x05".
        /// </summary>
        public string Pins(LNode device) => string.Concat(Enumerable.Range(0, 8).Select(hook => $"HOOK{hook}={(Hookstatus(device.Chain.DebugPort, (uint)hook) ? 1 : 0)} ")) + $"OBS=0x{device.Chain.DebugPort.ObsPins:X2}";
        /// <summary>
        /// Runs the report for each device on the same chain whose Package equals packageName.
        /// </summary>
        public string Pins(LNode device, string packageName) => PackageLines(device, packageName, Pins);
        /// <summary>
        /// True only if every port polls, and true when there are no ports.
        /// </summary>
        public bool Polling() => Target.DebugPorts.All(Polling);
        public bool Polling(PNodeDebugPort debugPort) => Setting(debugPort, "Polling", true);
        public void Polling(PNodeDebugPort debugPort, bool enable) => debugPort.Properties["Polling"] = enable;
        public void Polling(bool enable) => Target.DebugPorts.ForEach(port => Polling(port, enable));
        public BitData Port(LNodeThread thread, uint portNumber) => ReadPorts(portNumber, 1);
        public void Port(LNodeThread thread, uint portNumber, byte newValue) => Port(thread, portNumber, new BitData(8, newValue));
        public void Port(LNodeThread thread, uint portNumber, BitData newValue) => WritePorts(portNumber, 1, newValue);
        public void Pulsepwrgood() => Target.DebugPorts.ForEach(port => Pulsepwrgood(port, null, null, null, null));
        public void Pulsepwrgood(PNodeDebugPort debugPort) => Pulsepwrgood(debugPort, null, null, null, null);

        public void Pulsepwrgood(PNodeDebugPort debugPort, uint? timeOut, uint? sleep, uint? count, uint? hookPin)
        {
            uint hook = hookPin ?? 0;
            // A null count means one pulse; sleep applies only between pulses, so 3 pulses sleep
            // twice.
            for (uint pulse = 0; pulse < (count ?? 1); pulse++)
            {
                if (pulse > 0)
                    Thread.Sleep((int)(sleep ?? 0));
                // Each pulse adds 1 to the hook's pulse count.
                Pulsehook(debugPort, hook, false, 1);
            }
            // Then waits up to timeOut milliseconds, 1000 by default, for Hookstatus of that hook
            // to read true, and throws TimeoutException otherwise.
            if (!SpinWait.SpinUntil(() => Hookstatus(debugPort, hook), (int)(timeOut ?? 1000)))
                throw new TimeoutException();
            // PowerGood is recorded unless this port ignores power good.
            ResetPort(debugPort, EventType.PowerGood, Ignorepowergood(debugPort));
        }

        public string Regs(LNodeThread thread) => RegisterLines(thread, false);
        public void Reset(string resetcommand) => Target.DebugPorts.ForEach(port => Reset(resetcommand, port));

        public void Reset(string resetcommand, PNodeDebugPort debugPort)
        {
            // A cold reset also zeroes all memory and drops the cache; a warm reset only resets
            // threads; any other command throws before anything is reset.
            if (resetcommand == "cold")
            {
                Array.Clear(Target.Memory);
                Target.Cache.Clear();
            }
            else if (resetcommand != "warm")
                throw new ArgumentException("Unknown reset command " + resetcommand);
            ResetPort(debugPort, EventType.Reset, Ignoreresetdetection(debugPort));
        }

        /// <summary>
        /// Produces one line per thread.
        /// </summary>
        public string Status() => Lines(Target.Threads.Select(Status));
        /// <summary>
        /// A thread reports "halted at" with its rip or "running"; any other device reports its
        /// idcode.
        /// </summary>
        public string Status(LNode device) => device.Name + ": " + (device is LNodeThread thread ? (thread.Halted ? "halted at " + thread.Registers["rip"] : "running") : "idcode " + Idcode(device));
        public string Status(LNode device, string packageName) => PackageLines(device, packageName, Status);
        /// <summary>
        /// Returns the index IndexOf gives for the device in its chain's device list.
        /// </summary>
        public int Tapport(LNode device) => device.Chain.Devices.IndexOf(device);
        /// <summary>
        /// Scans once and prints each device's name with its idcode as 8 hex digits.
        /// </summary>
        public string Tapresetidcodes() => Lines(ScanIdcodes().Select(pair => $"{pair.Key.Name}: 0x{pair.Value:X8}"));
        public int Tapresetidcodescount() => ScanIdcodes().Count;
        public void Upload(LNodeThread thread, string filename, Address address, Address toAddress, bool overwrite) => Memsave(thread, filename, address, toAddress, overwrite);
        public void Upload(LNodeThread thread, string filename, Address address, uint length, bool overwrite) => Memsave(thread, filename, address, length, overwrite);
        /// <summary>
        /// uint.MaxValue seconds means waiting with no timeout, through Seconds below.
        /// </summary>
        public bool WaitForEvent(int events) => WaitForEvent(events, uint.MaxValue);

        public bool WaitForEvent(int events, uint seconds)
        {
            // Break counts as raised while any thread on a polled port is halted, joined with
            // pendingEvents and masked by events, so waiting for Break|Reset (3) ends when either
            // appears.
            if (!SpinWait.SpinUntil(() => (((Target.Threads.Any(HaltSeen) ? EventType.Break : 0) | pendingEvents) & (EventType)events) != 0, Seconds(seconds)))
                return false;
            // Only the requested bits leave pendingEvents; Break comes from the halt state itself,
            // so it keeps satisfying waits while the thread stays halted.
            pendingEvents &= ~(EventType)events;
            return true;
        }

        public void Wait() => Wait(uint.MaxValue);
        /// <summary>
        /// Succeeds when every thread is halted or sits behind a port with polling off; returns
        /// false on timeout.
        /// </summary>
        public bool Wait(uint seconds) => SpinWait.SpinUntil(() => Target.Threads.All(thread => thread.Halted || !Polling(thread.Chain.DebugPort)), Seconds(seconds));
        public void Wait(LNodeThread thread) => Wait(thread, uint.MaxValue);
        /// <summary>
        /// A thread behind a port with polling off never counts as halted here.
        /// </summary>
        public bool Wait(LNodeThread thread, uint seconds) => SpinWait.SpinUntil(() => HaltSeen(thread), Seconds(seconds));
        public bool Wait(EventType eEvents, uint seconds) => WaitForEvent((int)eEvents, seconds);
        public bool Wait(EventType eEvents) => WaitForEvent((int)eEvents);
        public BitData Wport(LNodeThread thread, uint portNumber) => ReadPorts(portNumber, 2);
        public void Wport(LNodeThread thread, uint portNumber, ushort newValue) => Wport(thread, portNumber, new BitData(16, newValue));
        public void Wport(LNodeThread thread, uint portNumber, BitData newValue) => WritePorts(portNumber, 2, newValue);
        public string Xmregs(LNodeThread thread) => RegisterLines(thread, true);
        /// <summary>
        /// Resets the TAP of every device on the chain.
        /// </summary>
        public void ResetTap(PNodeJtag jtagNode) => jtagNode.Devices.ForEach(device => device.ResetTap());
        /// <summary>
        /// A target reset is a warm reset of that one port.
        /// </summary>
        public void ResetTarget(PNodeDebugPort debugPort) => Reset("warm", debugPort);

        #endregion

        #region IHooksCommands

        public void Holdhook(uint hook, bool assertHook) => Target.DebugPorts.ForEach(port => Holdhook(port, hook, assertHook));
        /// <summary>
        /// Sets the level that Hookstatus reads; the pulse counts kept by Pulsehook are a separate
        /// dictionary.
        /// </summary>
        public void Holdhook(PNodeDebugPort debugPort, uint hook, bool assertHook) => debugPort.Hooks[hook] = assertHook;
        /// <summary>
        /// A hook never set reads false.
        /// </summary>
        public bool Hookstatus(PNodeDebugPort debugPort, uint hook) => debugPort.Hooks.GetValueOrDefault(hook);
        public void Pulsehook(uint hook, bool assertHook, uint count) => Target.DebugPorts.ForEach(port => Pulsehook(port, hook, assertHook, count));
        /// <summary>
        /// Counts add up, so two calls with count 3 leave 6.
        /// </summary>
        public void Pulsehook(PNodeDebugPort debugPort, uint hook, bool assertHook, uint count) => debugPort.HookPulses[hook] = debugPort.HookPulses.GetValueOrDefault(hook) + count;

        #endregion

        // eax null: the inputs are the low 32 bits of rax and rcx.
        BitData Cpuid(LNodeThread thread, int register, uint? eax = null, uint? ecx = null)
        {
            // The key puts eax in the high 32 bits and ecx in the low 32 bits: eax 7 with ecx 0
            // gives 0x700000000.
            ulong leaf = eax == null ? thread.Registers["rax"].ToUInt64() << 32 | (uint)thread.Registers["rcx"].ToUInt64() : (ulong)eax << 32 | (ecx ?? 0);
            // An unknown leaf uses a fresh all-zero array, so every register reads 0.
            return new BitData(32, thread.Cpuid.GetValueOrDefault(leaf, new uint[4])[register]);
        }

        /// <summary>
        /// Bytes are read as unsigned little-endian, 8 bits each: bytes 01 02 give 0x0201.
        /// </summary>
        static BitData FromBytes(byte[] bytes) => new BitData(8 * (uint)bytes.Length, new BigInteger(bytes, true));
        /// <summary>
        /// Each value is cut or widened to dataSize bytes, and the pieces are concatenated in
        /// order.
        /// </summary>
        static BitData Items(ulong[] values, uint dataSize) => FromBytes(values.SelectMany(value => new BitData(8 * dataSize, value).ToBytes()).ToArray());
        /// <summary>
        /// Counts items in the inclusive range, rounding down: 0x100 to 0x107 with size 4 gives 2,
        /// and 0x100 to 0x105 gives 1.
        /// </summary>
        static uint Count(Address address, Address toAddress, uint dataSize) => (uint)((toAddress.Offset - address.Offset + 1) / dataSize);
        /// <summary>
        /// A port never written reads as 0.
        /// </summary>
        BitData ReadPorts(uint portNumber, uint size) => FromBytes(Enumerable.Range(0, (int)size).Select(i => Target.IoPorts.GetValueOrDefault(portNumber + (uint)i)).ToArray());

        void WritePorts(uint portNumber, uint size, BitData newValue)
        {
            // Port portNumber + i gets bits 8i to 8i+7, so 0x1234 written with size 2 at 0x60 puts
            // 0x34 at 0x60 and 0x12 at 0x61.
            for (int i = 0; i < size; i++)
                Target.IoPorts[portNumber + (uint)i] = (byte)(newValue.ToUInt64() >> 8 * i);
        }

        /// <summary>
        /// Registers whose names start with xmm go to Xmregs, and all others to Regs.
        /// </summary>
        string RegisterLines(LNodeThread thread, bool xmm) => Lines(thread.Registers.Where(pair => pair.Key.StartsWith("xmm") == xmm).Select(pair => pair.Key + " = " + pair.Value));
        string PackageLines(LNode device, string packageName, Func<LNode, string> report) => Lines(device.Chain.Devices.Where(other => other.Package == packageName).Select(report));

        void ResetPort(PNodeDebugPort port, EventType raised, bool ignored)
        {
            // Only threads whose chain's debug port is this port are reset.
            foreach (LNodeThread thread in Target.Threads.Where(thread => thread.Chain.DebugPort == port))
                thread.Reset();
            // An ignored event still resets the threads; only the recorded event is skipped.
            if (!ignored)
                pendingEvents |= raised;
        }

        /// <summary>
        /// Halts are noticed only on ports with polling on.
        /// </summary>
        bool HaltSeen(LNodeThread thread) => Polling(thread.Chain.DebugPort) && thread.Halted;

        // uint.MaxValue seconds: no timeout.
        static TimeSpan Seconds(uint seconds) => seconds == uint.MaxValue ? Timeout.InfiniteTimeSpan : TimeSpan.FromSeconds(seconds);
    }
}
