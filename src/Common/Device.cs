/*
 * Holds a topology node together with the name and idcode reported for it.
 */
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.CommandsLibrary.Common
{
    public class Device
    {
        public string Name;
        public uint Idcode;
        public LNode Node;
    }
}
