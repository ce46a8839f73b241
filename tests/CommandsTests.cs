using System;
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
        readonly ServiceCommandsLibrary library = new(new Target());
        readonly string file = Path.GetTempFileName();
        LNodeThread Thread => library.Target.Threads[0];
        LNode Pch => library.Target.Devices[0];
        PNodeDebugPort Port => library.Target.DebugPorts[0];
        IGeneralCommands General => library.GetGeneralCommands();

        public void Dispose() => File.Delete(file);

        [Fact]
        public void BitFields()
        {
            General.Bits(Thread, "rax", 4, 8, 0xFAB);
            Assert.Equal(0xAB0UL, General.Bits(Thread, "rax", 0, 16).ToUInt64());
        }

        [Fact]
        public void Registers() => Assert.Contains("rflags = 0x0000000000000002", General.Regs(Thread));

        [Fact]
        public void Memory()
        {
            General.Memblock(Thread, new(2), new Address(5), 2, new ulong[] { 7 });
            Assert.Equal("0x0000000000000000: 0000 0007 0007", General.Memdump(Thread, new(0), 3, 2));
        }

        [Fact]
        public void MemoryAndFiles()
        {
            General.Mem(Thread, new(0), 2, 0xBEEF);
            General.Upload(Thread, file, new(0), 2, true);
            General.Memload(Thread, file, new(4));
            Assert.Equal(0xBEEFUL, General.Mem(Thread, new(4), 2).ToUInt64());
        }

        [Fact]
        public void Msrs()
        {
            General.Msrall(16, new BitData(64, 5));
            Assert.Equal(5UL, General.Msr(library.Target.Threads[1], 16).ToUInt64());
        }

        [Fact]
        public void IoPorts()
        {
            General.Dport(Thread, 0x80, 0x11223344);
            Assert.Equal(0x22UL, General.Port(Thread, 0x82).ToUInt64());
        }

        [Fact]
        public void Cpuid()
        {
            Thread.Cpuid[1UL << 32] = new uint[] { 1, 2, 3, 4 };
            Thread.Registers["rax"] = new BitData(64, 1);
            Assert.Equal(2UL, General.Cpuid_ebx(Thread).ToUInt64());
        }

        [Fact]
        public void StatusAndIdcodes()
        {
            Assert.Equal("PCH0: idcode 0x0A2B1013", General.Status(Thread, "PCH"));
            Pch.Ir = new BitData(8, 0);
            Assert.StartsWith("PCH0: 0x0A2B1013", General.Tapresetidcodes());
        }

        [Fact]
        public void PowerResetAndPolling()
        {
            Thread.Halted = false;
            General.Ignorepowergood(Port, true);
            General.Pulsepwrgood();
            Assert.True(Thread.Halted);
            Assert.False(General.Wait(EventType.PowerGood, 0));
        }

        [Fact]
        public void Waiting()
        {
            General.ResetTarget(Port);
            Assert.True(General.Wait(EventType.Reset));
            Assert.False(General.WaitForEvent(2, 0));
            General.Polling(false);
            Assert.False(General.Wait(Thread, 0));
        }

        [Fact]
        public void Hooks()
        {
            library.GetHooksCommands().Pulsehook(3, true, 2);
            Assert.Equal(2U, Port.HookPulses[3]);
        }

        [Fact]
        public void GeneralRules()
        {
            Assert.Throws<IOException>(() => General.Memsave(Thread, file, new(0), 1, false));
            Assert.Throws<ArgumentOutOfRangeException>(() => General.MemCheck(Thread, new(0xFFFF), 1, out _));
            Assert.Throws<ArgumentException>(() => General.Reset("hot"));
            Thread.Halted = false;
            Assert.False(General.Wait(0u));
        }
    }
}
