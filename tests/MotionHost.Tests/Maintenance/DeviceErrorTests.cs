/*
 * Checks that device errors reach the caller with their kind, and that names climbing out of the
 * card are refused, against the emulator's parameter TFTP server on a fresh DeviceCard. Each
 * theory row sets up its situation in one of three ways: the card's authorized host, the platform
 * state the card reports, or a forced write error. It then drives MotionTFTPSettings (read or
 * write) or FirmwareUpdater (upload) and expects an ApplicationException whose two lines are the
 * kind's resource key and the device's own text. The second test talks raw TFTP with '..' names
 * and expects an access violation both ways.
 */
using System.Net;
using Emulator.Parameters;
using MotionHost.Core.Enums;
using MotionHost.Maintenance;
using Tftp.Net;

namespace MotionHost.Tests.Maintenance;

public class DeviceErrorTests
{
    /// <summary>
    /// The caller's message starts with the resource key of the error's kind (no resources are
    /// loaded here, so the key itself is shown) and ends with what the device said.
    /// </summary>
    [Theory]
    [InlineData("missing file", "LangResSettingsFileNotFound", "设备返回: 1 - f_open read failed, FRESULT=4 (FR_NO_FILE)")]
    [InlineData("settings write in motion", "LangResTftpWriteDeniedInMotion", "设备返回: 2 - platform in motion, write denied")]
    [InlineData("firmware write in motion", "LangResTftpWriteDeniedInMotion", "设备返回: 2 - platform in motion, write denied")]
    [InlineData("foreign host", "LangResTftpSourceNotAuthorized", "设备返回: 2 - source not authorized")]
    [InlineData("incomplete write", "LangResTftpIncompleteTransfer", "设备返回: 0 - incomplete transfer, got 10 of 20 bytes, discarded")]
    public async Task ADeviceErrorReachesTheCallerWithItsKind(string situation, string kindKey, string deviceSaid)
    {
        using var card = new DeviceCard(situation == "foreign host" ? "10.77.0.9" : "127.0.0.1");
        // Both in-motion rows make the card report STATE_Running so writes are denied; every other
        // row reports STATE_OFF.
        card.Server.PlatformState = () => situation.EndsWith("in motion") ? eState.STATE_Running : eState.STATE_OFF;
        // The forced error makes the card fail the write, and its arguments 10 and 20 show up in
        // the expected text as 'got 10 of 20 bytes'.
        if (situation == "incomplete write") card.Server.ForcedWriteError = ParametersTftpServer.IncompleteTransfer(10, 20);
        using var settings = new MotionTFTPSettings("127.0.0.1", card.Port);
        var firmware = new FirmwareUpdater { RemoteIP = "127.0.0.1", TFTPPort = card.Port };
        string? reported = null;
        firmware.OnError += (_, e) => reported = e;

        Exception ex;
        // The firmware upload is asynchronous and also raises OnError, so it is awaited and the
        // event is checked; settings reads and writes throw synchronously.
        if (situation.StartsWith("firmware"))
        {
            var image = Path.GetTempFileName();
            File.WriteAllBytes(image, new byte[700]);
            ex = await Assert.ThrowsAsync<ApplicationException>(() => firmware.UploadAsync(image));
            File.Delete(image);
            Assert.NotNull(reported);
        }
        else if (situation is "missing file" or "foreign host")
        {
            // The card folder starts empty, so a read by the authorized host finds no parameter
            // file.
            ex = Assert.Throws<ApplicationException>(settings.Read);
        }
        else
        {
            ex = Assert.Throws<ApplicationException>(settings.Write);
        }

        // Splitting on the newline must give exactly two parts, so a message with extra lines
        // fails as well.
        Assert.Equal([kindKey, deviceSaid], ex.Message.Split(Environment.NewLine));
    }

    /// <summary>
    /// A name that climbs out of the card into a folder beside it, whose name begins with the
    /// card's, is refused for reading and for writing.
    /// </summary>
    [Fact]
    public async Task NoTransferReachesAFolderBesideTheCard()
    {
        using var card = new DeviceCard();
        // Appending '_old' gives a sibling folder whose full path begins with the card's path, so
        // only a comparison of whole folder names tells them apart.
        var beside = card.Directory + "_old";
        Directory.CreateDirectory(beside);
        File.WriteAllText(Path.Combine(beside, "GeneralParas.json"), "{}");
        var client = new TftpClient(IPAddress.Loopback, card.Port);
        try
        {
            // false downloads GeneralParas.json, which exists in the sibling; true uploads
            // Hardware.json into it.
            foreach (var upload in new[] { false, true })
            {
                var name = $"../{Path.GetFileName(beside)}/" + (upload ? "Hardware.json" : "GeneralParas.json");
                var transfer = upload ? client.Upload(name) : client.Download(name);
                // The source resolves with the error on failure and with null on finish, so a
                // finished transfer fails the IsType check below.
                var ended = new TaskCompletionSource<TftpTransferError?>();
                transfer.OnError += (_, e) => ended.TrySetResult(e);
                transfer.OnFinished += _ => ended.TrySetResult(null);
                // An upload sends 10 bytes; a download writes into an empty stream.
                transfer.Start(new MemoryStream(new byte[upload ? 10 : 0]));
                // The ten-second limit keeps a server that never answers from hanging the test.
                var error = Assert.IsType<TftpErrorPacket>(await ended.Task.WaitAsync(TimeSpan.FromSeconds(10)));
                Assert.Equal(TftpErrorPacket.AccessViolation.ErrorCode, error.ErrorCode);
                transfer.Dispose();
            }
            // The refused upload must have created nothing in the sibling folder.
            Assert.False(File.Exists(Path.Combine(beside, "Hardware.json")));
        }
        finally
        {
            Directory.Delete(beside, recursive: true);
        }
    }
}
