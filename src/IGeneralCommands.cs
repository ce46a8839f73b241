/*
 * Declares most of the direct target access: register bit-fields, CPUID, ports, memory, MSRs,
 * pins, polling, reset, status and waiting. Most groups follow one pattern. An overload with no
 * value argument reads and returns BitData, and a void overload with an extra newValue writes. The
 * written value can be a fixed-width integer or BitData.
 */
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.CommandsLibrary.Common;

namespace Intel.DAL.Services.CommandsLibrary
{
    public interface IGeneralCommands
    {

        BitData Bits(LNodeThread thread, string register, uint offset, uint size);

        void Bits(LNodeThread thread, string register, uint offset, uint size, ulong newValue);

        void Bits(LNodeThread thread, string register, uint offset, uint size, BitData newValue);

        /// <summary>
        /// These Bits overloads work on a value passed in rather than on a thread's register. The
        /// ulong form that takes newValue returns BitData, while the BitData forms that take
        /// newValue return void.
        /// </summary>
        BitData Bits(ulong value, uint offset, uint size);

        BitData Bits(BitData value, uint offset, uint size);

        BitData Bits(ulong value, uint offset, uint size, ulong newValue);

        void Bits(BitData value, uint offset, uint size, ulong newValue);

        void Bits(BitData value, uint offset, uint size, BitData newValue);

        BitData Cpuid_eax(LNodeThread thread);

        /// <summary>
        /// The parameterless Cpuid_* forms take no inputs beyond the thread. These take an eax
        /// value and a nullable ecx, and every form returns BitData.
        /// </summary>
        BitData Cpuid_eax(LNodeThread thread, uint eax, uint? ecx);

        BitData Cpuid_ebx(LNodeThread thread);

        BitData Cpuid_ebx(LNodeThread thread, uint eax, uint? ecx);

        BitData Cpuid_ecx(LNodeThread thread);

        BitData Cpuid_ecx(LNodeThread thread, uint eax, uint? ecx);

        BitData Cpuid_edx(LNodeThread thread);

        BitData Cpuid_edx(LNodeThread thread, uint eax, uint? ecx);

        /// <summary>
        /// The port accessors differ in the integer width they accept for writes: Dport takes uint,
        /// Port takes byte and Wport takes ushort. Each also accepts BitData.
        /// </summary>
        BitData Dport(LNodeThread thread, uint portNumber);

        void Dport(LNodeThread thread, uint portNumber, uint newValue);

        void Dport(LNodeThread thread, uint portNumber, BitData newValue);

        string Display(Node device, string registerNameOrSNL);

        string Idcode(LNode device);

        bool Ignorepowergood(PNodeDebugPort debugPort);

        void Ignorepowergood(PNodeDebugPort debugPort, bool doIgnore);

        bool Ignoreresetdetection(PNodeDebugPort debugPort);

        void Ignoreresetdetection(PNodeDebugPort debugPort, bool doIgnore);

        BitData Mem(LNodeThread thread, Address address, uint dataSize);

        void Mem(LNodeThread thread, Address address, uint dataSize, ulong newValue);

        void Mem(LNodeThread thread, Address address, uint dataSize, BitData newValue);

        /// <summary>
        /// A Memblock range is bounded either by a count or by an end Address, with dataSize giving
        /// the element size. Writes take the values as a ulong array or as BitData.
        /// </summary>
        BitData Memblock(LNodeThread thread, Address address, uint count, uint dataSize);

        BitData Memblock(LNodeThread thread, Address address, Address toaddress, uint dataSize);

        void Memblock(LNodeThread thread, Address address, uint count, uint dataSize, ulong[] values);

        void Memblock(LNodeThread thread, Address address, uint count, uint dataSize, BitData values);

        void Memblock(LNodeThread thread, Address address, Address toaddress, uint dataSize, ulong[] values);

        void Memblock(LNodeThread thread, Address address, Address toaddress, uint dataSize, BitData values);

        string Memdump(LNodeThread thread, Address address, uint count, uint dataSize);

        string Memdump(LNodeThread thread, Address address, Address toaddress, uint dataSize);

        void Memload(LNodeThread thread, string filename, Address address);

        void Memload(LNodeThread thread, string filename, Address address, Address toAddress);

        void Memload(LNodeThread thread, string filename, Address address, uint length);

        void Memsave(LNodeThread thread, string filename, Address address, Address toAddress, bool overwrite);

        void Memsave(LNodeThread thread, string filename, Address address, uint length, bool overwrite);

        /// <summary>
        /// MemCheck returns void, and its result comes back through the out parameter limit, which
        /// every implementation must assign before returning normally.
        /// </summary>
        void MemCheck(LNodeThread thread, Address address, ulong offset, out ulong limit);

        BitData Msr(LNodeThread thread, uint registerIndex);

        void Msr(LNodeThread thread, uint registerIndex, BitData newValue);

        /// <summary>
        /// Msrs works on an array of uint indices and, for writes, a matching BitData array. Msrall
        /// takes only an index and no thread, and its read form returns a string.
        /// </summary>
        BitData[] Msrs(LNodeThread thread, uint[] registerIndices);

        void Msrs(LNodeThread thread, uint[] registerIndices, BitData[] values);

        string Msrall(uint registerIndex);

        void Msrall(uint registerIndex, BitData newValue);

        string Pins(LNode device);

        string Pins(LNode device, string packageName);

        /// <summary>
        /// Polling can be read or set either without an argument or for a specific PNodeDebugPort.
        /// </summary>
        bool Polling();

        bool Polling(PNodeDebugPort debugPort);

        void Polling(PNodeDebugPort debugPort, bool enable);

        void Polling(bool enable);

        BitData Port(LNodeThread thread, uint portNumber);

        void Port(LNodeThread thread, uint portNumber, byte newValue);

        void Port(LNodeThread thread, uint portNumber, BitData newValue);

        void Pulsepwrgood();

        void Pulsepwrgood(PNodeDebugPort debugPort);

        /// <summary>
        /// Each of the four uint? settings can be passed as null on its own.
        /// </summary>
        void Pulsepwrgood(PNodeDebugPort debugPort, uint? timeOut, uint? sleep, uint? count, uint? hookPin);

        string Regs(LNodeThread thread);

        void Reset(string resetcommand);

        void Reset(string resetcommand, PNodeDebugPort debugPort);

        string Status();

        string Status(LNode device);

        string Status(LNode device, string packageName);

        int Tapport(LNode device);

        string Tapresetidcodes();

        int Tapresetidcodescount();

        void Upload(LNodeThread thread, string filename, Address address, Address toAddress, bool overwrite);

        void Upload(LNodeThread thread, string filename, Address address, uint length, bool overwrite);

        /// <summary>
        /// WaitForEvent takes its events as an int, while the Wait overloads take an EventType.
        /// Wait() and Wait(thread) return void, and every other wait form returns bool.
        /// </summary>
        bool WaitForEvent(int events);

        bool WaitForEvent(int events, uint seconds);

        void Wait();

        bool Wait(uint seconds);

        void Wait(LNodeThread thread);

        bool Wait(LNodeThread thread, uint seconds);

        bool Wait(EventType eEvents, uint seconds);

        bool Wait(EventType eEvents);

        BitData Wport(LNodeThread thread, uint portNumber);

        void Wport(LNodeThread thread, uint portNumber, ushort newValue);

        void Wport(LNodeThread thread, uint portNumber, BitData newValue);

        string Xmregs(LNodeThread thread);

        void ResetTap(PNodeJtag jtagNode);

        void ResetTarget(PNodeDebugPort debugPort);
    }
}
