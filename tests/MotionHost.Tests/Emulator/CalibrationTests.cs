using Emulator;
using Emulator.Parameters.Dofs;
using ValteNo.CommonModule.Json;

namespace MotionHost.Tests.Emulator;

/// <summary>
/// The calibration step of the emulator window's startup: the device SN, the calibration file of
/// that SN, and the hardware settings it feeds. In the emulator collection, because the fixture's
/// platform is served the same Hardware.json.
/// </summary>
[Collection(nameof(EmulatorCollection))]
public class CalibrationTests
{
    [Fact]
    public void TheFirstSessionWritesTheCalibrationAndALaterSessionAppliesIt()
    {
        var hw = HardwareSettings.Default;
        var zeroLength = hw.ZeroLength;
        string? file = null;
        try
        {
            // First session: no calibration yet, so the configured SN and a file of the current settings.
            var sn = StartupCalibration();
            Assert.Equal(GeneralParasSettings.Default.SN, sn);
            file = Path.Combine(TFunction.CalibrationFolder, sn + ".json");
            Assert.True(File.Exists(file));

            // The device is calibrated: a later session finds its file and takes the geometry over.
            var calibrated = new HardwareSettings();
            calibrated.LoadFromJsonFile(file);
            calibrated.ZeroLength = zeroLength + 10;
            calibrated.ToJsonFile(file, true);
            Assert.Equal(sn, StartupCalibration());

            Assert.Equal(zeroLength + 10, hw.ZeroLength);
            var saved = new HardwareSettings();
            saved.Load();
            Assert.Equal(zeroLength + 10, saved.ZeroLength);
        }
        finally
        {
            hw.ZeroLength = zeroLength;
            hw.Save();
            if (file != null) File.Delete(file);
        }
    }

    /// <summary>The calibration calls of the emulator window's constructor, in its order.</summary>
    private static string StartupCalibration()
    {
        _ = TFunction.CalibrationFolder;
        var sn = TFunction.DefaultDeviceSn();
        Host.CurrentSN = sn;
        var hal = TFunction.LoadHalPhysical(sn);
        if (hal != null)
            TFunction.ApplyHalToHardwareSettings(hal);
        else
            TFunction.WriteCurrentSettingsToHC();
        return sn;
    }
}
