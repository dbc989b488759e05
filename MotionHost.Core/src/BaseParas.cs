/*
 * A plain bag of device parameters with no behaviour. It holds min/max limits per motion axis,
 * velocity and acceleration caps, actuator and motor figures, platform geometry, model scales and
 * ratios, firmware identity strings, and two code-to-text tables. No setter validates, converts or
 * notifies, so whoever fills the object must keep its values consistent. Numeric members start at
 * zero. SerialNumber starts null, while Version, BuildTime and McuID start empty and the code
 * tables start as DeviceCodeTable.Empty.
 */
using MotionHost.Core.DeviceCodes;

namespace MotionHost.Core;

public class BaseParas
{
    public float HomeOffset { get; set; }
    public float TopOffset { get; set; }
    /// <summary>
    /// Has no initializer, so it stays null until assigned, unlike the empty-string defaults
    /// further down.
    /// </summary>
    public string SerialNumber { get; set; }
    /// <summary>
    /// Min/max pairs for pitch, roll, yaw, sway, surge and heave. Nothing here checks that a Min is
    /// at most its Max.
    /// </summary>
    public float MaxPitch { get; set; }
    public float MinPitch { get; set; }
    public float MaxRoll { get; set; }
    public float MinRoll { get; set; }
    public float MaxYaw { get; set; }
    public float MinYaw { get; set; }
    public float MaxSway { get; set; }
    public float MinSway { get; set; }
    public float MaxSurge { get; set; }
    public float MinSurge { get; set; }
    public float MaxHeave { get; set; }
    public float MinHeave { get; set; }
    /// <summary>
    /// Velocity and acceleration caps default to 0 when never set.
    /// </summary>
    public float MaxAngVel { get; set; }
    public float MaxAngAcc { get; set; }
    public float MaxLinearVel { get; set; }
    public float MaxLinearAcc { get; set; }
    public float MaxStrokeVel { get; set; }
    public float MaxStrokeAcc { get; set; }
    /// <summary>
    /// Kept as a raw int; no enum or range check is applied here.
    /// </summary>
    public int DeviceType { get; set; }
    public float Stroke { get; set; }
    public float ZeroLength { get; set; }
    public float MotorRatedTorque { get; set; }
    public float GearRatio { get; set; }
    public int MotorMaxRPM { get; set; }
    public float ScrewPitch { get; set; }
    /// <summary>
    /// Geometry lengths are stored as given, with no positivity or ordering check.
    /// </summary>
    public float BaseLongSide { get; set; }
    public float BaseShortSide { get; set; }
    public float MotionLongSide { get; set; }
    public float MotionShortSide { get; set; }
    public float FourAxesLongSide { get; set; }
    public float FourAxesWideSide { get; set; }
    public int TableFormMode { get; set; }
    public float MotorFlange { get; set; }
    public int JointBaseType { get; set; }
    /// <summary>
    /// Scales and ratios have no bounds here, so 0 or negative values pass through unchanged.
    /// </summary>
    public float ModelScale { get; set; }
    public float TopTableScale { get; set; }
    public float BaseTableScale { get; set; }
    public float UpperJointScale { get; set; }
    public float LowerJointScale { get; set; }
    public float UpperAnnularOuterRatio { get; set; }
    public float UpperAnnularInnerRatio { get; set; }
    public float UpperAnnularThicknessRatio { get; set; }
    public float LowerAnnularOuterRatio { get; set; }
    public float LowerAnnularInnerRatio { get; set; }
    public float LowerAnnularThicknessRatio { get; set; }
    public float UpperHexLongRatio { get; set; }
    public float UpperHexShortRatio { get; set; }
    public float UpperHexHoleRatio { get; set; }
    public float UpperHexHoleCornerRatio { get; set; }
    public float LowerHexLongRatio { get; set; }
    public float LowerHexShortRatio { get; set; }

    /// <summary>
    /// MCU firmware version string (e.g. "1.0.0"). Empty until known.
    /// </summary>
    public string Version { get; set; } = string.Empty;

    /// <summary>
    /// MCU firmware build timestamp. Empty until known.
    /// </summary>
    public string BuildTime { get; set; } = string.Empty;

    /// <summary>
    /// MCU identifier. Empty until known.
    /// </summary>
    public string McuID { get; set; } = string.Empty;

    /// <summary>
    /// Alarm-code (fault bank) → text mapping.
    /// Empty until resolved for the device.
    /// </summary>
    public DeviceCodeTable FaultCodes { get; set; } = DeviceCodeTable.Empty;

    /// <summary>
    /// Warning-code → text mapping. Same lifecycle
    /// as <see cref="FaultCodes"/>.
    /// </summary>
    public DeviceCodeTable WarningCodes { get; set; } = DeviceCodeTable.Empty;
}
