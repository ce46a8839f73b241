using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.CommandsLibrary
{
    /// <summary>The command groups of the library, working on one target.</summary>
    public partial class ServiceCommandsLibrary
    {
        public ServiceCommandsLibrary(Target target)
        {
            Target = target;
        }

        public Target Target { get; }
    }
}
