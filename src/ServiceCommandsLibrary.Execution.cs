/*
 * Breakpoint, run-control, cache and assembler commands acting on thread registers and memory.
 * Breakpoints live in one list, and every add, change and removal goes through Program. For "sw"
 * breakpoints, Program writes an int3 byte (0xCC) and saves the replaced byte in originalBytes;
 * for other types it loads a debug address register plus its dr7 enable and type bits. Running and
 * stepping go through StepOnce, which lifts any sw breakpoint at rip for one instruction, and
 * Decode, which reads an instruction with Iced. Asm and Dasm use Iced's Assembler through
 * reflection and its IntelFormatter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Iced.Intel;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.CommandsLibrary
{
    public partial class ServiceCommandsLibrary : IExecutionCommands, ICacheCommands, IAsmDasmCommands
    {
        /// <summary>
        /// Every breakpoint, ordered by creation; new IDs are derived from it, and Find, InGroup
        /// and FreeDbReg search it.
        /// </summary>
        readonly List<Breakpoint> breakpoints = new();
        /// <summary>
        /// Holds an entry only while a sw breakpoint's 0xCC is written; that entry keeps Program
        /// from patching twice or restoring a byte it never saved.
        /// </summary>
        readonly Dictionary<Breakpoint, byte> originalBytes = new();

        #region IExecutionCommands

        public void Bstep(LNodeThread thread) => Step(thread, StepType.Branch, 1);
        public string Br(LNodeThread thread, uint? breakpointID, Address address, string breakType, uint? dbreg, bool? enable) => Add(thread, breakpointID, null, address, breakType, dbreg, enable).ToString();
        public string Brget() => Lines(breakpoints);
        public string Brget(uint breakpointID) => Lines(Find(breakpointID));
        public string Brget(LNodeThread thread) => Lines(Find(thread));
        public void Brnew(LNodeThread thread, uint? breakpointID, Address address, string breakType, uint? dbreg, bool? enable) => Add(thread, breakpointID, null, address, breakType, dbreg, enable);
        public void Brnew(Address address, string breakType, uint? dbreg, bool? enable) => Add(null, null, null, address, breakType, dbreg, enable);
        public void Brchange(uint breakpointID, Address address, string breakType, uint? dbreg, bool? enable) => Change(Find(breakpointID), address, breakType, dbreg, enable);
        public void Brdisable(LNodeThread thread) => Change(Find(thread), null, null, null, false);
        /// <summary>
        /// The extra keys may mix IDs, names and threads; Find matches a breakpoint equal to any of
        /// them.
        /// </summary>
        public void Brdisable(uint breakpointID, params object[] otherBreakpoints) => Change(Find(breakpointID, otherBreakpoints), null, null, null, false);
        public void Brenable(LNodeThread thread) => Change(Find(thread), null, null, null, true);
        public void Brenable(uint breakpointID, params object[] otherBreakpoints) => Change(Find(breakpointID, otherBreakpoints), null, null, null, true);
        /// <summary>
        /// The list is copied first, because Remove runs RemoveAll on breakpoints using the found
        /// list's Contains as the test.
        /// </summary>
        public void Brremove() => Remove(breakpoints.ToList());
        public void Brremove(LNodeThread thread) => Remove(Find(thread));
        public void Brremove(uint breakpointID, params object[] otherBreakpoints) => Remove(Find(breakpointID, otherBreakpoints));
        public void Go(LNodeThread thread) => Go(thread, null, null);
        public void Go(LNodeThread thread, Address address, GoTilType gotilType) => Go(thread, address, (GoTilType?)gotilType);

        /// <summary>
        /// With a GoTilType, address is where to stop rather than where to start; the type's
        /// lowercase name, "exe" or "sw", becomes the temporary breakpoint's type.
        /// </summary>
        public void Go(LNodeThread thread, Address address, GoTilType? gotilType, params object[] args)
        {
            if (gotilType != null)
            {
                Breakpoint temporary = Add(thread, null, null, address, gotilType.ToString().ToLower(), null, null);
                Go(thread);
                // The temporary breakpoint is removed once the plain Go returns, which restores a
                // sw patch and clears its dr7 enable bit.
                Remove(new() { temporary });
                return;
            }
            // Without a GoTilType, a non-null address becomes the new rip.
            if (address != null)
                thread.Registers["rip"] = new(64, address.Offset);
            // One StepOnce runs first, so a run that starts on a patched 0xCC executes the real
            // instruction before Run.
            StepOnce(thread);
            thread.Run();
        }

        public void GoAll() => GoAll(null, null);
        public void GoAll(Address address, GoTilType gotilType) => GoAll(address, (GoTilType?)gotilType);
        /// <summary>
        /// Every thread gets the same address and type, so each plants its own temporary
        /// breakpoint.
        /// </summary>
        public void GoAll(Address address, GoTilType? gotilType, params object[] args) => Target.Threads.ForEach(thread => Go(thread, address, gotilType, args));
        public void HaltAll() => Target.Threads.ForEach(Halt);
        public void Halt(LNodeThread thread) => thread.Halted = true;
        public void Istep(LNodeThread thread, uint steps) => Step(thread, StepType.Into, steps);

        public void Step(LNodeThread thread, StepType stepType, uint steps)
        {
            for (uint i = 0; i < steps; i++)
            {
                // The instruction at rip is decoded first only to see whether Over must skip a
                // call.
                Instruction next = Decode(thread, thread.Registers["rip"].ToUInt64());
                // Over on a call or indirect call runs to the next instruction through a temporary
                // exe breakpoint, so the whole callee counts as one step.
                if (stepType == StepType.Over && next.FlowControl is FlowControl.Call or FlowControl.IndirectCall)
                {
                    Go(thread, new Address(next.NextIP), GoTilType.Exe);
                    continue;
                }
                // Into and Over take one instruction. Out keeps stepping until a Return has
                // executed. Branch keeps stepping while flow is Next, so it stops just after the
                // first branch, call or return.
                FlowControl flow;
                do
                    flow = StepOnce(thread).FlowControl;
                while (stepType == StepType.Out && flow != FlowControl.Return || stepType == StepType.Branch && flow == FlowControl.Next);
            }
        }

        /// <summary>
        /// Re-applies the object's address, type, register and enabled state to every stored
        /// breakpoint with its ID; a null DbReg keeps the stored one, and the name is not copied.
        /// </summary>
        public void Brchange(Breakpoint breakpoint) => Brchange(breakpoint.ID, breakpoint.Address, breakpoint.BreakType, breakpoint.DbReg, breakpoint.Enabled);
        /// <summary>
        /// The template's fields go into a new breakpoint for thread with a fresh ID; the template
        /// object itself is not stored.
        /// </summary>
        public Breakpoint Brnew(LNodeThread thread, Breakpoint breakpoint) => Add(thread, null, breakpoint.Name, breakpoint.Address, breakpoint.BreakType, breakpoint.DbReg, breakpoint.Enabled);
        /// <summary>
        /// Find compares with Equals, so a string key matches only names and a uint key only IDs.
        /// </summary>
        public Breakpoint GetBreakpoint(string breakpointName) => Find(breakpointName).FirstOrDefault();
        public Breakpoint GetBreakpoint(uint breakpointID) => Find(breakpointID).FirstOrDefault();
        public uint GetBreakpointCount() => (uint)breakpoints.Count;
        /// <summary>
        /// The count includes breakpoints for every thread, because Find matches them for any
        /// thread.
        /// </summary>
        public uint GetBreakpointCount(LNodeThread thread) => (uint)Find(thread).Count;
        public Breakpoint[] GetBreakpoints() => breakpoints.ToArray();
        public Breakpoint[] GetBreakpoints(LNodeThread thread) => Find(thread).ToArray();
        public string Br(LNodeThread thread, string breakpointName, Address address, string breakType, uint? dbreg, bool? enable) => Add(thread, null, breakpointName, address, breakType, dbreg, enable).ToString();
        public string Brget(string breakpointName) => Lines(Find(breakpointName));
        public void Brnew(LNodeThread thread, string breakpointName, Address address, string breakType, uint? dbreg, bool? enable) => Add(thread, null, breakpointName, address, breakType, dbreg, enable);
        public void Brchange(string breakpointName, Address address, string breakType, uint? dbreg, bool? enable) => Change(Find(breakpointName), address, breakType, dbreg, enable);
        public void Brdisable(string breakpointName, params object[] otherBreakpoints) => Change(Find(breakpointName, otherBreakpoints), null, null, null, false);
        public void Brenable(string breakpointName, params object[] otherBreakpoints) => Change(Find(breakpointName, otherBreakpoints), null, null, null, true);
        public void Brremove(string breakpointName, params object[] otherBreakpoints) => Remove(Find(breakpointName, otherBreakpoints));
        public void GoAll(GNodeCoreGroup coreGroup) => coreGroup.Threads.ForEach(Go);
        public void HaltAll(GNodeCoreGroup coreGroup) => coreGroup.Threads.ForEach(Halt);
        public string BrGetAll(GNodeCoreGroup coreGroup) => Lines(InGroup(coreGroup, null, null));
        /// <summary>
        /// Each thread gets its own breakpoint and ID at the same address and type.
        /// </summary>
        public void BrNewAll(GNodeCoreGroup coreGroup, Address address, string breakType) => coreGroup.Threads.ForEach(thread => Add(thread, null, null, address, breakType, null, null));
        public void BrRemoveAll(GNodeCoreGroup coreGroup) => BrRemoveAll(coreGroup, null, null);
        /// <summary>
        /// With an address, the type must match as well; Add and Change never store a null type, so
        /// a null breakType then matches nothing.
        /// </summary>
        public void BrRemoveAll(GNodeCoreGroup coreGroup, Address address, string breakType) => Remove(InGroup(coreGroup, address, breakType));
        public void BrEnableAll(GNodeCoreGroup coreGroup) => BrEnableAll(coreGroup, null, null);
        public void BrEnableAll(GNodeCoreGroup coreGroup, Address address, string breakType) => Change(InGroup(coreGroup, address, breakType), null, null, null, true);
        public void BrDisableAll(GNodeCoreGroup coreGroup) => BrDisableAll(coreGroup, null, null);
        public void BrDisableAll(GNodeCoreGroup coreGroup, Address address, string breakType) => Change(InGroup(coreGroup, address, breakType), null, null, null, false);

        Breakpoint Add(LNodeThread thread, uint? breakpointID, string name, Address address, string breakType, uint? dbreg, bool? enable)
        {
            // With no ID given, the new ID is one above the highest: IDs 1 and 4 give 5, and an
            // empty list gives 0 + 1 = 1. A given ID is used as is, even if another breakpoint
            // already has it.
            uint id = breakpointID ?? breakpoints.Select(other => other.ID).DefaultIfEmpty().Max() + 1;
            // Defaults are name "bp" plus the ID, type "exe" and enabled.
            Breakpoint breakpoint = new() { ID = id, Name = name ?? "bp" + id, Thread = thread, Address = address, BreakType = breakType ?? "exe", DbReg = dbreg, Enabled = enable ?? true };
            // Programming happens before listing, so FreeDbReg does not count the new breakpoint,
            // and if no register is free nothing is added. A disabled breakpoint is still
            // programmed, which assigns its register with the enable bit cleared.
            Program(breakpoint, breakpoint.Enabled);
            breakpoints.Add(breakpoint);
            return breakpoint;
        }

        void Change(IEnumerable<Breakpoint> found, Address address, string breakType, uint? dbreg, bool? enable)
        {
            foreach (Breakpoint breakpoint in found)
            {
                // Unprogramming first restores a sw byte at the old address and clears the old
                // register's enable bit before any field changes.
                Program(breakpoint, false);
                breakpoint.Address = address ?? breakpoint.Address;
                breakpoint.BreakType = breakType ?? breakpoint.BreakType;
                // A null dbreg keeps the old register; Program chooses a new one only while DbReg
                // is null.
                breakpoint.DbReg = dbreg ?? breakpoint.DbReg;
                breakpoint.Enabled = enable ?? breakpoint.Enabled;
                Program(breakpoint, breakpoint.Enabled);
            }
        }

        void Remove(List<Breakpoint> found)
        {
            // Disabling first restores sw bytes and clears dr7 enable bits while the breakpoints
            // are still in the list.
            Change(found, null, null, null, false);
            breakpoints.RemoveAll(found.Contains);
        }

        // Keys are IDs, names or threads; a thread has its own breakpoints and those for every thread.
        List<Breakpoint> Find(object key, params object[] moreKeys) => breakpoints.FindAll(breakpoint => moreKeys.Prepend(key).Any(each =>
            each.Equals(breakpoint.ID) || each.Equals(breakpoint.Name) || each is LNodeThread && (breakpoint.Thread == null || each.Equals(breakpoint.Thread))));

        /// <summary>
        /// A breakpoint for every thread has a null Thread and matches only if the group's thread
        /// list contains null.
        /// </summary>
        List<Breakpoint> InGroup(GNodeCoreGroup coreGroup, Address address, string breakType) => breakpoints.FindAll(breakpoint =>
            coreGroup.Threads.Contains(breakpoint.Thread) && (address == null || breakpoint.Address.Offset == address.Offset && breakpoint.BreakType == breakType));

        void Program(Breakpoint breakpoint, bool on)
        {
            ulong address = breakpoint.Address.Offset;
            // A breakpoint for every thread reads and writes memory through thread 0.
            LNodeThread thread = breakpoint.Thread ?? Target.Threads[0];
            if (breakpoint.BreakType == "sw")
            {
                // TryAdd succeeds only when no byte is saved yet, so enabling twice keeps the
                // first saved byte and never saves 0xCC; disabling restores only a byte that was
                // saved.
                if (on && originalBytes.TryAdd(breakpoint, thread.Read(address, 1)[0]))
                    thread.Write(address, new byte[] { 0xCC });
                else if (!on && originalBytes.Remove(breakpoint, out byte original))
                    thread.Write(address, new[] { original });
                return;
            }
            // The register is chosen once, on first programming, and stays stored on the
            // breakpoint even while it is disabled.
            uint n = breakpoint.DbReg ??= FreeDbReg(breakpoint.Thread);
            // A breakpoint for every thread is loaded into each thread's registers; otherwise only
            // its own thread gets it.
            foreach (LNodeThread each in breakpoint.Thread == null ? Target.Threads : new() { thread })
            {
                each.Registers["dr" + n] = new(64, address);
                // Bit 2n of dr7 is the local enable of drN; for n = 2 that is bit 4.
                each.Registers["dr7"].Deposit(2 * n, 1, on ? 1 : 0);
                // The 2-bit field at 16 + 4n gets the type's index among exe, wr, io and acc, so
                // "wr" on dr1 writes 1 into bits 20 and 21.
                each.Registers["dr7"].Deposit(16 + 4 * n, 2, Array.IndexOf(new[] { "exe", "wr", "io", "acc" }, breakpoint.BreakType));
            }
        }

        uint FreeDbReg(LNodeThread thread)
        {
            // Returns the lowest of dr0 to dr3 that no enabled breakpoint in scope holds, so
            // enabled breakpoints on dr0 and dr2 give 1. With a null thread every breakpoint is in
            // scope; otherwise the thread's own breakpoints and those for every thread are.
            for (uint n = 0; n < 4; n++)
                if (!(thread == null ? breakpoints : Find(thread)).Exists(other => other.Enabled && other.DbReg == n))
                    return n;
            // When all four are held this throws, and Add then stores nothing.
            throw new InvalidOperationException("No free debug register");
        }

        // Executes the instruction at rip, a sw breakpoint there lifted for that step.
        Instruction StepOnce(LNodeThread thread)
        {
            ulong rip = thread.Registers["rip"].ToUInt64();
            // Matching is by address alone, so patched sw breakpoints of any thread at rip are
            // lifted.
            List<Breakpoint> lifted = originalBytes.Keys.Where(breakpoint => breakpoint.Address.Offset == rip).ToList();
            lifted.ForEach(breakpoint => Program(breakpoint, false));
            // Decoding after lifting returns the real instruction rather than 0xCC, which is what
            // Step examines.
            Instruction instruction = Decode(thread, rip);
            thread.Step();
            // Re-patching saves the restored byte again through Program's TryAdd.
            lifted.ForEach(breakpoint => Program(breakpoint, true));
            return instruction;
        }

        /// <summary>
        /// Reads up to 15 bytes, the longest x86 instruction, clamped to end at memory's end but
        /// never fewer than 1: at address Length - 3 it reads 3 bytes.
        /// </summary>
        Instruction Decode(LNodeThread thread, ulong address) => Decoder.Create(64, thread.Read(address, (int)Math.Clamp(Target.Memory.Length - (long)address, 1, 15)), address).Decode();

        #endregion

        #region ICacheCommands

        /// <summary>
        /// Every cached byte is written back to Memory at its address, and the cache keeps its
        /// entries.
        /// </summary>
        public void Flush(LNodeThread thread)
        {
            foreach (KeyValuePair<ulong, byte> cached in Target.Cache)
                Target.Memory[cached.Key] = cached.Value;
        }

        /// <summary>
        /// Cached bytes are dropped without being written back.
        /// </summary>
        public void Invd(LNodeThread thread) => Target.Cache.Clear();

        public void Wbinvd(LNodeThread thread)
        {
            // Flushing must come first, or the cached bytes would be lost before they reach
            // Memory.
            Flush(thread);
            Invd(thread);
        }

        #endregion

        #region IAsmDasmCommands

        /// <summary>
        /// Each line is assembled exactly once, with no end-address limit.
        /// </summary>
        public void Asm(LNodeThread thread, Address address, string[] instructions) => Assemble(thread, address.Offset, ulong.MaxValue, (uint)instructions.Length, instructions);
        /// <summary>
        /// The lines repeat cyclically until the next one would pass toAddress.
        /// </summary>
        public void Asmto(LNodeThread thread, Address address, Address toAddress, string[] instructions) => Assemble(thread, address.Offset, toAddress.Offset, uint.MaxValue, instructions);
        /// <summary>
        /// Lines wrap around, so 5 instructions from lines a and b give a, b, a, b, a.
        /// </summary>
        public void Asmto(LNodeThread thread, Address address, uint numInstructions, string[] instructions) => Assemble(thread, address.Offset, ulong.MaxValue, numInstructions, instructions);
        public string Dasm(LNodeThread thread, Address address) => Disassemble(thread, address.Offset, ulong.MaxValue, 1);
        public string Dasm(LNodeThread thread, Address address, Address toAddress) => Disassemble(thread, address.Offset, toAddress.Offset, uint.MaxValue);
        public string Dasm(LNodeThread thread, Address address, uint numInstructions) => Disassemble(thread, address.Offset, ulong.MaxValue, numInstructions);

        void Assemble(LNodeThread thread, ulong address, ulong toAddress, uint count, string[] lines)
        {
            List<byte> code = new();
            for (uint i = 0; i < count; i++)
            {
                // Line i is lines[i % lines.Length], assembled at the address where it will land
                // so that relative operands resolve against the right rip.
                byte[] next = AssembleLine(lines[i % lines.Length], address + (ulong)code.Count);
                // toAddress is inclusive: from 0x200 to 0x203, a one-byte line fits four times,
                // and the fifth would end at 0x204 and stops the loop.
                if (address + (ulong)(code.Count + next.Length) - 1 > toAddress)
                    break;
                code.AddRange(next);
            }
            // Memory is written once, after assembly, so a line that fails to assemble leaves
            // memory unchanged.
            thread.Write(address, code.ToArray());
        }

        // Tries the Assembler methods named by the mnemonic until one takes the operands.
        static byte[] AssembleLine(string line, ulong rip)
        {
            // Splits on spaces and commas: "push rbx" gives push with one operand, and "mov rax,
            // 5" gives mov with two.
            string[] words = line.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            // Candidates are Assembler methods named exactly as the mnemonic with one parameter
            // per operand, tried in the order GetMethods returns them.
            foreach (MethodInfo method in typeof(Assembler).GetMethods().Where(method => method.Name == words[0] && method.GetParameters().Length == words.Length - 1))
            {
                try
                {
                    // A fresh Assembler per attempt keeps a failed overload from leaving a partial
                    // instruction behind.
                    Assembler assembler = new(64);
                    // Operands are converted to this overload's parameter types; if the conversion
                    // or the call throws, the empty catch moves on to the next overload.
                    method.Invoke(assembler, method.GetParameters().Select((parameter, i) => Operand(words[i + 1], parameter.ParameterType)).ToArray());
                    MemoryStream stream = new();
                    // Encoding at rip makes the bytes match the address they will be written to.
                    assembler.Assemble(new StreamCodeWriter(stream), rip);
                    return stream.ToArray();
                }
                catch (Exception)
                {
                }
            }
            // Reached when no overload accepts the operands or none has that name and count.
            throw new ArgumentException("Cannot assemble \"" + line + "\"");
        }

        /// <summary>
        /// A register name such as "rbx" resolves to the AssemblerRegisters field of that name;
        /// anything else is parsed as "0x10" or "16" and converted to the parameter type.
        /// </summary>
        static object Operand(string text, Type type) => typeof(AssemblerRegisters).GetField(text)?.GetValue(null) ?? Convert.ChangeType(Address.Parse(text).Offset, type);

        string Disassemble(LNodeThread thread, ulong address, ulong toAddress, uint count)
        {
            List<string> lines = new();
            // Stops after count lines or once the next address passes toAddress; an instruction
            // that starts at toAddress is still listed.
            while (address <= toAddress && lines.Count < count)
            {
                Instruction instruction = Decode(thread, address);
                StringOutput text = new();
                new IntelFormatter().Format(instruction, text);
                // Each line holds the 16-digit hex address, the raw instruction bytes in hex and
                // the Intel-syntax text.
                lines.Add("0x" + address.ToString("X16") + ": " + Convert.ToHexString(thread.Read(address, instruction.Length)) + " " + text);
                address = instruction.NextIP;
            }
            return Lines(lines);
        }

        #endregion
    }
}
