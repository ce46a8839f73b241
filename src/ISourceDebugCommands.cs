/*
 * Declares source-level debug operations. It returns call-stack text for a thread, loads a file
 * either for one thread or, through LoadAll, without one, and unloads symbols per thread or for
 * all. The Load and LoadAll overloads take the same option sets.
 */
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.CommandsLibrary.Common;

namespace Intel.DAL.Services.CommandsLibrary
{
    public interface ISourceDebugCommands
    {
        string Calls(LNodeThread thread);

        /// <summary>
        /// Both call-stack options are separate parameters, and frameCount is nullable, so a caller
        /// can omit the count.
        /// </summary>
        string Calls(LNodeThread thread, bool noParams, uint? frameCount);

        void Load(LNodeThread thread, string filename);

        void Load(LNodeThread thread, string filename, Address address);

        void Load(LNodeThread thread, string filename, string offset);

        /// <summary>
        /// The load target is either an Address or an offset string, and raw and loadKey appear in
        /// separate overloads, so no call takes both.
        /// </summary>
        void Load(LNodeThread thread, string filename, Address address, bool raw, LoadOperations? loadOperations);

        void Load(LNodeThread thread, string filename, string offset, bool raw, LoadOperations? loadOperations);

        void Load(LNodeThread thread, string filename, Address address, string loadKey, LoadOperations? loadOperations);

        void Load(LNodeThread thread, string filename, string offset, string loadKey, LoadOperations? loadOperations);

        void LoadAll(string filename);

        void LoadAll(string filename, Address address);

        void LoadAll(string filename, string offset);

        void LoadAll(string filename, Address address, bool raw, LoadOperations? loadOperations);

        void LoadAll(string filename, string offset, bool raw, LoadOperations? loadOperations);

        void LoadAll(string filename, Address address, string loadKey, LoadOperations? loadOperations);

        void LoadAll(string filename, string offset, string loadKey, LoadOperations? loadOperations);

        void Loadthis(LNodeThread thread);

        void UnloadsymbolsAll();

        void Unloadsymbols(LNodeThread thread);

    }
}
