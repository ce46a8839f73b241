/*
 * Declares operations on a uint hook number, each with or without an explicit PNodeDebugPort; only
 * Hookstatus returns a value, a bool.
 */
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.CommandsLibrary
{
    public interface IHooksCommands
    {
        void Holdhook(uint hook, bool assertHook);

        void Holdhook(PNodeDebugPort debugPort, uint hook, bool assertHook);

        bool Hookstatus(PNodeDebugPort debugPort, uint hook);

        void Pulsehook(uint hook, bool assertHook, uint count);

        void Pulsehook(PNodeDebugPort debugPort, uint hook, bool assertHook, uint count);
    }
}
