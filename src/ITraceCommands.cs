/*
 * Declares one trace call: calibrating a node for a port-type string.
 */
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.CommandsLibrary
{
    public interface ITraceCommands
    {

        bool Calibrate(Node deviceNode, string portType);

    }
}
