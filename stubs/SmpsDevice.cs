// Stand-in for the device: the firmware manager of its power-supply module (SMPS), listening on
// 127.0.0.1 and handling one command at a time, in the order they arrive.
using System.Buffers.Binary;
using System.IO.Hashing;
using System.Net;
using System.Net.Sockets;
using Ixdalin.CAP.OCP.Data;

namespace Stubs
{
    public sealed class SmpsDevice
    {
        private const byte Updating = 0x40, Error = 0x41, Ready = 0x43, Received = 0x44, Operational = 0x45;

        private readonly TcpListener listener;
        private readonly MemoryStream image = new MemoryStream();
        private byte state = Operational;
        private uint nextBlock;

        /// <summary>Starts listening on the port; port 0 takes a free one.</summary>
        public SmpsDevice(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(Serve);
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>The image received since the last begin.</summary>
        public byte[] Image => image.ToArray();

        public static void Main(string[] args)
        {
            SmpsDevice device = new SmpsDevice(int.Parse(args[0]));
            Console.WriteLine($"SMPS device stand-in listening on 127.0.0.1:{device.Port}");
            Thread.Sleep(Timeout.Infinite);
        }

        private void Serve()
        {
            while (true)
            {
                using TcpClient client = listener.AcceptTcpClient();
                try
                {
                    NetworkStream stream = client.GetStream();
                    MemoryStream request = new MemoryStream();
                    stream.CopyTo(request);
                    byte[] command = request.ToArray();
                    stream.Write(Handle(command[0], command[1..]));
                }
                catch (IOException)
                {
                    // The sender of a command that does not wait for the answer may be gone.
                }
            }
        }

        /// <summary>Returns the answer: the status byte, the response count and the values.</summary>
        private byte[] Handle(byte method, byte[] parameters)
        {
            byte[] ok = [(byte)OcpStatus.NoError, 0];
            byte[] refused = [(byte)OcpStatus.InvalidRequest, 0];
            switch (method)
            {
                case 3:
                    image.SetLength(0);
                    nextBlock = 0;
                    state = Ready;
                    return ok;
                case 4:
                    uint id = BinaryPrimitives.ReadUInt32BigEndian(parameters.AsSpan(1));
                    ushort length = BinaryPrimitives.ReadUInt16BigEndian(parameters.AsSpan(5));
                    if (id != nextBlock || (state != Ready && state != Updating))
                        return refused;
                    image.Write(parameters, 7, length);
                    nextBlock++;
                    state = Updating;
                    return ok;
                case 5:
                    uint crc = BinaryPrimitives.ReadUInt32BigEndian(parameters.AsSpan(parameters.Length - 4));
                    state = Crc32.HashToUInt32(image.ToArray()) == crc ? Received : Error;
                    return state == Received ? ok : [(byte)OcpStatus.ProcessingFailed, 0];
                case 6:
                    // End takes no parameters: only a parameter count of 0.
                    if (state != Received || parameters is not [0])
                        return refused;
                    state = Operational;
                    return ok;
                case 9:
                    return [(byte)OcpStatus.NoError, 1, state];
                default:
                    return refused;
            }
        }
    }
}
