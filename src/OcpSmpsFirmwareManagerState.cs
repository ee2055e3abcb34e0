/*
 * Byte-sized state codes, 0x40 through 0x45 in sequence, plus Maximum.
 */
namespace Ixdalin.Omneo.FirmwareUploadTool.Upload.Smps
{
    internal enum OcpSmpsFirmwareManagerState : byte
    {
        Updating = 0x40,
        Error = 0x41,
        Reset = 0x42,
        Ready = 0x43,
        Received = 0x44,
        Operational = 0x45,
        /// <summary>
        /// 0xFF is the largest value the byte backing type holds.
        /// </summary>
        Maximum = 0xFF,
    }
}
