/*
 * Unit tests for a debugger command library running against a simulated target. xUnit builds a new
 * instance of the class for each test, so each test gets a fresh Target and its own temporary
 * file. The tests reach the target's first thread, first device and first debug port through the
 * properties below, and drive command groups taken from the library. Dispose removes the temporary
 * file and the map file next to it, which some tests write for symbol loading.
 */
using System;
using System.Globalization;
using System.IO;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.CommandsLibrary;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.TargetTopology;
using Xunit;

namespace Tests
{
    public class CommandsTests : IDisposable
    {
        /// <summary>
        /// The library and every accessor below share this Target; tests arrange state on it
        /// directly, then check it through the commands.
        /// </summary>
        readonly ServiceCommandsLibrary library = new(new Target());
        /// <summary>
        /// GetTempFileName creates an empty file, so the path already exists before any test writes
        /// to it.
        /// </summary>
        readonly string file = Path.GetTempFileName();
        /// <summary>
        /// These are expression-bodied, so each use fetches the object again from the library
        /// rather than holding a copy.
        /// </summary>
        LNodeThread Thread => library.Target.Threads[0];
        LNode Pch => library.Target.Devices[0];
        PNodeDebugPort Port => library.Target.DebugPorts[0];
        IGeneralCommands General => library.GetGeneralCommands();
        IExecutionCommands Execution => library.GetExecutionCommands();
        IVmcsCommands Vmcs => library.GetVmcsCommands();

        /// <summary>
        /// Deletes the ".map" sibling too; File.Delete does nothing when that file was never
        /// written.
        /// </summary>
        public void Dispose()
        {
            File.Delete(file);
            File.Delete(Path.ChangeExtension(file, "map"));
        }

        [Fact]
        public void BitFields()
        {
            // The expectation implies an 8-bit field at offset 4: 0xFAB is cut to 0xAB, which sits
            // at 0xAB0 in rax, and the other bits stay zero.
            General.Bits(Thread, "rax", 4, 8, 0xFAB);
            Assert.Equal(0xAB0UL, General.Bits(Thread, "rax", 0, 16).ToUInt64());
        }

        [Fact]
        public void Registers() => Assert.Contains("rflags = 0x0000000000000002", General.Regs(Thread));

        [Fact]
        public void Memory()
        {
            // The expected dump shows the 2-byte units at 2 and 4 filled with 7 while the unit at
            // 0 stays zero.
            General.Memblock(Thread, new(2), new Address(5), 2, new ulong[] { 7 });
            Assert.Equal("0x0000000000000000: 0000 0007 0007", General.Memdump(Thread, new(0), 3, 2));
        }

        [Fact]
        public void MemoryAndFiles()
        {
            // Round trip: 0xBEEF is written at 0, saved to the temp file, and loaded back at 4.
            General.Mem(Thread, new(0), 2, 0xBEEF);
            General.Upload(Thread, file, new(0), 2, true);
            General.Memload(Thread, file, new(4));
            Assert.Equal(0xBEEFUL, General.Mem(Thread, new(4), 2).ToUInt64());
        }

        [Fact]
        public void Msrs()
        {
            // Writing the MSR on all threads is checked on the second thread, so the target needs
            // at least two.
            General.Msrall(16, new BitData(64, 5));
            Assert.Equal(5UL, General.Msr(library.Target.Threads[1], 16).ToUInt64());
        }

        [Fact]
        public void IoPorts()
        {
            // Little-endian: the dword puts 0x44 at 0x80, 0x33 at 0x81, 0x22 at 0x82 and 0x11 at
            // 0x83.
            General.Dport(Thread, 0x80, 0x11223344);
            Assert.Equal(0x22UL, General.Port(Thread, 0x82).ToUInt64());
        }

        [Fact]
        public void Cpuid()
        {
            // The test expects the query with rax = 1 to use the entry stored under key 1UL << 32;
            // ebx is the second value, 2.
            Thread.Cpuid[1UL << 32] = new uint[] { 1, 2, 3, 4 };
            Thread.Registers["rax"] = new BitData(64, 1);
            Assert.Equal(2UL, General.Cpuid_ebx(Thread).ToUInt64());
        }

        [Fact]
        public void StatusAndIdcodes()
        {
            Assert.Equal("PCH0: idcode 0x0A2B1013", General.Status(Thread, "PCH"));
            // Setting an 8-bit IR of zero must not change the idcode that the TAP reset reports.
            Pch.Ir = new BitData(8, 0);
            Assert.StartsWith("PCH0: 0x0A2B1013", General.Tapresetidcodes());
        }

        [Fact]
        public void PowerResetAndPolling()
        {
            // The thread starts running, so the check that follows shows that the power-good pulse
            // halts it.
            Thread.Halted = false;
            General.Ignorepowergood(Port, true);
            General.Pulsepwrgood();
            Assert.True(Thread.Halted);
            // A zero timeout returns false here, because no power-good event is pending.
            Assert.False(General.Wait(EventType.PowerGood, 0));
        }

        [Fact]
        public void Waiting()
        {
            General.ResetTarget(Port);
            Assert.True(General.Wait(EventType.Reset));
            // The same zero-timeout pattern after the reset event has been consumed.
            Assert.False(General.WaitForEvent(2, 0));
            // With polling off, waiting on the thread with a zero timeout also reports false.
            General.Polling(false);
            Assert.False(General.Wait(Thread, 0));
        }

        [Fact]
        public void Hooks()
        {
            // The test expects hook 3 on the port to record a pulse count of 2.
            library.GetHooksCommands().Pulsehook(3, true, 2);
            Assert.Equal(2U, Port.HookPulses[3]);
        }

        [Fact]
        public void GeneralRules()
        {
            // The file already exists, so the call with false as its last argument is expected to
            // fail with IOException.
            Assert.Throws<IOException>(() => General.Memsave(Thread, file, new(0), 1, false));
            Assert.Throws<ArgumentOutOfRangeException>(() => General.MemCheck(Thread, new(0xFFFF), 1, out _));
            Assert.Throws<ArgumentException>(() => General.Reset("hot"));
            Thread.Halted = false;
            // The thread is running, so a zero wait returns false.
            Assert.False(General.Wait(0u));
        }

        [Fact]
        public void RunControl()
        {
            // Standard encodings give a 1-byte nop and a 5-byte call, so the second instruction
            // starts at address 1.
            library.GetAsmDasmCommands().Asm(Thread, new(0), new[] { "nop", "call 9", "call 9", "ret", "nop", "ret" });
            Execution.Brnew(Thread, "b", new(1), "sw", null, null);
            // The breakpoint at 1 stops the run after the first nop.
            Execution.Go(Thread, new(0), null);
            Assert.Equal(1UL, Thread.Registers["rip"].ToUInt64());
            // One step of each kind, in this order, is expected to leave rip at 14.
            foreach (StepType kind in new[] { StepType.Branch, StepType.Over, StepType.Into, StepType.Out })
                Execution.Step(Thread, kind, 1);
            Assert.Equal(14UL, Thread.Registers["rip"].ToUInt64());
        }

        [Fact]
        public void Breakpoints()
        {
            // With no thread given, the breakpoint applies to all threads, gets the first debug
            // register, dr0, and stays disabled.
            Execution.Brnew(new(5), "exe", null, false);
            Assert.Equal("#1 bp1 all 0x5 exe dr0 disabled", Execution.Brget());
            Execution.Brenable(Thread);
            // Bit 0 of dr7 is the local enable for dr0, so the value 1 shows that only this
            // breakpoint is armed.
            Assert.Equal(1UL, Thread.Registers["dr7"].ToUInt64());
        }

        [Fact]
        public void Cache()
        {
            // The byte is written through the thread; wbinvd must write it back to memory and
            // leave the cache empty.
            Thread.Write(5, new byte[] { 7 });
            library.GetCacheCommands().Wbinvd(Thread);
            Assert.Equal(7, library.Target.Memory[5]);
            Assert.Empty(library.Target.Cache);
        }

        [Fact]
        public void AsmAndDasm()
        {
            IAsmDasmCommands asmDasm = library.GetAsmDasmCommands();
            asmDasm.Asm(Thread, new(0), new[] { "push rbx", "mov eax, 0x10" });
            // push rbx takes one byte, so the mov starts at 1 and is encoded B8 followed by the
            // immediate 0x10 in little-endian order.
            Assert.Equal("0x0000000000000001: B810000000 mov eax,10h", asmDasm.Dasm(Thread, new(1)));
        }

        [Fact]
        public void ExecutionRules()
        {
            Execution.Brnew(Thread, "sw", new(3), "sw", null, null);
            Execution.Brremove("sw");
            // Removing the software breakpoint must restore the original byte at 3.
            Assert.Equal(0, Thread.Read(3, 1)[0]);
            Assert.Contains("pop 1", Assert.Throws<ArgumentException>(() => library.GetAsmDasmCommands().Asm(Thread, new(0), new[] { "pop 1" })).Message);
            // Four execute breakpoints fill dr0 to dr3, so a fifth one is expected to throw.
            for (uint i = 0; i < 4; i++)
                Execution.Brnew(new(i), "exe", null, null);
            Assert.Throws<InvalidOperationException>(() => Execution.Brnew(new(9), "exe", null, null));
        }

        /// <summary>
        /// The result "10000" implies that rip starts at 0xFFF0: 0xFFF0 + 0x10 = 0x10000, printed
        /// in hex.
        /// </summary>
        [Fact]
        public void Eval() => Assert.Equal("10000", library.GetSessionCommands().Eval(Thread, "rip + 0x10", "Int64", "X"));

        [Fact]
        public void LoadAndCalls()
        {
            // Loaded at rip (0xFFF0) the image is a frame: next rbp 0, return address 0xFFF2.
            File.WriteAllBytes(file, new byte[] { 0, 0, 0, 0, 0, 0, 0, 0, 0xF2, 0xFF });
            // The map puts symbol main at offset 0 of the loaded image.
            File.WriteAllText(Path.ChangeExtension(file, "map"), "0 main");
            library.GetSourceDebugCommands().Load(Thread, file, "0xFFF0", "app", null);
            // rbp then points at the image, so the frame walk reads saved rbp 0, which ends the
            // chain, and return address 0xFFF2, which is 0xFFF0 + 2, or main+0x2.
            Thread.Registers["rbp"] = Thread.Registers["rip"];
            Assert.EndsWith("#1 0xFFF2 app!main+0x2", library.GetSourceDebugCommands().Calls(Thread, true, null));
        }

        [Fact]
        public void SymbolRules()
        {
            ISourceDebugCommands sourceDebug = library.GetSourceDebugCommands();
            File.WriteAllText(Path.ChangeExtension(file, "map"), "0 main");
            sourceDebug.Load(Thread, file, "0", true, null);
            // After either way of loading, main must not resolve in expressions.
            Assert.Throws<ArgumentException>(() => library.GetSessionCommands().Eval(Thread, "main"));
            sourceDebug.Load(Thread, file, "0");
            sourceDebug.Unloadsymbols(Thread);
            Assert.Throws<ArgumentException>(() => library.GetSessionCommands().Eval(Thread, "main"));
        }

        [Fact]
        public void Configuration()
        {
            IConfigureCommands configure = library.GetConfigureCommands();
            configure.Autoconfig(Port, "0x12");
            // The value is read back as 8 hex digits.
            Assert.Equal("0x00000012", configure.Autoconfig(Port));
            // The chain accepts a 24-bit IR length at position 0 and rejects 8 bits.
            Assert.True(configure.DefineJtagChainContents(Pch.Chain, new() { new() { IrLength = 24 } }, 0));
            Assert.False(configure.DefineJtagChainContents(Pch.Chain, new() { new() { IrLength = 8 } }, 0));
        }

        [Fact]
        public void DebugPort()
        {
            IDebugPortCommands debugPort = library.GetDebugPortCommands();
            debugPort.Drive_obs(PinOperation.Assert, Port, OBSPins.A0 | OBSPins.B1);
            // Only B1 stays asserted, and the test expects PMode value 8 for that.
            debugPort.Drive_obs(PinOperation.Deassert, Port, OBSPins.A0);
            Assert.Equal(8UL, debugPort.GetLastPModeValue(Port).ToUInt64());
        }

        [Fact]
        public void RegisterBusAndGdxc()
        {
            library.GetGdxcCommands().Gdxcenable(Pch, 5);
            // The value set when Gdxc is enabled can be read back through the register bus.
            Assert.Equal(5UL, library.GetCrbCommands().ReadRegBus(Pch, "Gdxc", new(), new()).ToUInt64());
        }

        [Fact]
        public void PerfReport()
        {
            PerfResult[] results = library.GetPerfDiagCommands().PerfReport(1);
            // The invariant culture makes parsing independent of the machine's decimal separator;
            // the two results must sum to 0 to six decimal places.
            Assert.Equal(0, double.Parse(results[0].Result, CultureInfo.InvariantCulture) + double.Parse(results[1].Result, CultureInfo.InvariantCulture), 6);
            // The repr pads the name into a fixed-width column before the colon.
            Assert.StartsWith("PuCrb                 : ", results[1].__repr__());
        }

        [Fact]
        public void Calibration()
        {
            Assert.True(library.GetTraceCommands().Calibrate(Pch, "PTI"));
            // Once the transport is disabled, the same calibration fails.
            library.GetDebugPortCommands().TransportDisable(Port);
            Assert.False(library.GetTraceCommands().Calibrate(Pch, "PTI"));
        }

        [Fact]
        public void VmcsFields()
        {
            uint[] fields = { 0, 0x4000, 0x2000 };
            Vmcs.Vmcsptr(Thread, "vmcsptr", 0);
            Vmcs.Vmcswrite(Thread, fields, new BitData[] { new(64, ~0UL), new(64, 2), new(64, 3) }, out _);
            Vmcs.Vmcsread(Thread, fields, out BitData[] data, out _);
            // The formatting shows each field's width: field 0 keeps 16 bits of ~0, field 0x4000
            // prints 8 digits, and field 0x2000 prints 16.
            Assert.Equal("0xFFFF 0x00000002 0x0000000000000003", string.Join(" ", data));
        }

        [Fact]
        public void EnclaveStructures()
        {
            ISECommands enclave = library.GetSECommands();
            // The test expects FLAGS to be read from byte 8: opting in adds 1 to the 2 already
            // written there, giving 3.
            Thread.Write(8, new byte[] { 2 });
            enclave.set_debugoptin(Thread, new(0));
            Assert.Equal(3UL, enclave.get_TCS(Thread, new(0))["FLAGS"].ToUInt64());
        }

        [Fact]
        public void VmcsErrors()
        {
            // Reading before a VMCS pointer is set reports error 1; each of the two writes then
            // reports its own error code.
            Vmcs.Vmcsread(Thread, 0, out _, out BitData error);
            Vmcs.Vmcsptr(Thread, "vmcsptr", 0);
            Vmcs.Vmcswrite(Thread, new uint[] { 0x1000, 0x4400 }, new BitData[] { new(32, 1), new(32, 1) }, out BitData[] errors);
            Assert.Equal("0x00000001 0x0000000C 0x0000000D", string.Join(" ", error, errors[0], errors[1]));
        }
    }
}
