/*
 * Holds the turntable's general limits and serial number in GeneralParas.json under the turntable
 * parameter folder, apart from the six-axis file of the same name. Roll limits, angular and stroke
 * rates and reset speed have defaults, and every other limit starts at zero. SN is an integer
 * here, whereas the six-axis class stores it as a string.
 */
using ValteNo.CommonModule.Json;

namespace Emulator.Parameters.Turntable;

public class TurntableGeneralParasSettings : JsonStorage
{
    private static TurntableGeneralParasSettings? _default;
    /// <summary>
    /// Built lazily and shared; a new instance instead starts from these defaults.
    /// </summary>
    public static TurntableGeneralParasSettings Default => _default ??= new TurntableGeneralParasSettings();

    public int SN { get; set; } = 9999999;
    public float MaxPitch { get; set; }
    public float MinPitch { get; set; }
    public float MaxRoll { get; set; } = 17990;
    public float MinRoll { get; set; } = -17990;
    public float HomeOffset { get; set; }
    public float TopOffset { get; set; }
    public float MaxAngVel { get; set; } = 50;
    public float MaxAngAcc { get; set; } = 200;
    public float MaxSway { get; set; }
    public float MinSway { get; set; }
    public float MaxSurge { get; set; }
    public float MinSurge { get; set; }
    public float MaxHeave { get; set; }
    public float MinHeave { get; set; }
    public float MaxStrokeVel { get; set; } = 250;
    public float MaxStrokeAcc { get; set; } = 200;
    public float MaxYaw { get; set; }
    public float MinYaw { get; set; }
    public float AngularSpeedofReset { get; set; } = 10;
    public float MaxLinearVel { get; set; }
    public float MaxLinearAcc { get; set; }

    public TurntableGeneralParasSettings()
    {
        StorageFileName = "GeneralParas.json";
        StorageDirectory = TurntableIPAddressSettings.ParameterDirectory;
    }
}
