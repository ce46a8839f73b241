/*
 * Exposes one getter for each command interface declared alongside it, sixteen in all, so a caller
 * can reach every command group through a single object.
 */
namespace Intel.DAL.Services.CommandsLibrary
{
    public interface ICommandSets
    {
        /// <summary>
        /// Each getter takes no arguments, so choosing a target node or thread happens later, in
        /// the methods of the returned interface.
        /// </summary>
        IAsmDasmCommands GetAsmDasmCommands();
        ICacheCommands GetCacheCommands();
        IConfigureCommands GetConfigureCommands();
        ICrbCommands GetCrbCommands();
        IDebugPortCommands GetDebugPortCommands();
        IExecutionCommands GetExecutionCommands();
        IGeneralCommands GetGeneralCommands();
        IGdxcCommands GetGdxcCommands();
        IHooksCommands GetHooksCommands();
        IPerfDiagCommands GetPerfDiagCommands();
        IScanCommands GetScanCommands();
        ISessionCommands GetSessionCommands();
        ISourceDebugCommands GetSourceDebugCommands();
        ITraceCommands GetTraceCommands();
        IVmcsCommands GetVmcsCommands();
        ISECommands GetSECommands();
    }
}
