/*
 * Declares three void operations that each take only an LNodeThread and no other argument.
 */
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.CommandsLibrary
{
    public interface ICacheCommands
    {
        void Flush(LNodeThread thread);

        void Invd(LNodeThread thread);

        void Wbinvd(LNodeThread thread);
    }
}
