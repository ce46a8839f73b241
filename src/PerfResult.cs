using System;

namespace Intel.DAL.Services.CommandsLibrary
{
    /// <summary>
    /// This is a result of perfReport command that returns
    /// an array of structures each of the form:
    /// 
    /// { 'CrbInterface':   'CpuCrb'
    /// , 'Result':         -0.0273897938429891
    /// , 'Warning':        0
    /// }
    /// </summary>
    [Serializable]
    public struct PerfResult
	{
        /// <summary>
        /// Initialize single PerfResult structure
        /// </summary>
        public PerfResult(string name)
        {
            this.Name = name;
            
            // Result starts as the text "Unknown" rather than null, so a record that was never
            // filled in still formats through __repr__.
            this.Result = "Unknown";
            
            // A new record carries no warning until the caller sets one.
            this.Warning = false;
        }

        /// <summary>
        /// Values of the struct:
        /// 0: The name of the crbif tested ('GpioCorCrb', 'PuCrb', 'PchMmio', 'CpuMmio')
        /// 1: Result of the PerfReport test
        /// 2: Whether a warning was issued and should be looked at
        /// </summary>
        public string Name;
        public string Result;
        public bool Warning;

        public string __repr__()
        {
            // Name is padded to 22 characters so results line up in a column, and this throws if
            // Name is null. A longer name is not cut, it just pushes its row out of line.
            return String.Format("{0}: {1} {2}", Name.PadRight(22, ' '), Result, Warning ? "[WARNING]" : "");
        }
	}
}
