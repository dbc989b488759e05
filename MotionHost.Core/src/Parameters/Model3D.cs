/*
 * Holds appearance settings for the 3D demo model as plain settable properties. Apart from
 * TableFormMode, each value left unset reads as 0, with no checks on scales or ratios.
 */
namespace MotionHost.Core.Parameters;

/// <summary>
/// 三维演示模型外观参数 (Model3D.json); TableFormMode 小于 0 表示未设置, 沿用 Hardware 的值.
/// </summary>
public class Model3D
{
    /// <summary>
    /// The -1 default keeps an absent value below 0, the unset marker, while 0 still counts as a
    /// real mode.
    /// </summary>
    public int TableFormMode { get; set; } = -1;
    public float MotorFlange { get; set; }
    public int JointBaseType { get; set; }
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
}
