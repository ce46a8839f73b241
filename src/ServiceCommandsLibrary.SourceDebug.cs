/*
 * Keeps a per-thread list of loaded modules and uses it for symbol-aware debugging commands. Load
 * writes an image file into target memory through the thread. When symbols are wanted, it also
 * reads the .map file beside the image into a Module whose symbols are absolute addresses. LoadAll
 * repeats that for each target thread, Loadthis copies an existing module to another thread, and
 * the Unload methods drop entries. Calls walks the rbp frame chain and names each return address
 * by the nearest symbol below it, and Eval resolves registers and symbols through Value before
 * computing an expression. Symbols are only found after a Load or Loadthis for the same thread.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.CommandsLibrary
{
    public partial class ServiceCommandsLibrary : ISourceDebugCommands, ISessionCommands
    {
        /// <summary>
        /// One loaded image as one thread sees it: Base and Size give its address range, and
        /// Symbols maps names to absolute addresses. Size is the image length even when the code
        /// was not written.
        /// </summary>
        record Module(LNodeThread Thread, string Key, ulong Base, ulong Size, Dictionary<string, ulong> Symbols);

        /// <summary>
        /// Shared by every command group, since each Get method returns this instance; entries may
        /// repeat, and lookups take the first match.
        /// </summary>
        readonly List<Module> modules = new();

        // A raw image has no symbols.
        static LoadOperations? Raw(bool raw, LoadOperations? loadOperations) => raw ? (loadOperations ?? LoadOperations.Code) & ~LoadOperations.Symbols : loadOperations;
        /// <summary>
        /// Eight bytes at address, assembled by BitConverter in the host's byte order.
        /// </summary>
        static ulong Qword(LNodeThread thread, ulong address) => BitConverter.ToUInt64(thread.Read(address, 8));

        // A register's value or a symbol's address.
        ulong Value(LNodeThread thread, string name) => thread.Registers.TryGetValue(name, out BitData register) ? register.ToUInt64() : modules.FirstOrDefault(module => module.Thread == thread && module.Symbols.ContainsKey(name))?.Symbols[name] ?? throw new ArgumentException("Unknown name " + name);

        #region ISourceDebugCommands
        public string Calls(LNodeThread thread) => Calls(thread, false, null);

        /// <summary>
        /// Walks saved frame pointers: each frame's rbp points at the caller's rbp, with the return
        /// address at rbp+8 and the two qwords printed as parameters at rbp+16 and rbp+24. A null
        /// frameCount stops only when rbp reaches 0, and a frameCount of 0 gives an empty string.
        /// </summary>
        public string Calls(LNodeThread thread, bool noParams, uint? frameCount)
        {
            List<string> lines = new();
            ulong address = thread.Registers["rip"].ToUInt64(), rbp = thread.Registers["rbp"].ToUInt64();
            while (lines.Count < (frameCount ?? uint.MaxValue))
            {
                // Picks the highest symbol at or below address among this thread's modules,
                // whichever module range holds the address; with symbols at 0x1000 and 0x1200 and
                // address 0x1234 it gives +0x34 past the second, and with no such symbol nothing
                // is appended.
                string nearest = (from module in modules where module.Thread == thread from symbol in module.Symbols where symbol.Value <= address orderby symbol.Value descending select $" {module.Key}!{symbol.Key}+0x{address - symbol.Value:X}").FirstOrDefault();
                lines.Add($"#{lines.Count} 0x{address:X}{nearest}" + (noParams ? "" : $" (0x{Qword(thread, rbp + 16):X}, 0x{Qword(thread, rbp + 24):X})"));
                // The check comes after the line is added, so the frame whose rbp is 0 is still
                // listed, and its parameters read, before the walk ends.
                if (rbp == 0)
                    break;
                // The return address is read through the old rbp before rbp is replaced by the
                // saved one; with 0x1000 holding 0 and 0x1008 holding 0x2040, frame #1 is at
                // 0x2040 and is the last.
                address = Qword(thread, rbp + 8);
                rbp = Qword(thread, rbp);
            }
            return Lines(lines);
        }

        public void Load(LNodeThread thread, string filename) => Load(thread, filename, new Address(0), null, null);
        public void Load(LNodeThread thread, string filename, Address address) => Load(thread, filename, address, null, null);
        public void Load(LNodeThread thread, string filename, string offset) => Load(thread, filename, Address.Parse(offset), null, null);
        public void Load(LNodeThread thread, string filename, Address address, bool raw, LoadOperations? loadOperations) => Load(thread, filename, address, null, Raw(raw, loadOperations));
        public void Load(LNodeThread thread, string filename, string offset, bool raw, LoadOperations? loadOperations) => Load(thread, filename, Address.Parse(offset), null, Raw(raw, loadOperations));

        /// <summary>
        /// Without operations, both Code and Symbols are done. The map has one line per symbol: a
        /// hex offset, a single space and the name, so "1A0 main" loaded at 0x4000 gives main =
        /// 0x41A0. A duplicate name or a line without a space throws, possibly after the code was
        /// already written.
        /// </summary>
        public void Load(LNodeThread thread, string filename, Address address, string loadKey, LoadOperations? loadOperations)
        {
            LoadOperations operations = loadOperations ?? LoadOperations.Code | LoadOperations.Symbols;
            byte[] image = File.ReadAllBytes(filename);
            if (operations.HasFlag(LoadOperations.Code))
                thread.Write(address.Offset, image);
            if (operations.HasFlag(LoadOperations.Symbols))
                modules.Add(new Module(thread, loadKey ?? Path.GetFileNameWithoutExtension(filename), address.Offset, (ulong)image.Length,
                    File.ReadLines(Path.ChangeExtension(filename, "map")).Select(line => line.Split(' ')).ToDictionary(parts => parts[1], parts => address.Offset + Convert.ToUInt64(parts[0], 16))));
        }

        public void Load(LNodeThread thread, string filename, string offset, string loadKey, LoadOperations? loadOperations) => Load(thread, filename, Address.Parse(offset), loadKey, loadOperations);
        public void LoadAll(string filename) => LoadAll(filename, new Address(0), null, null);
        public void LoadAll(string filename, Address address) => LoadAll(filename, address, null, null);
        public void LoadAll(string filename, string offset) => LoadAll(filename, Address.Parse(offset), null, null);
        public void LoadAll(string filename, Address address, bool raw, LoadOperations? loadOperations) => LoadAll(filename, address, null, Raw(raw, loadOperations));
        public void LoadAll(string filename, string offset, bool raw, LoadOperations? loadOperations) => LoadAll(filename, Address.Parse(offset), null, Raw(raw, loadOperations));
        /// <summary>
        /// Each thread gets its own Module entry, and the image and map are read again and written
        /// once per thread.
        /// </summary>
        public void LoadAll(string filename, Address address, string loadKey, LoadOperations? loadOperations) => Target.Threads.ForEach(thread => Load(thread, filename, address, loadKey, loadOperations));
        public void LoadAll(string filename, string offset, string loadKey, LoadOperations? loadOperations) => LoadAll(filename, Address.Parse(offset), loadKey, loadOperations);

        // rip - Base wraps around when rip is below Base.
        public void Loadthis(LNodeThread thread) => modules.Add(modules.First(module => thread.Registers["rip"].ToUInt64() - module.Base < module.Size) with { Thread = thread });
        public void UnloadsymbolsAll() => modules.Clear();
        /// <summary>
        /// Only symbol entries go; image bytes written by Load stay in memory.
        /// </summary>
        public void Unloadsymbols(LNodeThread thread) => modules.RemoveAll(module => module.Thread == thread);
        #endregion

        #region ISessionCommands
        public string Eval(LNodeThread thread, string expression) => Eval(thread, expression, null, null);
        public string Eval(LNodeThread thread, string expression, string convertToType) => Eval(thread, expression, convertToType, null);

        /// <summary>
        /// Every run of word characters is replaced before DataTable.Compute sees the text, so an
        /// unknown name throws from Value. With rax = 5 and rbx = 3, "rax*rbx" becomes "5*3" and
        /// computes 15. convertToType names a System type for Convert.ChangeType, and
        /// convertToSubtype is the format string, so "X" prints F.
        /// </summary>
        public string Eval(LNodeThread thread, string expression, string convertToType, string convertToSubtype)
        {
            // Numbers (0x hex or decimal), registers and symbols go to Compute as decimal numbers.
            object value = new DataTable().Compute(Regex.Replace(expression, @"\w+", word => (char.IsDigit(word.Value[0]) ? Address.Parse(word.Value).Offset : Value(thread, word.Value)).ToString()), null);
            return string.Format("{0:" + convertToSubtype + "}", convertToType == null ? value : Convert.ChangeType(value, Type.GetType("System." + convertToType)));
        }
        #endregion
    }
}
