/*
 * Records firmware identity (version, build time and MCU identifier) in Info.json; Version
 * defaults to the FirmwareVersion constant, which the code tables' FirmwareVersion field repeats.
 */
using ValteNo.CommonModule.Json;

namespace Emulator.Parameters.Dofs;

public class InfoSettings : JsonStorage
{
    private static InfoSettings? _default;
    public static InfoSettings Default => _default ??= new InfoSettings();

    public const string FirmwareVersion = "1.75.8";
    
    public string Version { get; set; } = FirmwareVersion;
    public string BuildTime { get; set; } = "2026-06-13";
    public string McuID { get; set; } = "XXXXXXXX|XXXXXXXX|XXXXXX";

    public InfoSettings()
    {
        StorageFileName = "Info.json";
    }
}
