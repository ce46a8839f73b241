// Stand-in for Intel.DAL.Services.TargetTopology: a plain target system whose nodes carry the hardware state.
using System;
using System.Collections.Generic;
using System.Numerics;
using Iced.Intel;
using Intel.DAL.Common.BinaryUtilities;

namespace Intel.DAL.Services.TargetTopology
{
    public class Node
    {
        public string Name;
        public Dictionary<string, object> Properties = new();
    }

    public class PNodeDebugPort : Node
    {
        public uint Number;
        public Dictionary<uint, bool> Hooks = new() { [0] = true };
        public Dictionary<uint, uint> HookPulses = new();
        public uint ObsPins;
        public string Transport = "enabled";
    }

    public class PNodeJtag : Node
    {
        public PNodeDebugPort DebugPort;
        public List<LNode> Devices = new();

        public BitData ShiftIr(BitData data) => Shift(data, true);

        public BitData ShiftDr(BitData data) => Shift(data, false);

        BitData Shift(BitData data, bool ir)
        {
            for (int i = Devices.Count - 1; i >= 0; i--)
                data = ir ? Devices[i].ShiftIr(data) : Devices[i].ShiftDr(data);
            return data;
        }
    }

    public class LNode : Node
    {
        public PNodeJtag Chain;
        public string Package;
        public uint Idcode;
        public uint IrLength = 8;
        public BitData Ir = new BitData(8, 2);
        public Dictionary<uint, BitData> DataRegisters = new();
        public Dictionary<string, ulong> RegisterBus = new();

        static BitData Shift(BitData register, BitData data)
        {
            BigInteger stream = register.Value | data.Value << (int)register.BitSize;
            register.Deposit(0, register.BitSize, stream >> (int)data.BitSize);
            return new BitData(data.BitSize, stream);
        }

        public BitData ShiftIr(BitData data) => Shift(Ir, data);

        public BitData ShiftDr(BitData data)
        {
            BitData register = DataRegisters.GetValueOrDefault((uint)Ir.ToUInt64()) ?? new BitData(1, 0);
            return Shift(Ir.Value == 2 ? new BitData(register.BitSize, register.Value) : register, data);
        }

        public void ResetTap()
        {
            Ir = new BitData(IrLength, 2);
        }
    }

    public class LNodeThread : LNode
    {
        public Target Target;
        public Dictionary<string, BitData> Registers = new();
        public Dictionary<uint, ulong> Msrs = new();
        public Dictionary<ulong, uint[]> Cpuid = new();
        public bool Halted = true;

        void CheckRange(ulong address, int count)
        {
            if (address + (ulong)count > (ulong)Target.Memory.Length)
                throw new ArgumentOutOfRangeException(nameof(address));
        }

        public byte[] Read(ulong address, int count)
        {
            CheckRange(address, count);
            byte[] data = new byte[count];
            for (uint i = 0; i < count; i++)
                data[i] = Target.Cache.TryGetValue(address + i, out byte cached) ? cached : Target.Memory[address + i];
            return data;
        }

        public void Write(ulong address, byte[] data)
        {
            CheckRange(address, data.Length);
            for (uint i = 0; i < data.Length; i++)
                Target.Cache[address + i] = data[i];
        }

        public void Step()
        {
            ulong rip = Registers["rip"].ToUInt64();
            Decoder decoder = Decoder.Create(64, Read(rip, (int)Math.Min(15, (ulong)Target.Memory.Length - rip)), rip);
            Registers["rip"] = new BitData(64, decoder.Decode().NextIP);
        }

        public void Run()
        {
            Halted = false;
            while (true)
            {
                ulong rip = Registers["rip"].ToUInt64(), dr7 = Registers["dr7"].ToUInt64();
                bool end = rip >= (ulong)Target.Memory.Length, hit = !end && Read(rip, 1)[0] == 0xCC;
                for (int n = 0; n < 4; n++)
                    hit |= Registers["dr" + n].ToUInt64() == rip && (dr7 >> 2 * n & 1) == 1 && (dr7 >> 16 + 4 * n & 3) == 0;
                if (hit)
                {
                    Halted = true;
                    return;
                }
                if (end)
                    return;
                Step();
            }
        }

        public void Reset()
        {
            foreach (string name in "rax rbx rcx rdx rsi rdi rbp rsp r8 r9 r10 r11 r12 r13 r14 r15 rip rflags cr0 cr2 cr3 cr4 dr0 dr1 dr2 dr3 dr4 dr5 dr6 dr7".Split(' '))
                Registers[name] = new BitData(64, 0);
            for (int i = 0; i < 16; i++)
                Registers["xmm" + i] = new BitData(128, 0);
            Registers["rip"] = new BitData(64, 0xFFF0);
            Registers["rflags"] = new BitData(64, 2);
            Registers["vmcsptr"] = new BitData(64, ulong.MaxValue);
            Registers["vmptrldptr"] = new BitData(64, ulong.MaxValue);
            Halted = true;
        }
    }

    public class GNodeCoreGroup : Node
    {
        public List<LNodeThread> Threads = new();
    }

    public class Target
    {
        public byte[] Memory;
        public Dictionary<ulong, byte> Cache = new();
        public Dictionary<uint, byte> IoPorts = new();
        public List<PNodeDebugPort> DebugPorts = new();
        public List<PNodeJtag> JtagChains = new();
        public List<LNode> Devices = new();
        public List<LNodeThread> Threads = new();
        public List<GNodeCoreGroup> CoreGroups = new();

        public Target(int memorySize = 0x10000)
        {
            Memory = new byte[memorySize];
            PNodeDebugPort port = new PNodeDebugPort { Name = "DP0" };
            PNodeJtag chain = new PNodeJtag { Name = "JTAG0", DebugPort = port };
            DebugPorts.Add(port);
            JtagChains.Add(chain);
            Devices.Add(new LNode { Name = "PCH0", Package = "PCH", Idcode = 0x0A2B1013 });
            for (int i = 0; i < 2; i++)
            {
                LNodeThread thread = new LNodeThread { Name = "CPU0_T" + i, Package = "CPU0", Idcode = 0x0C3D0013 + (uint)i * 0x1000, Target = this };
                thread.Reset();
                Threads.Add(thread);
                Devices.Add(thread);
            }
            foreach (LNode device in Devices)
            {
                device.Chain = chain;
                device.DataRegisters[2] = new BitData(32, device.Idcode);
                chain.Devices.Add(device);
            }
            CoreGroups.Add(new GNodeCoreGroup { Name = "CG0", Threads = new List<LNodeThread>(Threads) });
        }
    }
}
