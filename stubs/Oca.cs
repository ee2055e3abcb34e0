// Stand-in for the maker's OCA library: only the members that SmpsOCAFirmwareManagerProxy and
// the tool's start call, sending over the same wire as the OCP stand-in (Stubs.DeviceLink).
using Oca.Occ.DataTypes;
using Oca.Occ.DataTypes.Framework;
using Oca.Ocf.Interfaces;
using Stubs;

namespace Oca.Occ.DataTypes
{
    public readonly record struct OcaUint8(byte Value)
    {
        public static implicit operator OcaUint8(byte value) => new OcaUint8(value);
        public static implicit operator byte(OcaUint8 value) => value.Value;
    }

    public readonly record struct OcaUint16(ushort Value)
    {
        public static implicit operator OcaUint16(ushort value) => new OcaUint16(value);
        public static implicit operator ushort(OcaUint16 value) => value.Value;
    }

    public readonly record struct OcaUint32(uint Value)
    {
        public static implicit operator OcaUint32(uint value) => new OcaUint32(value);
        public static implicit operator uint(OcaUint32 value) => value.Value;
    }

    public sealed class OcaBlob
    {
        private readonly byte[] data;

        public OcaBlob(byte[] data)
        {
            this.data = data;
        }

        public byte[] GetData() => data;
    }

    /// <summary>The device's address, "host:port".</summary>
    public sealed record OcaSessionID(string Address);

    /// <summary>Serializes values big-endian; a blob as a 2-byte length and its bytes.</summary>
    public sealed class OcaWriter
    {
        public int GetSize(OcaUint16 value) => 2;

        public int GetSize(OcaUint32 value) => 4;

        public int GetSize(byte[] blobData) => 2 + blobData.Length;

        public void Write(OcaUint16 value, OcaUint8[] buffer, ref int index) => Put(value, 2, buffer, ref index);

        public void Write(OcaUint32 value, OcaUint8[] buffer, ref int index) => Put(value, 4, buffer, ref index);

        public void Write(byte[] blobData, OcaUint8[] buffer, ref int index)
        {
            Put((uint)blobData.Length, 2, buffer, ref index);
            foreach (byte value in blobData)
                buffer[index++] = value;
        }

        private static void Put(uint value, int size, OcaUint8[] buffer, ref int index)
        {
            for (int shift = 8 * (size - 1); shift >= 0; shift -= 8)
                buffer[index++] = (byte)(value >> shift);
        }
    }

    public sealed class OcaReader
    {
        /// <summary>False past the end of the buffer.</summary>
        public bool Read(OcaUint8[] buffer, ref int index, out OcaUint8 value)
        {
            if (index >= buffer.Length)
            {
                value = default;
                return false;
            }
            value = buffer[index++];
            return true;
        }
    }
}

namespace Oca.Occ.DataTypes.Framework
{
    /// <summary>The status byte that the device answers with; Timeout when no device answered.</summary>
    public enum OcaStatus : byte
    {
        Ok = 0,
        InvalidRequest = 9,
        ProcessingFailed = 10,
        Timeout = 13,
    }

    public sealed class OcaClassID
    {
        private readonly OcaUint16[] fields;

        public OcaClassID(OcaUint16[] fields)
        {
            this.fields = fields;
        }

        public OcaUint16 FieldCount => (ushort)fields.Length;
    }

    public sealed record OcaMethodID(OcaUint16 Level, OcaUint16 Index);
}

namespace Oca.Occ.DataTypes.Management
{
    public enum OcaComponent : ushort
    {
        Smps = 1,
    }
}

namespace Oca.Ocf.Interfaces
{
    public interface IOcaCommandHandlerController
    {
        OcaStatus SendCommandWithResponse(OcaSessionID sessionID, OcaUint32 targetONo, OcaMethodID methodID, OcaUint8 paramCount,
            OcaUint8[] parameters, out OcaUint8 respParamCount, out OcaUint8[] respParameters);
    }

    public interface IOcaCommandHandler
    {
        OcaWriter GetWriter(OcaSessionID sessionID);

        OcaReader GetReader(OcaSessionID sessionID);
    }
}

namespace Oca.Ocf
{
    public sealed class OcaCommandHandler : IOcaCommandHandlerController, IOcaCommandHandler
    {
        public OcaWriter GetWriter(OcaSessionID sessionID) => new OcaWriter();

        public OcaReader GetReader(OcaSessionID sessionID) => new OcaReader();

        /// <summary>Sends the method index, the parameter count and the parameters, and waits for the device.</summary>
        public OcaStatus SendCommandWithResponse(OcaSessionID sessionID, OcaUint32 targetONo, OcaMethodID methodID, OcaUint8 paramCount,
            OcaUint8[] parameters, out OcaUint8 respParamCount, out OcaUint8[] respParameters)
        {
            byte[] request = [paramCount, .. parameters.Select(value => (byte)value)];
            // This stub sends only methodID.Index and drops targetONo and methodID.Level. An AES70
            // command, by contrast, names its target object number and the full method ID (level
            // and index).
            byte[] answer = DeviceLink.Send(sessionID.Address, (byte)methodID.Index, request, true);
            if (answer == null)
            {
                respParamCount = 0;
                respParameters = [];
                return OcaStatus.Timeout;
            }
            respParamCount = answer[1];
            respParameters = answer[2..].Select(value => (OcaUint8)value).ToArray();
            return (OcaStatus)answer[0];
        }
    }
}

namespace Oca.Occ.Proxies.Managers
{
    public class OcaFirmwareManagerProxy
    {
        public OcaFirmwareManagerProxy(IOcaCommandHandlerController commandHandlerController, OcaSessionID sessionID)
        {
            CommandHandlerController = commandHandlerController;
            SessionID = sessionID;
        }

        protected IOcaCommandHandlerController CommandHandlerController { get; }

        protected OcaSessionID SessionID { get; }

        /// <summary>The firmware manager's fixed object number.</summary>
        protected OcaUint32 TargetONo { get; } = 3u;
    }
}
