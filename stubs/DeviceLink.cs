// Stand-in for the transport of the maker's OCP and OCA libraries, shared by both: one TCP
// connection per command to the device at "host:port".
using System.Net.Sockets;

namespace Stubs
{
    internal static class DeviceLink
    {
        /// <summary>
        /// Sends the method index and the parameters, then returns the device's answer: the status
        /// byte, the response count and the values. Null when no device answered. Without
        /// waitForAnswer it returns an empty answer once the command is sent.
        /// </summary>
        public static byte[] Send(string address, byte methodIndex, byte[] parameters, bool waitForAnswer)
        {
            int colon = address.LastIndexOf(':');
            try
            {
                using TcpClient client = new TcpClient(address[..colon], int.Parse(address[(colon + 1)..]));
                NetworkStream stream = client.GetStream();
                stream.WriteByte(methodIndex);
                stream.Write(parameters);
                client.Client.Shutdown(SocketShutdown.Send);
                if (!waitForAnswer)
                    return [];
                MemoryStream answer = new MemoryStream();
                stream.CopyTo(answer);
                return answer.Length >= 2 ? answer.ToArray() : null;
            }
            catch (Exception e) when (e is SocketException || e is IOException)
            {
                return null;
            }
        }
    }
}
