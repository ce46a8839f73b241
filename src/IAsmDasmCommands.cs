/*
 * Declares paired operations on an LNodeThread at an Address. The void members take instruction
 * strings and the string-returning members produce text. Each has a form that ends at a second
 * Address and a form that ends after a uint count.
 */
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.CommandsLibrary
{
    public interface IAsmDasmCommands
    {
        void Asm(LNodeThread thread, Address address, string[] instructions);

        void Asmto(LNodeThread thread, Address address, Address toAddress, string[] instructions);

        void Asmto(LNodeThread thread, Address address, uint numInstructions, string[] instructions);

        string Dasm(LNodeThread thread, Address address);

        string Dasm(LNodeThread thread, Address address, Address toAddress);

        string Dasm(LNodeThread thread, Address address, uint numInstructions);
    }
}
