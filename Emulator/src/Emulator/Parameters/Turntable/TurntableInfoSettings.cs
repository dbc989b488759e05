/*
 * Keeps the turntable's firmware info (version, build time and MCU identifier) in Info.json under
 * the turntable folder; Version defaults to the FirmwareVersion constant.
 */
using ValteNo.CommonModule.Json;

namespace Emulator.Parameters.Turntable;

public class TurntableInfoSettings : JsonStorage
{
    private static TurntableInfoSettings? _default;
    public static TurntableInfoSettings Default => _default ??= new TurntableInfoSettings();

    public const string FirmwareVersion = "1.75.8";

    public string Version { get; set; } = FirmwareVersion;
    public string BuildTime { get; set; } = "2026-06-13";
    public string McuID { get; set; } = "XXXXXXXX|XXXXXXXX|XXXXXX";

    public TurntableInfoSettings()
    {
        StorageFileName = "Info.json";
        // Keeps this Info.json apart from the six-axis file of the same name.
        StorageDirectory = TurntableIPAddressSettings.ParameterDirectory;
    }
}
