/*
 * Declares register-bus access on an LNode, with the bus type given as a string and its parameters
 * as two lists, one of string names and one of long data; a write takes the new value as a ulong
 * or as BitData.
 */
using System.Collections.Generic;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.CommandsLibrary.Common;

namespace Intel.DAL.Services.CommandsLibrary
{
    public interface ICrbCommands
    {
        BitData ReadRegBus(LNode device, string regbusType, List<string> regParmName, List<long> regParmData);

        void WriteRegBus(LNode device, string regbusType, List<string> regParmName, List<long> regParmData, ulong newValue);

        void WriteRegBus(LNode device, string regbusType, List<string> regParmName, List<long> regParmData, BitData newValue);
    }
}
