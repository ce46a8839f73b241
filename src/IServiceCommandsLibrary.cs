/*
 * Adds a command-sets accessor on top of the ICmdLibControl members.
 */
using Intel.DAL.Services.CommandsLibrary.Common;

namespace Intel.DAL.Services.CommandsLibrary
{
    public interface IServiceCommandsLibrary : ICmdLibControl
    {
        ICommandSets CommandSets { get; }
    }
}
