using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.CommandsLibrary.Common;

namespace Intel.DAL.Services.CommandsLibrary
{
    /// <summary>
    /// Contains commands to perform scanning operations (DR, IR and other chain specific).
    /// </summary>
    public interface IScanCommands
    {
        #region Autoscandr Commands
        /// <summary>
        /// These instructions also perform a Drscan operation, but the length of the scan is based on the destination instruction code instead of a parameter.
        /// As each instruction execution occurs, there is the issue of how to set up the data chain (either the jtag_Llink or a PlatformBase link) before the state logic
        /// can be sure what instruction has been scanned in. The strategy is to let the lower layer handle the state logic so it can read the instruction scanned into the controller
        /// and handle the scanning of the instruction register so that the chain is properly set. Then, once the instruction is scanned and the proper chain selected,
        /// the DSDB processing can be done with autoscandr at this layer.
        /// </summary>
        BitData Autoscandr(LNode device, uint instruction, out string continuity);

        /// <summary>
        /// Adds a maxBitLength argument to the instruction-based form above. Continuity is still
        /// reported through the out string.
        /// </summary>
        BitData Autoscandr(LNode device, uint instruction, uint maxBitLength, out string continuity);

        /// <summary>
        /// The Raw forms return only the scanned BitData and have no continuity out parameter.
        /// </summary>
        BitData AutoscandrRaw(LNode device, uint instruction);

        BitData AutoscandrRaw(LNode device, uint instruction, uint maxBitLength);
        #endregion
        
        #region Manual Play Scan Commands
        BitData Drscan(LNode device, uint bitCount);

        /// <summary>
        /// The write data can be an object array or a BitData. In both forms bitCount is passed
        /// separately.
        /// </summary>
        BitData Drscan(LNode device, uint bitCount, object[] writeData);
       
        BitData Drscan(LNode device, uint bitCount, BitData writeData);
        #endregion

        #region I2C Commands
        /// <summary>
        /// I2C scans are addressed by debug port number rather than by an LNode device. readLength
        /// and hiSpeed are given on each call.
        /// </summary>
        BitData I2Cscan(uint debugPortNumber, BitData addressData, BitData writeData, uint readLength, bool hiSpeed);

        #endregion
        #region Irdrscan
        BitData Irdrscanreplace(LNode device, uint instruction, uint bitCount);
        BitData Irdrscanauto(LNode device, uint instruction);
        BitData Irdrscanverify(LNode device, uint instruction, uint bitCount);
        BitData Irdrscanverify(LNode device, uint instruction, BitData writeData);
        BitData Irdrscanreplace(LNode device, uint instruction, BitData writeData);
        BitData Irdrscanauto(LNode device, uint instruction, BitData writeData);
        /// <summary>
        /// The read-modify-write form takes both writeData and maskData, so the mask goes with the
        /// data in one call.
        /// </summary>
        BitData Irdrscanrmw(LNode device, uint instruction, BitData writeData, BitData maskData);
        BitData Irdrscan(LNode device, uint instruction, uint bitCount);

        BitData Irdrscan(LNode device, uint instruction, uint bitCount, object[] writeData);

        BitData Irdrscan(LNode device, uint instruction, BitData writeData);
        #endregion

        void Irscan(LNode device, uint instruction);

        #region Raw Scan Commands
        /// <summary>
        /// Raw scans take a PNodeJtag chain instead of an LNode device, so the caller names the
        /// chain directly.
        /// </summary>
        BitData RawDrscan(PNodeJtag scanChain, uint bitCount, BitData writeData);
        BitData RawDrscan(PNodeJtag scanChain, uint bitCount);

        BitData RawIrscan(PNodeJtag scanChain, uint bitCount, BitData writeData);
        BitData RawIrscan(PNodeJtag scanChain, uint bitCount);

        /// <summary>
        /// Combines an IR scan and a DR scan in one call, each with its own bit count and write
        /// data.
        /// </summary>
        BitData RawIrDrscan(PNodeJtag scanChain, uint irBitCount, BitData irWriteData, uint drBitCount, BitData drWriteData);
        #endregion


        /// <summary>
        /// Message commands act on a MsgHandle returned by Msgopen or Msgload. That same handle is
        /// passed to every later call until Msgclose or Msgdelete.
        /// </summary>
        void Msgclear(MsgHandle msgHandle);
        void Msgclose(MsgHandle msgHandle);
        BitData Msgdata(MsgHandle msgHandle);
        void Msgdelete(MsgHandle msgHandle);
        void Msgdr(MsgHandle msgHandle, uint bitCount);
        void Msgdr(MsgHandle msgHandle, uint bitCount, object[] writeValue);
        void Msgdr(MsgHandle msgHandle, uint bitCount, BitData writeValue);
        void Msgdr(MsgHandle msgHandle, uint bitCount, uint writeValue);
        /// <summary>
        /// The trailing byte? arguments default to null, so callers may leave scanChain,
        /// scanTrigger, stopState and broadcastMode unspecified.
        /// </summary>
        void Msgdr(MsgHandle msgHandle, uint bitCount, byte readwrite, object[] writeValue, byte? scanChain = null, byte? scanTrigger = null, byte? stopState = null, byte? broadcastMode = null);
        void Msgdr(MsgHandle msgHandle, uint bitCount, byte readwrite, BitData writeValue, byte? scanChain = null, byte? scanTrigger = null, byte? stopState = null, byte? broadcastMode = null); 
        void Msgdr(MsgHandle msgHandle, uint bitCount, byte readwrite, uint writeValue, byte? scanChain = null, byte? scanTrigger = null, byte? stopState = null, byte? broadcastMode = null); 
        void Msgir(MsgHandle msgHandle, uint writeValue);
        void Msgir(MsgHandle msgHandle, uint bitCount, uint[] writeValue);
        void Msgir(MsgHandle msgHandle, uint bitCount, BitData writeValue);
        void Msgir(MsgHandle msgHandle, uint bitCount, uint writeValue);
        /// <summary>
        /// Here readwrite is a byte? and must still be given by position, unlike the Msgdr forms,
        /// where it is a plain byte.
        /// </summary>
        void Msgir(MsgHandle msgHandle, uint bitCount, uint[] writeValue, byte? readwrite, byte? scanChain = null, byte? scanTrigger = null, byte? stopState = null, byte? broadcastMode = null); 
        void Msgir(MsgHandle msgHandle, uint bitCount, BitData writeValue, byte? readwrite, byte? scanChain = null, byte? scanTrigger = null, byte? stopState = null, byte? broadcastMode = null);
        void Msgir(MsgHandle msgHandle, uint bitCount, uint writeValue, byte? readwrite, byte? scanChain = null, byte? scanTrigger = null, byte? stopState = null, byte? broadcastMode = null);
        MsgHandle Msgload(string filename, LNode[] device);
        MsgHandle Msgload(string filename, LNode device);
        MsgHandle Msgopen();
        MsgHandle Msgopen(LNode[] devices);
        MsgHandle Msgopen(LNode device);
        /// <summary>
        /// Msgreturndatasize and Msgscan come in handle-only, device-array and single-device forms,
        /// matching the Msgopen overloads.
        /// </summary>
        uint Msgreturndatasize(MsgHandle msgHandle);
        uint Msgreturndatasize(MsgHandle msgHandle, LNode[] devices);
        uint Msgreturndatasize(MsgHandle msgHandle, LNode device);
        void Msgsave(MsgHandle msgHandle, string filename);
        BitData Msgscan(MsgHandle msgHandle);
        BitData Msgscan(MsgHandle msgHandle, LNode[] devices);
        BitData Msgscan(MsgHandle msgHandle, LNode device);
        void Msgtimedelay(MsgHandle msgHandle, uint timedelay);
        void Msgtimedelay(MsgHandle msgHandle, uint timedelay, byte scanTrigger);
    }
}
