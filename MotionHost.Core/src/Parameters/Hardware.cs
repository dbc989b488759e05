/*
 * Holds the device's hardware, drive and platform-size settings as plain settable properties.
 * Nothing has a default or any validation, so every value left unset reads as 0.
 */
namespace MotionHost.Core.Parameters;

/// <summary>
/// 硬件参数 (Hardware.json): 设备类型、缸与电机参数、上下平台尺寸.
/// </summary>
public class Hardware
{
    public int DeviceType { get; set; }
    public float Stroke { get; set; }
    public float ZeroLength { get; set; }
    public float MotorRatedTorque { get; set; }
    public float GearRatio { get; set; }
    public int MotorMaxRPM { get; set; }
    public float ScrewPitch { get; set; }
    public float BaseLongSide { get; set; }
    public float BaseShortSide { get; set; }
    public float MotionLongSide { get; set; }
    public float MotionShortSide { get; set; }
    public float FourAxesLongSide { get; set; }
    public float FourAxesWideSide { get; set; }
    public int TableFormMode { get; set; }
}
