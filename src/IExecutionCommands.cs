/*
 * Declares thread control (Go, Halt, Step variants) and breakpoint management, where a breakpoint
 * can be named by a uint ID, a string name or a Breakpoint object. Bulk forms either take no
 * target or apply to a GNodeCoreGroup, and some narrow that group by Address and break type.
 */
using System;

using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.CommandsLibrary.Common;

namespace Intel.DAL.Services.CommandsLibrary
{
    public interface IExecutionCommands
    {
        void Bstep(LNodeThread thread);

        /// <summary>
        /// The nullable breakpointID, dbreg and enable parameters let a caller pass null for any
        /// setting it doesn't supply. Br returns a string, while Brnew with the same parameters
        /// returns nothing.
        /// </summary>
        string Br(LNodeThread thread, uint? breakpointID, Address address, string breakType, uint? dbreg, Boolean? enable);

        string Brget();

        string Brget(uint breakpointID);

        string Brget(LNodeThread thread);

        void Brnew(LNodeThread thread, uint? breakpointID, Address address, string breakType, uint? dbreg, Boolean? enable);

        /// <summary>
        /// Unlike the overload above, this Brnew takes neither a thread nor a breakpoint ID.
        /// </summary>
        void Brnew(Address address, string breakType, uint? dbreg, Boolean? enable);

        void Brchange(uint breakpointID, Address address, string breakType, uint? dbreg, Boolean? enable);

        void Brdisable(LNodeThread thread);

        /// <summary>
        /// Breakpoints after the first go in as params object[], so their types aren't checked at
        /// compile time; passing only the first ID gives an empty array.
        /// </summary>
        void Brdisable(uint breakpointID, params object[] otherBreakpoints);

        void Brenable(LNodeThread thread);

        void Brenable(uint breakpointID, params object[] otherBreakpoints);

        void Brremove();

        void Brremove(LNodeThread thread);

        void Brremove(uint breakpointID, params object[] otherBreakpoints);

        void Go(LNodeThread thread);

        void Go(LNodeThread thread, Address address, GoTilType gotilType);

        /// <summary>
        /// The nullable GoTilType and the trailing params object[] set this overload apart from the
        /// one above, which requires a GoTilType and takes no extra arguments.
        /// </summary>
        void Go(LNodeThread thread, Address address, GoTilType? gotilType, params object[] args);

        void GoAll();

        void GoAll(Address address, GoTilType gotilType);

        void GoAll(Address address, GoTilType? gotilType, params object[] args);

        void HaltAll();

        void Halt(LNodeThread thread);

        void Istep(LNodeThread thread, uint steps);

        void Step(LNodeThread thread, StepType stepType, uint steps);

        // Breakpoint oriented versions
        void Brchange(Breakpoint breakpoint);
        /// <summary>
        /// This Brnew overload returns a Breakpoint, unlike the other Brnew forms, and a breakpoint
        /// can be looked up again by its string name or uint ID.
        /// </summary>
        Breakpoint Brnew(LNodeThread thread, Breakpoint breakpoint);
        Breakpoint GetBreakpoint(string breakpointName);
        Breakpoint GetBreakpoint(uint breakpointID);
        uint GetBreakpointCount();
        uint GetBreakpointCount(LNodeThread thread);
        Breakpoint[] GetBreakpoints();
        Breakpoint[] GetBreakpoints(LNodeThread thread);

        /// <summary>
        /// These overloads mirror the numeric-ID forms, with a string breakpoint name in place of
        /// the uint ID.
        /// </summary>
        string Br(LNodeThread thread, string breakpointName, Address address, string breakType, uint? dbreg, Boolean? enable);
        string Brget(string breakpointName);
        void Brnew(LNodeThread thread, string breakpointName, Address address, string breakType, uint? dbreg, Boolean? enable);
        void Brchange(string breakpointName, Address address, string breakType, uint? dbreg, Boolean? enable);
        void Brdisable(string breakpointName, params object[] otherBreakpoints);
        void Brenable(string breakpointName, params object[] otherBreakpoints);
        void Brremove(string breakpointName, params object[] otherBreakpoints);



        //Core Group Commands
        void GoAll(GNodeCoreGroup coreGroup);

        void HaltAll(GNodeCoreGroup coreGroup);

        string BrGetAll(GNodeCoreGroup coreGroup);

        void BrNewAll(GNodeCoreGroup coreGroup, Address address, string breakType);

        void BrRemoveAll(GNodeCoreGroup coreGroup);

        void BrRemoveAll(GNodeCoreGroup coreGroup, Address address, string breakType);

        void BrEnableAll(GNodeCoreGroup coreGroup);

        void BrEnableAll(GNodeCoreGroup coreGroup, Address address, string breakType);

        void BrDisableAll(GNodeCoreGroup coreGroup);

        void BrDisableAll(GNodeCoreGroup coreGroup, Address address, string breakType);
    }
}
