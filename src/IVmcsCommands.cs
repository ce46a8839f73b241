using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.CommandsLibrary
{
    /// <summary>
    /// Contains commands to control the VM control structure.
    /// </summary>
    public interface IVmcsCommands
    {
        /// <summary>
        /// Gets the some status information for all active vmcs at once.
        /// </summary>
        /// <param name="infoKind">Supporeted kinds are: “vmcsptr” or “vmptrldptr”</param>
        string VmcsinfoAll(string infoKind);

        /// <summary>
        /// Gets the some status information for a thread's VMCS
        /// </summary>
        /// <param name="thread">Thread node</param>
        /// <param name="infoKind">Supporeted kinds are: “vmcsptr” or “vmptrldptr”</param>
        BitData Vmcsinfo(LNodeThread thread, string infoKind);

        /// <summary>
        /// Gets the address of the VMCS for a thread
        /// </summary>
        /// <param name="thread">Thread node</param>
        /// <param name="ptrKind">Supported kinds are: “vmcsptr” or “vmptrldptr”</param>
        BitData Vmcsptr(LNodeThread thread, string ptrKind);

        /// <summary>
        /// Sets the address of the VMCS for a thread
        /// </summary>
        /// <param name="thread">Thread node</param>
        /// <param name="ptrKind">Supported kinds are: “vmcsptr” or “vmptrldptr”</param>
        /// <param name="newValue">Hex or decimao address</param>
        void Vmcsptr(LNodeThread thread, string ptrKind, ulong newValue);

        /// <summary>
        /// Reads a VMCS field based on its encoding.
        /// </summary>
        /// <param name="thread">Thread node</param>
        /// <param name="encoding">Encodings for each supported VMCS field</param>
        /// <param name="data">Value read if error is 0.</param>
        /// <param name="error">The return value is 0 if successful, nonzero otherwise</param>
        void Vmcsread(LNodeThread thread, uint encoding, out BitData data,
                            out BitData error);

        /// <summary>
        /// Reads a VMCS field based on its encoding.
        /// </summary>
        /// <param name="thread">Thread node</param>
        /// <param name="encoding">Encodings for each supported VMCS field</param>
        /// <param name="data">Value read if error is 0.</param>
        /// <param name="error">The return value is 0 if successful, nonzero otherwise</param>
        void Vmcsread(LNodeThread thread, uint[] encoding, out BitData[] data,
                            out BitData[] error);

        /// <summary>
        /// Writes a VMCS field based on its encoding.
        /// </summary>
        /// <param name="encoding">Encodings for each supported VMCS field</param>
        /// <param name="data">Value to write</param>
        /// <param name="error">The return value is 0 if successful, nonzero otherwise</param>
        void Vmcswrite(LNodeThread thread, uint encoding,
                              BitData data, out BitData error);

        /// <summary>
        /// Array form of the write above. encoding and data are passed as parallel arrays, and
        /// error comes back as a BitData array rather than the single out value of the one-field
        /// form.
        /// </summary>
        void Vmcswrite(LNodeThread thread, uint[] encoding,
                      BitData[] data, out BitData[] error);
    }

}
