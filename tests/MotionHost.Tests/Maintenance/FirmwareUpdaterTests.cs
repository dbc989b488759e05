/*
 * Drives FirmwareUpdater against a DeviceCard: an image goes up as app.bin, an export pulls
 * app_backup.bin down to a local path, and an upload is refused from PlatformState before any
 * transfer while the platform runs. Progress and completion are read through the updater's events,
 * and IsUpdating and IsExporting must read false once each call has returned.
 */
using MotionHost.Core;
using MotionHost.Core.Enums;
using MotionHost.Maintenance;

namespace MotionHost.Tests.Maintenance;

public class FirmwareUpdaterTests
{
    [Fact]
    public async Task AFirmwareImageIsUploadedAndItsBackupExported()
    {
        using var card = new DeviceCard();
        var image = new byte[3000];
        // Seed 7 gives the same 3000 bytes on every run, so any mismatch is reproducible.
        new Random(7).NextBytes(image);
        // The image and the export sit beside the card folder rather than in it, so the card holds
        // only what the upload writes; the finally block removes them.
        var imagePath = Path.Combine(card.Directory, "..", Path.GetFileName(card.Directory) + "_image.bin");
        var exportPath = Path.Combine(card.Directory, "..", Path.GetFileName(card.Directory) + "_export", "backup.bin");
        File.WriteAllBytes(imagePath, image);
        try
        {
            var updater = new FirmwareUpdater { RemoteIP = "127.0.0.1", TFTPPort = card.Port, PlatformState = () => eState.STATE_OFF };
            var completed = 0;
            long lastProgress = 0;
            updater.SuccessfullyCompleted += (_, _) => completed++;
            updater.ProgressChanged += (_, _) => lastProgress = updater.TransferredBytes;

            await updater.UploadAsync(imagePath);

            Assert.Equal(image, File.ReadAllBytes(card.PathOf("app.bin")));
            // One completion, and both the total and the last progress at 3000, mean progress
            // reached the full size before the upload returned.
            Assert.Equal((1, 3000L, 3000L, false), (completed, updater.TotalBytes, lastProgress, updater.IsUpdating));

            // The device has no backup until it has made one: a benign missing file, not a failure.
            await Assert.ThrowsAsync<FirmwareBackupNotOnDeviceException>(() => updater.ExportAsync(exportPath));
            Assert.False(File.Exists(exportPath));

            // The emulator never makes the backup itself; its card gets one as a device that has made it.
            File.WriteAllBytes(card.PathOf("app_backup.bin"), image);
            await updater.ExportAsync(exportPath);

            Assert.Equal(image, File.ReadAllBytes(exportPath));
            // The failed export raised no completion, so the count goes from 1 to 2 only through
            // this successful export.
            Assert.Equal((2, false), (completed, updater.IsExporting));
        }
        finally
        {
            File.Delete(imagePath);
            // The export folder is removed only when the export file exists, since only then was
            // anything written there.
            if (File.Exists(exportPath)) Directory.Delete(Path.GetDirectoryName(exportPath)!, recursive: true);
        }
    }

    [Fact]
    public async Task AFirmwareUploadIsRefusedBeforeAnyTransferWhileThePlatformIsNotAtRest()
    {
        // An empty file is enough because the upload is refused before any transfer.
        var image = Path.GetTempFileName();
        try
        {
            // No TFTP server listens: a refused upload never reaches the network.
            var updater = new FirmwareUpdater { RemoteIP = "127.0.0.1", TFTPPort = 9, PlatformState = () => eState.STATE_Running };

            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => updater.UploadAsync(image));

            // The expected text comes from DeviceWritePolicy for STATE_Running, so a network error
            // message would fail this equality.
            Assert.Equal(DeviceWritePolicy.BuildWriteDeniedMessage(eState.STATE_Running), ex.Message);
            Assert.False(updater.IsUpdating);
        }
        finally
        {
            File.Delete(image);
        }
    }
}
