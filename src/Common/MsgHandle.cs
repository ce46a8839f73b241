using System.Collections.Generic;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.CommandsLibrary.Common
{
    /// <summary>A message of scan operations being built and run on its devices.</summary>
    public class MsgHandle
    {
        public LNode[] Devices;
        public List<string> Operations = new List<string>();
        public BitData Data;
        public bool Closed;
    }
}
