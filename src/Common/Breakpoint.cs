using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.CommandsLibrary.Common
{
    /// <summary>A breakpoint of one thread, or of every thread when Thread is null.</summary>
    public class Breakpoint
    {
        public uint ID;
        public string Name;
        public LNodeThread Thread;
        public Address Address;
        public string BreakType;
        public uint? DbReg;
        public bool Enabled;

        public override string ToString() => $"#{ID} {Name} {Thread?.Name ?? "all"} {Address} {BreakType} {(DbReg == null ? "-" : "dr" + DbReg)} {(Enabled ? "enabled" : "disabled")}";
    }
}
