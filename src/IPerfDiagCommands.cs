using Intel.DAL.Common;

namespace Intel.DAL.Services.CommandsLibrary
{
    /// <summary>
    /// The interface to the PerfDiag above-the-API command library.
    /// </summary>
    public interface IPerfDiagCommands
    {
        /// <summary>
        /// iGroup chooses which group of tests to run, with one result per interface tested.
        /// </summary>
        PerfResult[] PerfReport(int iGroup);
    }
}
