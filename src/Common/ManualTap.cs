/*
 * Describes one TAP of a JTAG chain by name and instruction-register length.
 */
namespace Intel.DAL.Services.CommandsLibrary.Common
{
    public class ManualTap
    {
        public string Name;
        public uint IrLength;
    }
}
