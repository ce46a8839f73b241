/*
 * Holds the target every command works on and is the single object behind all command-group
 * interfaces. Each Get method returns this same instance, so state kept by one group, such as
 * loaded modules, is seen by all. The shared helpers join results line by line, read node
 * settings, and read one 32-bit value per device from each JTAG chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.CommandsLibrary
{
    /// <summary>The command groups of the library, working on one target.</summary>
    public partial class ServiceCommandsLibrary
    {
        public ServiceCommandsLibrary(Target target)
        {
            Target = target;
        }

        public Target Target { get; }

        public IGeneralCommands GetGeneralCommands() => this;
        public IHooksCommands GetHooksCommands() => this;
        public IExecutionCommands GetExecutionCommands() => this;
        public ICacheCommands GetCacheCommands() => this;
        public IAsmDasmCommands GetAsmDasmCommands() => this;
        public ISourceDebugCommands GetSourceDebugCommands() => this;
        public ISessionCommands GetSessionCommands() => this;
        public IConfigureCommands GetConfigureCommands() => this;
        public IDebugPortCommands GetDebugPortCommands() => this;
        public ICrbCommands GetCrbCommands() => this;
        public IGdxcCommands GetGdxcCommands() => this;
        public IPerfDiagCommands GetPerfDiagCommands() => this;
        public ITraceCommands GetTraceCommands() => this;
        public IVmcsCommands GetVmcsCommands() => this;
        public ISECommands GetSECommands() => this;

        /// <summary>
        /// Joins with the platform newline; an empty sequence gives an empty string.
        /// </summary>
        static string Lines<T>(IEnumerable<T> lines) => string.Join(Environment.NewLine, lines);

        /// <summary>
        /// One "name: result" line per thread, in Target.Threads order.
        /// </summary>
        string PerThread(Func<LNodeThread, object> report) => Lines(Target.Threads.Select(thread => thread.Name + ": " + report(thread)));

        /// <summary>
        /// The stored object is cast to T, so a property holding another type (an int asked for as
        /// long) throws InvalidCastException; a missing property gives defaultValue.
        /// </summary>
        static T Setting<T>(Node node, string name, T defaultValue) => node.Properties.TryGetValue(name, out object value) ? (T)value : defaultValue;

        /// <summary>
        /// After resetting each chain, shifts 32 zero bits per device through the data registers
        /// and takes device i's value from bits 32i to 32i+31. With three devices the shift is 96
        /// bits, and device 1 comes from bits 32-63. A device met again on a later chain overwrites
        /// its earlier entry.
        /// </summary>
        Dictionary<LNode, uint> ScanIdcodes()
        {
            Dictionary<LNode, uint> idcodes = new Dictionary<LNode, uint>();
            foreach (PNodeJtag chain in Target.JtagChains)
            {
                ResetTap(chain);
                BitData scanned = chain.ShiftDr(new BitData(32 * (uint)chain.Devices.Count, 0));
                for (int i = 0; i < chain.Devices.Count; i++)
                    idcodes[chain.Devices[i]] = (uint)scanned.Extract(32 * (uint)i, 32).ToUInt64();
            }
            return idcodes;
        }
    }
}
