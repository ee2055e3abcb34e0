using System.Net;
using System.Net.Sockets;
using Ixdalin.CAP.OCP.Data;
using Ixdalin.Omneo.FirmwareUploadTool;
using Ixdalin.Omneo.FirmwareUploadTool.Upload.Smps;
using Oca.Occ.DataTypes;
using Oca.Occ.DataTypes.Framework;
using Oca.Occ.DataTypes.Management;
using Oca.Ocf;
using Stubs;
using Xunit;

public class UploadTests
{
    private static string ImageFile(byte[] image)
    {
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, image);
        return path;
    }

    /// <summary>An address on this machine where nothing listens.</summary>
    private static string NoDevice()
    {
        // Port 0 takes a free port; stopping the listener releases it, so connecting to that port
        // afterwards finds nothing listening.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"127.0.0.1:{port}";
    }

    [Theory]
    [InlineData("ocp")]
    [InlineData("oca")]
    public void UploadsAnImageOfSeveralBlocksTheLastShort(string protocol)
    {
        // The image is 785 bytes: three full 256-byte blocks and a 17-byte last block, so the
        // short final slice is exercised.
        byte[] image = new byte[3 * 256 + 17];
        // The fixed seed makes the image the same on every run.
        new Random(1).NextBytes(image);
        SmpsDevice device = new SmpsDevice(0);

        Assert.Equal(0, Program.Main([protocol, $"127.0.0.1:{device.Port}", ImageFile(image)]));
        Assert.Equal(image, device.Image);
    }

    [Fact]
    public void WrongCrcFailsVerifyAndLeavesTheModuleInError()
    {
        SmpsDevice device = new SmpsDevice(0);
        // This test drives the OCP proxy directly instead of going through Program, so each step's
        // status can be checked.
        SmpsFirmwareManagerProxy proxy = new SmpsFirmwareManagerProxy(new SessionID($"127.0.0.1:{device.Port}"));

        Assert.Equal(OcpStatus.NoError, proxy.BeginSmpsImageUpdate());
        Assert.True(proxy.AddSmpsImageData(0, [1, 2, 3]));
        Assert.NotEqual(OcpStatus.NoError, proxy.VerifySmpsImage(0x12345678));
        Assert.Equal(SmpsFirmwareManagerProxy.OcpSmpsFirmwareManagerState.STATUS_ERROR, proxy.GetState());
    }

    [Fact]
    public void NoDeviceOverOcpExitsWithOneAndReadsError()
    {
        string address = NoDevice();

        Assert.Equal(1, Program.Main(["ocp", address, ImageFile([1, 2, 3])]));
        Assert.Equal(SmpsFirmwareManagerProxy.OcpSmpsFirmwareManagerState.STATUS_ERROR,
            new SmpsFirmwareManagerProxy(new SessionID(address)).GetState());
    }

    [Fact]
    public void NoDeviceOverOcaReadsErrorAndBeginFails()
    {
        SmpsOCAFirmwareManagerProxy proxy = new SmpsOCAFirmwareManagerProxy(new OcaSessionID(NoDevice()), new OcaCommandHandler());

        Assert.Equal(SmpsOCAFirmwareManagerProxy.OcpSmpsFirmwareManagerState.Error, proxy.GetState());
        Assert.NotEqual(OcaStatus.Ok, proxy.BeginSmpsImageUpdate(OcaComponent.Smps));
    }

    [Fact]
    public void WrongArgumentsGiveTwo()
    {
        // Program rejects a protocol other than ocp or oca before it reads the image, so the file
        // does not need to exist.
        Assert.Equal(2, Program.Main(["ftp", "127.0.0.1:1", "image.bin"]));
    }
}
