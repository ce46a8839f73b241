/*
 * Declares target-configuration settings, mostly as overload pairs. The one-argument form reads a
 * value for a Node or debug port, and the two-argument void form writes it.
 */
using System.Collections.Generic;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Common.BinaryUtilities;

namespace Intel.DAL.Services.CommandsLibrary
{
    public interface IConfigureCommands
    {
        Device[] Devicelist { get; }

        /// <summary>
        /// The raw form returns the value as BitData and the string overload returns it as text.
        /// The setters accept the same value as a string, a uint or BitData.
        /// </summary>
        BitData AutoconfigRaw(PNodeDebugPort debugPort);

        string Autoconfig(PNodeDebugPort debugPort);

        void Autoconfig(PNodeDebugPort debugPort, string configType);

        void Autoconfig(PNodeDebugPort debugPort, uint configType);

        void Autoconfig(PNodeDebugPort debugPort, BitData configType);

        void Forcereconfig();

        void Forcereconfig(string filename);

        /// <summary>
        /// Takes the TAP entries as a List&lt;ManualTap&gt; with a signed int timeout and reports
        /// the outcome only as a bool.
        /// </summary>
        bool DefineJtagChainContents(PNodeJtag pnodeJtag, List<ManualTap> tapList, int timeout);

        string JtagOnlyModeStatus(Node node);

        bool JtagOnlyMode(Node node);

        void JtagOnlyMode(Node node, bool enabled);

        string BreakDetectionMethod(Node node);

        void BreakDetectionMethod(Node node, string value);

        uint PollingInterval(Node node);

        void PollingInterval(Node node, uint delay);

        uint MemoryScanDelay(Node node);

        void MemoryScanDelay(Node node, uint delay);

        bool ForceMemoryScanDelay(Node node);

        void ForceMemoryScanDelay(Node node, bool forcedSetting);

        string PinsNotWired(Node node);

        void PinsNotWired(Node node, string pinsnotwired);

        List<string> InterestingDevices();

        void InterestingDevices(List<string> devices);                        
    }
}
