using System.IO;
using Emulator.Parameters.Dofs;
using ValteNo.CommonModule.Json;

namespace Emulator;

/// <summary>
/// Host calibration (HAL physical parameters) of the emulated platform: one file per device SN,
/// &lt;SN&gt;.json in the Calibration folder of the parameter directory, holding the platform
/// geometry of Hardware.json.
/// </summary>
public static class TFunction
{
    /// <summary>
    /// The Calibration folder under the parameter directory the TFTP server serves; created on
    /// first use.
    /// </summary>
    public static string CalibrationFolder
    {
        get
        {
            var folder = Path.Combine(JsonStorage.DefaultStorageDirectory, "Calibration");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    /// <summary>
    /// The SN of the first calibration file (by name), or the configured SN when there is none.
    /// </summary>
    public static string DefaultDeviceSn()
        => Directory.GetFiles(CalibrationFolder, "*.json").Order(StringComparer.OrdinalIgnoreCase)
               .Select(Path.GetFileNameWithoutExtension).FirstOrDefault()
           ?? GeneralParasSettings.Default.SN;

    /// <summary>
    /// The calibration of the device, or null when it has no file or the file cannot be read.
    /// </summary>
    public static HardwareSettings? LoadHalPhysical(string sn)
    {
        var file = HalFile(sn);
        if (!File.Exists(file))
            return null;
        try
        {
            var hal = new HardwareSettings();
            hal.LoadFromJsonFile(file);
            return hal;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Calibration file {File} could not be read", file);
            return null;
        }
    }

    /// <summary>
    /// Takes the calibrated geometry into the hardware settings and saves them.
    /// </summary>
    public static void ApplyHalToHardwareSettings(HardwareSettings hal)
    {
        var hw = HardwareSettings.Default;
        hw.BaseLongSide = hal.BaseLongSide;
        hw.BaseShortSide = hal.BaseShortSide;
        hw.MotionLongSide = hal.MotionLongSide;
        hw.MotionShortSide = hal.MotionShortSide;
        hw.ZeroLength = hal.ZeroLength;
        hw.stroke = hal.stroke;
        hw.Save();
    }

    /// <summary>
    /// Writes the current hardware settings as the calibration of <see cref="Host.CurrentSN"/>.
    /// </summary>
    public static void WriteCurrentSettingsToHC()
        => HardwareSettings.Default.ToJsonFile(HalFile(Host.CurrentSN), true);

    private static string HalFile(string sn) => Path.Combine(CalibrationFolder, sn + ".json");
}
