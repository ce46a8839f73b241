/*
 * Drives the library end to end on one thread. It prints the scanned idcodes, writes and dumps
 * memory, and assembles three instructions at 0x200. It then sets an exe breakpoint named stop on
 * the ret at 0x202, runs from 0x200 and prints each thread's status.
 */
using System;
using Intel.DAL.Services.CommandsLibrary;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.TargetTopology;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            ServiceCommandsLibrary library = new ServiceCommandsLibrary(new Target());
            LNodeThread thread = library.Target.Threads[0];
            IGeneralCommands general = library.GetGeneralCommands();
            Console.WriteLine(general.Tapresetidcodes());
            general.Mem(thread, new Address(0x100), 4, 0xDEADBEEF);
            Console.WriteLine(general.Memdump(thread, new Address(0x100), 8, 1));
            library.GetAsmDasmCommands().Asm(thread, new Address(0x200), new[] { "nop", "push rbx", "ret" });
            IExecutionCommands execution = library.GetExecutionCommands();
            Console.WriteLine(execution.Br(thread, "stop", new Address(0x202), "exe", null, null));
            // A null GoTilType picks the nullable overload, so 0x200 becomes the starting rip and
            // not a stop point.
            execution.Go(thread, new Address(0x200), null);
            Console.WriteLine(general.Status());
        }
    }
}
