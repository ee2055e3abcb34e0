/*
 * Sends the firmware-manager commands that push an SMPS image to a device over OCP: begin an
 * update, add image chunks, verify a CRC, end the update, and read the manager's state. Each
 * method builds a small parameter buffer, pairs the inherited class ID with its own method ID and
 * sends it through the base proxy. The class keeps no state between calls, so the caller decides
 * the order and when to poll GetState.
 */
using Ixdalin.CAP.OCP.Data;
using Ixdalin.CAP.OCP.Proxies;
using Ixdalin.Omneo.Helpers;

namespace Ixdalin.Omneo.FirmwareUploadTool.Upload.Smps
{
    internal sealed class SmpsFirmwareManagerProxy : OcpFirmwareManagerProxy
    {
        private static readonly OcpClassID SMPSFIRMWAREMANAGER_CLASSID = ClassID;

        private const byte SMPSFIRMWAREMANAGER_BEGINSMPSIMAGEUPDATE_METHODID = 0x03;
        private const byte SMPSFIRMWAREMANAGER_ADDSMPSIMAGEDATA_METHODID = 0x04;
        private const byte SMPSFIRMWAREMANAGER_VERIFYSMPSIMAGE_METHODID = 0x05;
        private const byte SMPSFIRMWAREMANAGER_ENDSMPSIMAGEUPDATE_METHODID = 0x06;

        private const byte GET_STATE = 0x09;

        public enum OcpSmpsFirmwareManagerState
        { STATUS_UPDATING = 0x40, STATUS_ERROR = 0x41, STATUS_RESET = 0x42, STATUS_READY = 0x43, STATUS_RECEIVED = 0x44, STATUS_OPERATIONAL = 0x45 }

        public SmpsFirmwareManagerProxy(SessionID sessionID) : base(sessionID, false, false)
        {
        }

        public OcpStatus BeginSmpsImageUpdate()
        {
            // One byte left at zero; the response is discarded and only the status is returned.
            byte[] parameters = new byte[0x01];
            OcpMethodID methodID = new OcpMethodID(SMPSFIRMWAREMANAGER_CLASSID, SMPSFIRMWAREMANAGER_BEGINSMPSIMAGEUPDATE_METHODID);
            byte[] response;

            OcpStatus result = SendCommandWithResponse(methodID, parameters, out response);

            return result;
        }

        public bool AddSmpsImageData(uint id, byte[] data)
        {
            // The header takes 7 bytes: 1 leading byte, 4 for the uint id and 2 for the ushort
            // length; a 256-byte chunk gives a 263-byte buffer.
            byte[] parameters = new byte[7 + data.Length];
            byte[] response;

            NetworkBinaryWriter writer = new NetworkBinaryWriter(parameters);
            // The leading byte equals the number of fields that follow (id, length, data), just as
            // 0x01 precedes the single CRC in VerifySmpsImage and 0x00 appears in the
            // parameterless calls.
            writer.Write((byte)0x03);
            writer.Write(id);
            // The length is stored in 16 bits, so it matches the data only for chunks of at most
            // 65535 bytes.
            writer.Write((ushort)data.Length);
            writer.Write(data, 0, data.Length);
            
            OcpMethodID methodID = new OcpMethodID(SMPSFIRMWAREMANAGER_CLASSID, SMPSFIRMWAREMANAGER_ADDSMPSIMAGEDATA_METHODID);

            OcpStatus result = SendCommandWithResponse(methodID, parameters, out response);

            // Any status other than NoError becomes false, so the specific error is not passed on.
            if (result == OcpStatus.NoError)
                return true;
            else
                return false;
        }

        public OcpStatus VerifySmpsImage(uint crc)
        {
            byte[] parameters = new byte[5];
            NetworkBinaryWriter writer = new NetworkBinaryWriter(parameters);
            writer.Write((byte)0x01);
            writer.Write(crc);
            
            OcpMethodID methodID = new OcpMethodID(SMPSFIRMWAREMANAGER_CLASSID, SMPSFIRMWAREMANAGER_VERIFYSMPSIMAGE_METHODID);
            byte[] response;

            OcpStatus result = SendCommandWithResponse(methodID, parameters, out response);

            return result;
        }

        public bool EndSmpsImageData()
        {
            OcpMethodID methodID = new OcpMethodID(SMPSFIRMWAREMANAGER_CLASSID, SMPSFIRMWAREMANAGER_ENDSMPSIMAGEUPDATE_METHODID);
            byte[] parameters = new byte[0x01];
            NetworkBinaryWriter writer = new NetworkBinaryWriter(parameters);
            writer.Write((byte)0x00);
       
            // Sent without waiting for a response.
            return SendCommand(methodID, parameters); 
        }

        public OcpSmpsFirmwareManagerState GetState()
        {
            byte[] parameters = new byte[0x01];
            byte[] response = null;

            // Kept when the command fails, so a failed query reads the same as a device reporting
            // an error.
            OcpSmpsFirmwareManagerState state = OcpSmpsFirmwareManagerState.STATUS_ERROR;

            OcpMethodID methodID = new OcpMethodID(SMPSFIRMWAREMANAGER_CLASSID, GET_STATE);

            NetworkBinaryWriter writer = new NetworkBinaryWriter(parameters);
            writer.Write((byte)0x00);

            OcpStatus result = SendCommandWithResponse(methodID, parameters, out response);          
            if (result == OcpStatus.NoError)
            {
                // The state comes from the second response byte; a byte 1 of 0x43 yields
                // STATUS_READY.
                state = (OcpSmpsFirmwareManagerState)response[1];             
            }

            return state;
        }
    }
}
