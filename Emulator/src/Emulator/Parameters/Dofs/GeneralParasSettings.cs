/*
 * Holds the six-axis platform's general motion limits and serial number as a JSON-backed settings
 * object whose defaults come from the property initializers.
 */
using ValteNo.CommonModule.Json;

namespace Emulator.Parameters.Dofs;

public class GeneralParasSettings : JsonStorage
{
    private static GeneralParasSettings? _default;
    /// <summary>
    /// Created on first access and then shared by every caller of Default.
    /// </summary>
    public static GeneralParasSettings Default => _default ??= new GeneralParasSettings();

    public string SN { get; set; } = "9999999";
    public float MaxPitch { get; set; } = 20;
    public float MinPitch { get; set; } = -20;
    public float MaxRoll { get; set; } = 20;
    public float MaxYaw { get; set; } = 20;
    public float MaxSway { get; set; } = 200;
    public float MaxSurge { get; set; } = 200;
    public float MinSurge { get; set; } = -200.0f;
    public float MaxHeave { get; set; } = 200;
    public float MaxAngVel { get; set; } = 50;
    public float MaxAngAcc { get; set; } = 200;
    public float MaxLinearVel { get; set; } = 300;
    public float MaxLinearAcc { get; set; } = 5000;

    public GeneralParasSettings()
    {
        // Only the file name is set; the storage directory is left to JsonStorage.
        StorageFileName = "GeneralParas.json";
    }
}
