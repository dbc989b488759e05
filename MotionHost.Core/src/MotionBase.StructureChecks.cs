/*
 * Stores the mechanical and drawing parameters that ReadParas copies from the device: lengths,
 * motor and gearing values, four-axis sizes, and the scales and ratios for the table, joint,
 * annulus and hexagon shapes. Every property follows one pattern: exact comparison, store, then a
 * change notification for that property alone, with no validation and no effect on other
 * properties.
 */
namespace MotionHost.Core;

public partial class MotionBase
{
    // ---------------- 结构参数 (随设备参数一起读取) ----------------

    private float ZeroLength_;
    /// <summary>
    /// ReadParas sets this to ZeroLength + Stroke + HomeOffset. AreStrokePercentsReachable adds
    /// stroke percentages to it and treats a non-positive value as unknown geometry.
    /// </summary>
    private float ActuatorShortest_;
    private int TableFormMode_;
    private float MotorFlange_;
    private int JointBaseType_;
    private float ModelScale_;
    private float TopTableScale_;
    private float BaseTableScale_;
    private float UpperJointScale_;
    private float LowerJointScale_;
    private float UpperAnnularOuterRatio_;
    private float UpperAnnularInnerRatio_;
    private float UpperAnnularThicknessRatio_;
    private float LowerAnnularOuterRatio_;
    private float LowerAnnularInnerRatio_;
    private float LowerAnnularThicknessRatio_;
    private float UpperHexLongRatio_;
    private float UpperHexShortRatio_;
    private float UpperHexHoleRatio_;
    private float UpperHexHoleCornerRatio_;
    private float LowerHexLongRatio_;
    private float LowerHexShortRatio_;
    /// <summary>
    /// MotorRatedTorque, Ratio and ScrewLead receive the device's MotorRatedTorque, GearRatio and
    /// ScrewPitch values unchanged.
    /// </summary>
    private float MotorRatedTorque_;
    private float Ratio_;
    /// <summary>
    /// The four-axis sizes are copied on every parameter read, whatever DeviceType is.
    /// </summary>
    private float FourAxesLongSide_;
    private float FourAxesWideSide_;
    private float ScrewLead_;

    /// <summary>
    /// Equality is exact: a float that differs only in its last bit still notifies, and a NaN value
    /// notifies on every write because NaN never equals itself.
    /// </summary>
    public float ZeroLength { get => ZeroLength_; set { if (ZeroLength_ == value) { return; } ZeroLength_ = value; OnPropertyChanged(nameof(ZeroLength)); } }
    /// <summary>
    /// This is separate from StructureData.ActuatorShortest, which InitBottomPose uses; the
    /// reachability check reads this property instead.
    /// </summary>
    public float ActuatorShortest { get => ActuatorShortest_; set { if (ActuatorShortest_ == value) { return; } ActuatorShortest_ = value; OnPropertyChanged(nameof(ActuatorShortest)); } }
    /// <summary>
    /// TableFormMode and JointBaseType are integers passed through from the device without any
    /// interpretation in the setters.
    /// </summary>
    public int TableFormMode { get => TableFormMode_; set { if (TableFormMode_ == value) { return; } TableFormMode_ = value; OnPropertyChanged(nameof(TableFormMode)); } }
    public float MotorFlange { get => MotorFlange_; set { if (MotorFlange_ == value) { return; } MotorFlange_ = value; OnPropertyChanged(nameof(MotorFlange)); } }
    public int JointBaseType { get => JointBaseType_; set { if (JointBaseType_ == value) { return; } JointBaseType_ = value; OnPropertyChanged(nameof(JointBaseType)); } }
    /// <summary>
    /// The scale values are stored as read; the setters do not convert or bound them.
    /// </summary>
    public float ModelScale { get => ModelScale_; set { if (ModelScale_ == value) { return; } ModelScale_ = value; OnPropertyChanged(nameof(ModelScale)); } }
    public float TopTableScale { get => TopTableScale_; set { if (TopTableScale_ == value) { return; } TopTableScale_ = value; OnPropertyChanged(nameof(TopTableScale)); } }
    public float BaseTableScale { get => BaseTableScale_; set { if (BaseTableScale_ == value) { return; } BaseTableScale_ = value; OnPropertyChanged(nameof(BaseTableScale)); } }
    public float UpperJointScale { get => UpperJointScale_; set { if (UpperJointScale_ == value) { return; } UpperJointScale_ = value; OnPropertyChanged(nameof(UpperJointScale)); } }
    public float LowerJointScale { get => LowerJointScale_; set { if (LowerJointScale_ == value) { return; } LowerJointScale_ = value; OnPropertyChanged(nameof(LowerJointScale)); } }
    /// <summary>
    /// The annulus and hexagon ratios are only stored and announced here; the setters perform no
    /// conversion and check no range.
    /// </summary>
    public float UpperAnnularOuterRatio { get => UpperAnnularOuterRatio_; set { if (UpperAnnularOuterRatio_ == value) { return; } UpperAnnularOuterRatio_ = value; OnPropertyChanged(nameof(UpperAnnularOuterRatio)); } }
    public float UpperAnnularInnerRatio { get => UpperAnnularInnerRatio_; set { if (UpperAnnularInnerRatio_ == value) { return; } UpperAnnularInnerRatio_ = value; OnPropertyChanged(nameof(UpperAnnularInnerRatio)); } }
    public float UpperAnnularThicknessRatio { get => UpperAnnularThicknessRatio_; set { if (UpperAnnularThicknessRatio_ == value) { return; } UpperAnnularThicknessRatio_ = value; OnPropertyChanged(nameof(UpperAnnularThicknessRatio)); } }
    public float LowerAnnularOuterRatio { get => LowerAnnularOuterRatio_; set { if (LowerAnnularOuterRatio_ == value) { return; } LowerAnnularOuterRatio_ = value; OnPropertyChanged(nameof(LowerAnnularOuterRatio)); } }
    public float LowerAnnularInnerRatio { get => LowerAnnularInnerRatio_; set { if (LowerAnnularInnerRatio_ == value) { return; } LowerAnnularInnerRatio_ = value; OnPropertyChanged(nameof(LowerAnnularInnerRatio)); } }
    public float LowerAnnularThicknessRatio { get => LowerAnnularThicknessRatio_; set { if (LowerAnnularThicknessRatio_ == value) { return; } LowerAnnularThicknessRatio_ = value; OnPropertyChanged(nameof(LowerAnnularThicknessRatio)); } }
    public float UpperHexLongRatio { get => UpperHexLongRatio_; set { if (UpperHexLongRatio_ == value) { return; } UpperHexLongRatio_ = value; OnPropertyChanged(nameof(UpperHexLongRatio)); } }
    public float UpperHexShortRatio { get => UpperHexShortRatio_; set { if (UpperHexShortRatio_ == value) { return; } UpperHexShortRatio_ = value; OnPropertyChanged(nameof(UpperHexShortRatio)); } }
    public float UpperHexHoleRatio { get => UpperHexHoleRatio_; set { if (UpperHexHoleRatio_ == value) { return; } UpperHexHoleRatio_ = value; OnPropertyChanged(nameof(UpperHexHoleRatio)); } }
    public float UpperHexHoleCornerRatio { get => UpperHexHoleCornerRatio_; set { if (UpperHexHoleCornerRatio_ == value) { return; } UpperHexHoleCornerRatio_ = value; OnPropertyChanged(nameof(UpperHexHoleCornerRatio)); } }
    public float LowerHexLongRatio { get => LowerHexLongRatio_; set { if (LowerHexLongRatio_ == value) { return; } LowerHexLongRatio_ = value; OnPropertyChanged(nameof(LowerHexLongRatio)); } }
    public float LowerHexShortRatio { get => LowerHexShortRatio_; set { if (LowerHexShortRatio_ == value) { return; } LowerHexShortRatio_ = value; OnPropertyChanged(nameof(LowerHexShortRatio)); } }
    public float MotorRatedTorque { get => MotorRatedTorque_; set { if (MotorRatedTorque_ == value) { return; } MotorRatedTorque_ = value; OnPropertyChanged(nameof(MotorRatedTorque)); } }
    /// <summary>
    /// The property name Ratio receives the device's GearRatio, and ScrewLead receives ScrewPitch;
    /// the names differ from the parameter names.
    /// </summary>
    public float Ratio { get => Ratio_; set { if (Ratio_ == value) { return; } Ratio_ = value; OnPropertyChanged(nameof(Ratio)); } }
    public float FourAxesLongSide { get => FourAxesLongSide_; set { if (FourAxesLongSide_ == value) { return; } FourAxesLongSide_ = value; OnPropertyChanged(nameof(FourAxesLongSide)); } }
    public float FourAxesWideSide { get => FourAxesWideSide_; set { if (FourAxesWideSide_ == value) { return; } FourAxesWideSide_ = value; OnPropertyChanged(nameof(FourAxesWideSide)); } }
    public float ScrewLead { get => ScrewLead_; set { if (ScrewLead_ == value) { return; } ScrewLead_ = value; OnPropertyChanged(nameof(ScrewLead)); } }
}
