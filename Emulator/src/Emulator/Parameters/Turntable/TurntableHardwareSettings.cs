/*
 * Holds the turntable's drive and geometry parameters in Hardware.json under the turntable folder:
 * device type, stroke, motor torque and speed, gear ratio, and length and side fields that start
 * at zero.
 */
using ValteNo.CommonModule.Json;

namespace Emulator.Parameters.Turntable;

public class TurntableHardwareSettings : JsonStorage
{
    private static TurntableHardwareSettings? _default;
    public static TurntableHardwareSettings Default => _default ??= new TurntableHardwareSettings();
    /// <summary>
    /// A public field, unlike the other members, which are properties.
    /// </summary>
    public int DeviceType = 7;
    public float Stroke { get; set; } = 17990;
    public float MotorRatedTorque { get; set; } = 10;
    public int MotorMaxRPM { get; set; } = 3000;
    public float GearRatio { get; set; } = 112f;
    public float ZeroLength { get; set; }
    public float ScrewPitch { get; set; }
    public float BaseLongSide { get; set; }
    public float BaseShortSide { get; set; }
    public float MotionLongSide { get; set; }
    public float MotionShortSide { get; set; }
    public float FourAxesLongSide { get; set; }
    public float FourAxesWideSide { get; set; }

    public TurntableHardwareSettings()
    {
        StorageFileName = "Hardware.json";
        StorageDirectory = TurntableIPAddressSettings.ParameterDirectory;
    }
}
