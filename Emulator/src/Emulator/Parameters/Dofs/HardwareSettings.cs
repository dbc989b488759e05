/*
 * Holds the six-axis platform's geometry (moving and base frame side lengths, zero length and
 * stroke) as a JSON settings file with defaults from the initializers.
 */
using ValteNo.CommonModule.Json;

namespace Emulator.Parameters.Dofs;

public class HardwareSettings : JsonStorage
{
    private static HardwareSettings? _default;
    /// <summary>
    /// Built lazily on first access and reused afterwards.
    /// </summary>
    public static HardwareSettings Default => _default ??= new HardwareSettings();

    public float MotionShortSide { get; set; } = 250;
    public float MotionLongSide { get; set; } = 1200;
    public float BaseShortSide { get; set; } = 250;
    public float BaseLongSide { get; set; } = 1600;
    public float ZeroLength { get; set; } = 550;
    public float stroke { get; set; } = 450;

    public HardwareSettings()
    {
        StorageFileName = "Hardware.json";
    }
}
