/*
 * Declares operations on a PNodeDebugPort, plus one uint query on an LNode; Drive_obs combines a
 * PinOperation with an OBSPins selection.
 */
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Common.BinaryUtilities;

namespace Intel.DAL.Services.CommandsLibrary
{
    public interface IDebugPortCommands
    {


        uint Debugport(LNode device);        

        void Drive_obs(PinOperation pinOperation, PNodeDebugPort debugPort, OBSPins pins);

        BitData GetLastPModeValue(PNodeDebugPort debugPort);

        void TransportEnable(PNodeDebugPort debugPort);

        void TransportDisable(PNodeDebugPort debugPort);

        void TransportDisconnect(PNodeDebugPort debugPort);
    }
}
