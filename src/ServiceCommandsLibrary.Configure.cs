/*
 * Configuration, debug-port, register-bus, perf and trace commands, each reading or writing state
 * kept on topology nodes. Most configuration values live in a node's Properties under a fixed key.
 * Setters write that key directly, and getters read it back through Setting with the default named
 * at each call. Register-bus reads and writes share one text key built by RegBusKey, which
 * Gdxcenable and PerfReport also go through. Forcereconfig overwrites device idcodes from
 * ScanIdcodes, optionally after loading per-port Autoconfig values from a file.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.CommandsLibrary
{
    public partial class ServiceCommandsLibrary : IConfigureCommands, IDebugPortCommands, ICrbCommands, IGdxcCommands, IPerfDiagCommands, ITraceCommands
    {
        /// <summary>
        /// The getter hands out this same list object, so a caller's edits to it show up here; the
        /// setter replaces it whole.
        /// </summary>
        List<string> interestingDevices = new();

        #region IConfigureCommands
        /// <summary>
        /// A new Device is built per topology device on every read, so edits to the returned
        /// array's Name or Idcode are not kept.
        /// </summary>
        public Device[] Devicelist => Target.Devices.Select(device => new Device { Name = device.Name, Idcode = device.Idcode, Node = device }).ToArray();
        /// <summary>
        /// The stored Autoconfig value is wrapped as a 32-bit BitData, with 0u as the default
        /// passed to Setting.
        /// </summary>
        public BitData AutoconfigRaw(PNodeDebugPort debugPort) => new BitData(32, Setting(debugPort, "Autoconfig", 0u));
        public string Autoconfig(PNodeDebugPort debugPort) => AutoconfigRaw(debugPort).ToString();
        /// <summary>
        /// The text goes through Address.Parse, so "0x1F" and "31" both store 31; the cast keeps
        /// only the low 32 bits.
        /// </summary>
        public void Autoconfig(PNodeDebugPort debugPort, string configType) => Autoconfig(debugPort, (uint)Address.Parse(configType).Offset);
        public void Autoconfig(PNodeDebugPort debugPort, uint configType) => debugPort.Properties["Autoconfig"] = configType;
        public void Autoconfig(PNodeDebugPort debugPort, BitData configType) => Autoconfig(debugPort, (uint)configType.ToUInt64());

        public void Forcereconfig()
        {
            // Each device the scan returns gets the idcode the scan read for it.
            foreach ((LNode device, uint idcode) in ScanIdcodes())
                device.Idcode = idcode;
        }

        public void Forcereconfig(string filename)
        {
            // Each line is "<port number> <config>", both parsed by Address.Parse; "0x1 0x5" sets
            // port 1's Autoconfig to 5, and First throws InvalidOperationException when no port
            // has that number.
            foreach (string[] fields in File.ReadAllLines(filename).Select(line => line.Split(' ')))
                Autoconfig(Target.DebugPorts.First(port => port.Number == Address.Parse(fields[0]).Offset), fields[1]);
            // The rescan runs only after every line has been applied.
            Forcereconfig();
        }

        /// <summary>
        /// Repeats the IR length probe until the measured length equals the sum of tapList's
        /// IrLength values or timeout milliseconds pass; the do loop makes at least one probe even
        /// with timeout 0.
        /// </summary>
        public bool DefineJtagChainContents(PNodeJtag pnodeJtag, List<ManualTap> tapList, int timeout)
        {
            Stopwatch watch = Stopwatch.StartNew();
            do
            {
                // 1024 zeros fill the IR of any chain; then ones: the zeros out before the first one are its length.
                pnodeJtag.ShiftIr(new BitData(1024, 0));
                // For TAPs of lengths 4 and 8 the sum is 12, so a match needs exactly 12 zeros
                // before the first one; an empty tapList needs the lowest returned bit to be 1.
                if (BigInteger.TrailingZeroCount(pnodeJtag.ShiftIr(new BitData(1024, -1)).Value) == tapList.Sum(tap => tap.IrLength))
                {
                    // The TAP list is stored on the chain node only on a match; a timeout stores
                    // nothing.
                    pnodeJtag.Properties["ManualTaps"] = tapList;
                    return true;
                }
            }
            while (watch.ElapsedMilliseconds < timeout);
            return false;
        }

        public string JtagOnlyModeStatus(Node node) => JtagOnlyMode(node) ? "enabled" : "disabled";
        /// <summary>
        /// In each getter and setter pair, both sides must spell the Properties key the same way,
        /// since nothing else links them.
        /// </summary>
        public bool JtagOnlyMode(Node node) => Setting(node, "JtagOnlyMode", false);
        public void JtagOnlyMode(Node node, bool enabled) => node.Properties["JtagOnlyMode"] = enabled;
        public string BreakDetectionMethod(Node node) => Setting(node, "BreakDetectionMethod", "polling");
        public void BreakDetectionMethod(Node node, string value) => node.Properties["BreakDetectionMethod"] = value;
        public uint PollingInterval(Node node) => Setting(node, "PollingInterval", 100u);
        public void PollingInterval(Node node, uint delay) => node.Properties["PollingInterval"] = delay;
        public uint MemoryScanDelay(Node node) => Setting(node, "MemoryScanDelay", 0u);
        public void MemoryScanDelay(Node node, uint delay) => node.Properties["MemoryScanDelay"] = delay;
        public bool ForceMemoryScanDelay(Node node) => Setting(node, "ForceMemoryScanDelay", false);
        public void ForceMemoryScanDelay(Node node, bool forcedSetting) => node.Properties["ForceMemoryScanDelay"] = forcedSetting;
        public string PinsNotWired(Node node) => Setting(node, "PinsNotWired", "");
        public void PinsNotWired(Node node, string pinsnotwired) => node.Properties["PinsNotWired"] = pinsnotwired;
        public List<string> InterestingDevices() => interestingDevices;
        public void InterestingDevices(List<string> devices) => interestingDevices = devices;
        #endregion

        #region IDebugPortCommands
        /// <summary>
        /// Follows the device to its chain and then to that chain's debug port number.
        /// </summary>
        public uint Debugport(LNode device) => device.Chain.DebugPort.Number;
        /// <summary>
        /// Assert ors the pin bits into ObsPins and Deassert clears them, so ObsPins 0x03 with
        /// Deassert A0 leaves 0x02.
        /// </summary>
        public void Drive_obs(PinOperation pinOperation, PNodeDebugPort debugPort, OBSPins pins) => debugPort.ObsPins = pinOperation == PinOperation.Assert ? debugPort.ObsPins | (uint)pins : debugPort.ObsPins & ~(uint)pins;
        /// <summary>
        /// The P-mode value is the OBS pin byte itself, so it reflects the last Drive_obs.
        /// </summary>
        public BitData GetLastPModeValue(PNodeDebugPort debugPort) => new BitData(8, debugPort.ObsPins);
        /// <summary>
        /// Calibrate succeeds only while this string is "enabled".
        /// </summary>
        public void TransportEnable(PNodeDebugPort debugPort) => debugPort.Transport = "enabled";
        public void TransportDisable(PNodeDebugPort debugPort) => debugPort.Transport = "disabled";
        public void TransportDisconnect(PNodeDebugPort debugPort) => debugPort.Transport = "disconnected";
        #endregion

        #region ICrbCommands
        /// <summary>
        /// Builds the bus key from the type and name=value pairs: ("Gdxc", [], []) gives "Gdxc()"
        /// and ("Pu", ["a"], [5]) gives "Pu(a=5)"; Zip drops unpaired extras.
        /// </summary>
        static string RegBusKey(string regbusType, List<string> names, List<long> values) => $"{regbusType}({string.Join(",", names.Zip(values, (name, value) => $"{name}={value}"))})";
        /// <summary>
        /// A key never written reads as the dictionary's default value.
        /// </summary>
        public BitData ReadRegBus(LNode device, string regbusType, List<string> regParmName, List<long> regParmData) => new BitData(64, device.RegisterBus.GetValueOrDefault(RegBusKey(regbusType, regParmName, regParmData)));
        public void WriteRegBus(LNode device, string regbusType, List<string> regParmName, List<long> regParmData, ulong newValue) => device.RegisterBus[RegBusKey(regbusType, regParmName, regParmData)] = newValue;
        /// <summary>
        /// The BitData is reduced to its ulong value before it is stored.
        /// </summary>
        public void WriteRegBus(LNode device, string regbusType, List<string> regParmName, List<long> regParmData, BitData newValue) => WriteRegBus(device, regbusType, regParmName, regParmData, newValue.ToUInt64());
        #endregion

        #region IGdxcCommands
        /// <summary>
        /// The enable bits become the register-bus entry keyed "Gdxc()".
        /// </summary>
        public void Gdxcenable(LNode device, uint enableBits) => WriteRegBus(device, "Gdxc", new(), new(), enableBits);
        #endregion

        #region IPerfDiagCommands
        public PerfResult[] PerfReport(int iGroup)
        {
            // iGroup 0 takes all four names, 1 the first two and 2 the last two; any other value
            // takes none, which yields an empty report.
            string[] group = new[] { "GpioCorCrb", "PuCrb", "PchMmio", "CpuMmio" }[iGroup switch { 0 => .., 1 => ..2, 2 => 2.., _ => ..0 }];
            double[] times = group.Select(name =>
            {
                Stopwatch watch = Stopwatch.StartNew();
                // Each name is timed over 1000 reads of device 0's register bus, and only the
                // lookup key changes between names.
                for (int i = 0; i < 1000; i++)
                    ReadRegBus(Target.Devices[0], name, new(), new());
                return watch.Elapsed.TotalMilliseconds;
            }).ToArray();
            double mean = times.Sum() / times.Length;
            return group.Zip(times, (name, time) =>
            {
                // Result is the relative deviation from the group mean: times 10 and 30 ms give
                // mean 20 and results -0.5 and 0.5, and neither warns because Warning needs
                // strictly above 0.5.
                double result = (time - mean) / mean;
                return new PerfResult(name) { Result = result.ToString(CultureInfo.InvariantCulture), Warning = result > 0.5 };
            }).ToArray();
        }
        #endregion

        #region ITraceCommands
        public bool Calibrate(Node deviceNode, string portType)
        {
            // A PNodeJtag is its own chain; any other node is cast to LNode to reach its chain,
            // and that cast throws for other node kinds.
            bool enabled = (deviceNode as PNodeJtag ?? ((LNode)deviceNode).Chain).DebugPort.Transport == "enabled";
            if (enabled)
                deviceNode.Properties["Calibrated"] = portType;
            return enabled;
        }
        #endregion
    }
}
