using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.CommandsLibrary
{
    /// <summary>
    /// Contains commands to control the open sessions
    /// </summary>
    public interface ISessionCommands
    {
        /// <summary>
        /// Returns the result as a string. The other overloads add convertToType and then
        /// convertToSubtype.
        /// </summary>
        string Eval(LNodeThread thread, string expression);

        string Eval(LNodeThread thread, string expression, string convertToType);

        string Eval(LNodeThread thread, string expression, string convertToType, string convertToSubtype);

    }
}
