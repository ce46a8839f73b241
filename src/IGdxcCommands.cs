using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.CommandsLibrary.Common;

namespace Intel.DAL.Services.CommandsLibrary
{
    public interface IGdxcCommands
    {
        void Gdxcenable(LNode device, uint enableBits);
    }
}
