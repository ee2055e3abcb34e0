/*
 * Reads a firmware image file and uploads it to a device's SMPS firmware manager over OCP or OCA,
 * as the first argument chooses. Main builds that protocol's proxy and wraps its calls in five
 * delegates. Upload then runs one sequence for both protocols: read the state, begin, add the
 * image in numbered blocks, verify, end, and read the state again. The exit code is 2 for bad
 * arguments, 0 when the final state is Operational, and 1 otherwise, including when a block is
 * refused.
 */
using System.IO.Hashing;
using Ixdalin.CAP.OCP.Data;
using Ixdalin.Omneo.FirmwareUploadTool.Upload.Smps;
using Ixdalin.Omneo.Helpers;
using Oca.Occ.DataTypes;
using Oca.Occ.DataTypes.Framework;
using Oca.Occ.DataTypes.Management;
using Oca.Ocf;

namespace Ixdalin.Omneo.FirmwareUploadTool
{
    internal static class Program
    {
        private const int BlockSize = 256;

        public static int Main(string[] args)
        {
            if (args.Length != 3 || (args[0] != "ocp" && args[0] != "oca"))
            {
                Console.WriteLine("usage: FirmwareUploadTool ocp|oca HOST:PORT IMAGE-FILE");
                return 2;
            }

            byte[] image = File.ReadAllBytes(args[2]);
            // The CRC-32 is taken once over the whole file and is used by both protocols: OCP
            // passes it as a uint, while OCA passes it as a blob.
            uint crc = Crc32.HashToUInt32(image);
            if (args[0] == "ocp")
            {
                SmpsFirmwareManagerProxy ocp = new SmpsFirmwareManagerProxy(new SessionID(args[1]));
                return Upload(image, () => (byte)ocp.GetState(), () => ocp.BeginSmpsImageUpdate(), ocp.AddSmpsImageData,
                    () => ocp.VerifySmpsImage(crc), () => ocp.EndSmpsImageData());
            }

            // OCA's verify takes the CRC as a blob, so it is first written into four bytes.
            byte[] crcBytes = new byte[4];
            new NetworkBinaryWriter(crcBytes).Write(crc);
            SmpsOCAFirmwareManagerProxy oca = new SmpsOCAFirmwareManagerProxy(new OcaSessionID(args[1]), new OcaCommandHandler());
            // The OCA call returns a status, so it is turned into a bool: only OcaStatus.Ok counts
            // as accepted, and any other status stops the upload.
            return Upload(image, () => (byte)oca.GetState(), () => oca.BeginSmpsImageUpdate(OcaComponent.Smps),
                (id, block) => oca.AddSmpsImageData(id, new OcaBlob(block)) == OcaStatus.Ok,
                () => oca.VerifySmpsImage(new OcaBlob(crcBytes)), () => oca.EndSmpsImageData());
        }

        /// <summary>
        /// The upload over either protocol: begin, the image in blocks with ids 0, 1, 2, …, verify and
        /// end. Returns 0 when the module ends Operational.
        /// </summary>
        private static int Upload(byte[] image, Func<byte> getState, Func<object> begin, Func<uint, byte[], bool> addBlock,
            Func<object> verify, Func<object> end)
        {
            // Both protocols report the state as a byte, so the same enum is used to print it.
            Console.WriteLine($"State: {(OcpSmpsFirmwareManagerState)getState()}");
            Console.WriteLine($"Begin: {begin()}");
            uint id;
            // Block ids count up from 0 while the block still starts inside the image. A 785-byte
            // image gives ids 0 to 3 and leaves id at 4, so the output reads "4 blocks". An empty
            // image sends no blocks.
            for (id = 0; id * BlockSize < image.Length; id++)
            {
                int offset = (int)id * BlockSize;
                // Math.Min shortens the last slice: for 785 bytes, block 3 is bytes 768 to 785,
                // which is 17 bytes.
                if (!addBlock(id, image[offset..Math.Min(offset + BlockSize, image.Length)]))
                {
                    Console.WriteLine($"Add data: block {id} refused");
                    return 1;
                }
            }
            Console.WriteLine($"Add data: {id} blocks");
            Console.WriteLine($"Verify: {verify()}");
            Console.WriteLine($"End: {end()}");

            // Success depends only on this final state; the results of verify and end are only
            // printed.
            OcpSmpsFirmwareManagerState state = (OcpSmpsFirmwareManagerState)getState();
            Console.WriteLine($"State: {state}");
            return state == OcpSmpsFirmwareManagerState.Operational ? 0 : 1;
        }
    }
}
