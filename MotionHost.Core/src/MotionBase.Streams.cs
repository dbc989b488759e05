/*
 * Declares the six per-axis and six per-actuator objects, the structure geometry, and the backing
 * fields, with their starting values, for the observable properties declared in the other parts of
 * the class.
 */
using System.Collections.Generic;
using IOPath = System.IO.Path;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra.Single;
using MotionHost.Core.DataStruct;
using MotionHost.Core.Diagnostics;
using MotionHost.Core.Enums;
using MotionHost.Core.kinematic;
using ValteNo.CommonModule;
using static MotionHost.Core.kinematic.StewartKinematicV2;

namespace MotionHost.Core;

public partial class MotionBase
{
    // ---------------- 自由度/作动器/结构数据与属性存储 ----------------

    public DOF[] DOFs { get; } = [new(), new(), new(), new(), new(), new()];
    /// <summary>
    /// Six DOFs and six actuators, created once. The arrays are read-only references, but their
    /// elements are the live objects that Get3DPose reads and the MaxStroke and MaxStrokeVel
    /// setters update.
    /// </summary>
    public Actuator[] Actuators { get; } = [new(), new(), new(), new(), new(), new()];

    /// <summary>
    /// Always the same instance; ReadParas reinitializes it in place for hexapod devices.
    /// </summary>
    public MotionHost.Core.kinematic.StructureData StructureData { get; } = new MotionHost.Core.kinematic.StructureData();

    private List<WarningHisItem> WarningHisList_ = [];

    /// <summary>
    /// Both code tables start as Empty rather than null and stay that way until ReadParas replaces
    /// them.
    /// </summary>
    private MotionHost.Core.DeviceCodes.DeviceCodeTable FaultCodeTable_ = MotionHost.Core.DeviceCodes.DeviceCodeTable.Empty;

    private MotionHost.Core.DeviceCodes.DeviceCodeTable WarningCodeTable_ = MotionHost.Core.DeviceCodes.DeviceCodeTable.Empty;

    /// <summary>
    /// Strings start as empty text, not null.
    /// </summary>
    private string Version_ = "";
    private string BuildTime_ = "";

    private string McuID_ = "";

    private string MotionBaseIP_ = "";

    private float HomeOffset_;

    private float TopOffset_;

    private uint? SerialNumber_;

    private int DeviceType_;

    /// <summary>
    /// Both poses start as six zeros; BottomPose is replaced by InitBottomPose after a hexapod
    /// parameter read.
    /// </summary>
    private float[] NewNeutral_ = [0, 0, 0, 0, 0, 0];
    private float[] BottomPose_ = [0, 0, 0, 0, 0, 0];

    private float MaxStroke_;

    private float MaxRoll_;
    private float MinRoll_;
    private float MaxPitch_;
    private float MinPitch_;
    private float MaxYaw_;
    private float MinYaw_;
    private float MaxSurge_;
    private float MinSurge_;
    private float MaxSway_;
    private float MinSway_;
    private float MaxHeave_;
    private float MinHeave_;
    private float MaxAngVel_;
    private float MaxAngAcc_;
    private float MaxLinearVel_;
    private float MaxLinearAcc_;

    private float MaxStrokeVel_;
    private float MaxStrokeAcc_;

    private bool RunSelfCheckWhenPowerUp_;
    private bool IsStatusWordValid_;
    private eCommandWord ControlWord_;
    private uint ErrorCode_;
    /// <summary>
    /// WarningCode_ is also read directly by IsMotionFrozen, without going through the property.
    /// </summary>
    private uint WarningCode_;
    private eSubState MotionState_;
    private uint PacketCount_;
    private byte DOword_;
    private byte DIword_;
    private uint LastMessageId_;

    private bool DI1_;
    private bool DI2_;
    private bool DI3_;
    private bool DI4_;
    private bool DI5_;
    private bool DI6_;
    private bool DI7_;
    private bool DI8_;
    private bool DO1_;
    private bool DO2_;
    private bool DO3_;
    private bool DO4_;
    private bool DO5_;
    private bool DO6_;
    private bool DO7_;
    private bool DO8_;

    private bool DynamicSession_;
    private int DynamicSessionLocalPort_;
    private int MotionBasePort_;
    private uint ReceiveCount_;
    private bool IsConnecting_;
}
