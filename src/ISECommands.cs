/*
 * Declares per-thread access at an Address: a BitData read/write pair, four getters that return an
 * IStateNav, and one void setter. Every member takes the same LNodeThread and Address pair.
 */
using Intel.DAL.Common.BinaryUtilities;

using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Common.IState;

namespace Intel.DAL.Services.CommandsLibrary
{
    public interface ISECommands
    {
        BitData edbgread       (LNodeThread thread, Address address);
        void    edbgwrite      (LNodeThread thread, Address address, BitData writeValue);

        IStateNav get_SECS      (LNodeThread thread, Address address);
        IStateNav get_EPCM      (LNodeThread thread, Address address);
        IStateNav get_TCS       (LNodeThread thread, Address address);
        IStateNav get_SSA       (LNodeThread thread, Address address);

        void    set_debugoptin  (LNodeThread thread, Address address);
    }
}
