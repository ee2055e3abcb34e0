// Stand-in for the maker's OCP library: only the members that SmpsFirmwareManagerProxy calls.
using Ixdalin.CAP.OCP.Data;
using Stubs;

namespace Ixdalin.CAP.OCP.Data
{
    /// <summary>The device's address, "host:port".</summary>
    public sealed record SessionID(string Address);

    public sealed record OcpClassID(ushort Value);

    public sealed record OcpMethodID(OcpClassID ClassID, byte Index);

    /// <summary>The status byte that the device answers with; Timeout when no device answered.</summary>
    public enum OcpStatus : byte
    {
        NoError = 0,
        InvalidRequest = 9,
        ProcessingFailed = 10,
        Timeout = 13,
    }
}

namespace Ixdalin.CAP.OCP.Proxies
{
    public class OcpFirmwareManagerProxy
    {
        protected static readonly OcpClassID ClassID = new OcpClassID(3);

        private readonly SessionID sessionID;

        /// <summary>The two flags of the real library have no meaning for this stand-in.</summary>
        public OcpFirmwareManagerProxy(SessionID sessionID, bool flag1, bool flag2)
        {
            this.sessionID = sessionID;
        }

        /// <summary>Waits for the device; response is its answer after the status byte.</summary>
        protected OcpStatus SendCommandWithResponse(OcpMethodID methodID, byte[] parameters, out byte[] response)
        {
            byte[] answer = DeviceLink.Send(sessionID.Address, methodID.Index, parameters, true);
            response = answer?[1..];
            return answer == null ? OcpStatus.Timeout : (OcpStatus)answer[0];
        }

        /// <summary>True once the command is sent; does not wait for the device's answer.</summary>
        protected bool SendCommand(OcpMethodID methodID, byte[] parameters)
        {
            return DeviceLink.Send(sessionID.Address, methodID.Index, parameters, false) != null;
        }
    }
}
