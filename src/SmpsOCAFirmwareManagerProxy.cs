/*
 * Offers the same SMPS image update sequence as the OCP proxy, but over OCA: begin with a
 * component type, add image chunks, verify with a CRC blob, end, and query the state. Each call
 * addresses class {1,3,3,41000} and serializes its parameters with the writer that the command
 * handler supplies for the session. When no writer is available, nothing is sent and
 * ProcessingFailed is returned. GetState returns Error whenever the reply cannot be read.
 */
using Oca.Occ.Proxies.Managers;
using Oca.Occ.DataTypes.Framework;
using Oca.Occ.DataTypes.Management;
using Oca.Ocf.Interfaces;
using Oca.Occ.DataTypes;
using Ixdalin.CAP.OCP.Data;

namespace Ixdalin.Omneo.FirmwareUploadTool.Upload.Smps
{
    internal sealed class SmpsOCAFirmwareManagerProxy : OcaFirmwareManagerProxy
    {
        #region SmpsOCAFirmwareManagerClassDef: { 1.3.3:41000 }

        static OcaUint16 BEGIN_SMPS_IMAGE_UPDATE = 3;
        static OcaUint16 ADD_SMPS_IMAGE_DATA = 4;
        static OcaUint16 VERIFY_SMPS_IMAGE_DATA = 5;
        static OcaUint16 END_SMPS_IMAGE_UPDATE = 6;
        static OcaUint16 GET_SMPS_STATE = 9;

        /// <summary>
        /// Every method ID below takes this class ID's field count as its first part, paired with
        /// the method index from the constants above.
        /// </summary>
        public static OcaClassID SmpsOCAFirmwareManagerClassID = new OcaClassID(new OcaUint16[]{ 1, 3, 3, 41000 });

        #endregion

        public SmpsOCAFirmwareManagerProxy(OcaSessionID sessionID, IOcaCommandHandlerController commandHandlerController) : base(commandHandlerController, sessionID)
        {        
        }

        public OcaStatus BeginSmpsImageUpdate(OcaComponent componentType)
        {
            OcaStatus result = OcaStatus.ProcessingFailed;
            OcaMethodID methodID = new OcaMethodID(SmpsOCAFirmwareManagerClassID.FieldCount, BEGIN_SMPS_IMAGE_UPDATE);
            int index = 0;
            OcaWriter writer;

            // The writer depends on the session; without one the method returns the
            // ProcessingFailed default and no command goes out.
            writer = ((IOcaCommandHandler)CommandHandlerController).GetWriter(SessionID);
            if (writer != null)
            {
                // The enum is narrowed to a 16-bit value, so the buffer is sized for exactly one
                // OcaUint16, and the parameter count sent below is 1.
                OcaUint8[] parameters = new OcaUint8[writer.GetSize((OcaUint16)(ushort)componentType)];
                // index is advanced by ref as each value is written, so it marks the next free
                // position in the buffer.
                writer.Write((OcaUint16)(ushort)componentType, parameters, ref index);                
                OcaUint8 respParamCount;
                OcaUint8[] respParameters;
                result = CommandHandlerController.SendCommandWithResponse(SessionID, TargetONo, methodID, 1, parameters, out respParamCount, out respParameters);
            }
            return result;
        }

        public OcaStatus AddSmpsImageData(OcaUint32 id, OcaBlob imageData)
        {
            OcaStatus result = OcaStatus.ProcessingFailed;
            OcaMethodID methodID = new OcaMethodID(SmpsOCAFirmwareManagerClassID.FieldCount, ADD_SMPS_IMAGE_DATA);
            int index = 0;
            OcaWriter writer;
            writer = ((IOcaCommandHandler)CommandHandlerController).GetWriter(SessionID);
            if (writer != null)
            {
                // The buffer is sized as the sum of both fields so the two writes fill it exactly;
                // the parameter count sent is 2 to match.
                OcaUint8[] parameters = new OcaUint8[writer.GetSize(id) + writer.GetSize(imageData.GetData())];
                writer.Write(id, parameters, ref index);
                // Only the blob's raw data is written, after the id at the position index has
                // reached.
                writer.Write(imageData.GetData(), parameters, ref index);

                OcaUint8 respParamCount;
                OcaUint8[] respParameters;
                result = CommandHandlerController.SendCommandWithResponse(SessionID, TargetONo, methodID, 2, parameters, out respParamCount, out respParameters);
            }
            return result;
        }

        public OcaStatus VerifySmpsImage(OcaBlob crc)
        {
            OcaStatus result = OcaStatus.ProcessingFailed;
            OcaMethodID methodID = new OcaMethodID(SmpsOCAFirmwareManagerClassID.FieldCount, VERIFY_SMPS_IMAGE_DATA);
            int index = 0;
            OcaWriter writer;
            
            writer = ((IOcaCommandHandler)CommandHandlerController).GetWriter(SessionID);
            if (writer != null)
            {
                // The CRC travels as blob data here, while the OCP proxy sends a fixed 32-bit
                // value.
                OcaUint8[] parameters = new OcaUint8[writer.GetSize(crc.GetData())];
                writer.Write(crc.GetData(), parameters, ref index);

                OcaUint8 respParamCount;
                OcaUint8[] respParameters;
                result = CommandHandlerController.SendCommandWithResponse(SessionID, TargetONo, methodID, 1, parameters, out respParamCount, out respParameters);
            }
            return result;
        }

        public OcaStatus EndSmpsImageData()
        {
            OcaMethodID methodID = new OcaMethodID(SmpsOCAFirmwareManagerClassID.FieldCount, END_SMPS_IMAGE_UPDATE);
            OcaUint8 respParamCount;
            OcaUint8[] respParameters;

            // End takes no parameters, so the parameter count is 0 and the buffer is empty.
            OcaStatus result = CommandHandlerController.SendCommandWithResponse(SessionID, TargetONo, methodID, 0, new OcaUint8[0] , out respParamCount, out respParameters);
            return result;
        }

        /// <summary>
        /// Uses the same numeric codes as the OCP proxy's state enum (0x40–0x45), backed by a byte
        /// so the single response value casts directly.
        /// </summary>
        public enum OcpSmpsFirmwareManagerState : byte
        {
            Updating = 0x40,
            Error = 0x41,
            Reset = 0x42,
            Ready = 0x43,
            ImageReceived = 0x44,
            Operational = 0x45
        }

        public OcpSmpsFirmwareManagerState GetState()
        {
            OcpSmpsFirmwareManagerState state = OcpSmpsFirmwareManagerState.Error;
            OcaMethodID methodID = new OcaMethodID(SmpsOCAFirmwareManagerClassID.FieldCount, GET_SMPS_STATE);
            OcaUint8 respParamCount;
            OcaUint8[] respParameters;

            // Sent with no parameters and an empty buffer, like EndSmpsImageData.
            OcaStatus  result = CommandHandlerController.SendCommandWithResponse(SessionID, TargetONo, methodID, 0, new OcaUint8[0], out respParamCount, out respParameters);

            if (result == OcaStatus.Ok)
            {
                // Exactly one response parameter is expected; any other count leaves the Error
                // default in place.
                if (respParamCount == 1)
                {
                    int index = 0;
                    OcaReader reader;
                    OcaUint8 stateValue;
                    reader = ((IOcaCommandHandler)CommandHandlerController).GetReader(SessionID);
                    // A missing reader or a failed read also leaves Error; a read value of 0x44
                    // yields ImageReceived.
                    if (reader != null && reader.Read(respParameters, ref index, out stateValue))
                    {                      
                        state = (OcpSmpsFirmwareManagerState)(byte)stateValue;
                    }
                }
            }
            
            return state;
        }

    }
}
