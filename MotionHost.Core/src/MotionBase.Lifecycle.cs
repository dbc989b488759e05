/*
 * Holds the observable device state decoded from the link, plus the settings that describe the
 * device and the connection. Most properties follow one pattern: skip when unchanged, store, then
 * notify for the property and for every derived property that reads it, so derived getters need no
 * storage of their own. The StatusWord setter is the hub: it resets maintenance state around
 * maintenance transitions, raises StatusWordChanged, MotionOutputMustStop and Frozen, and can
 * start the power-up self-check. The file also routes the print and settings links, layers forced
 * digital inputs over the device's input byte, and sends SDO read and write requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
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
    // ---------------- 状态机 ----------------

    /// <summary>上电后自动跑一次自校验.</summary>
    public bool RunSelfCheckWhenPowerUp
    {
        // Read by the StatusWord setter when the state changes to PoweredUp.
        get => RunSelfCheckWhenPowerUp_;
        set
        {
            if (RunSelfCheckWhenPowerUp_ == value)
            {
                return;
            }
            RunSelfCheckWhenPowerUp_ = value;
            OnPropertyChanged(nameof(RunSelfCheckWhenPowerUp));
        }
    }
    #region StatusWord

    /// <summary>
    /// Raised after the new state is stored, carrying the old and new states.
    /// </summary>
    public event EventHandler<StatusWordChangedEventArgs> StatusWordChanged;

    /// <summary>设备离开运动状态或被联锁阻止时触发, 界面据此停止运动输出.</summary>
    public event EventHandler MotionOutputMustStop;
    /// <summary>
    /// Payload of StatusWordChanged: the state before and after one change.
    /// </summary>
    public class StatusWordChangedEventArgs : EventArgs
    {
        public eState OldState { get; set; }
        public eState NewState { get; set; }
        public StatusWordChangedEventArgs(eState oldState, eState newState)
        {
            OldState = oldState;
            NewState = newState;
        }
    }

    private eState _statusWord;
    public eState StatusWord
    {
        get => _statusWord;
        // Order matters in this setter. Derived properties are refreshed before listeners hear of
        // the change, and StatusWord's own notification comes last. A change to PoweredUp starts
        // SelfCheck2Async without awaiting it when RunSelfCheckWhenPowerUp is set and no
        // self-check is running.
        private set
        {
            if (_statusWord == value)
            {
                return;
            }
            var oldState = _statusWord;
            var changed = _statusWord != value;
            _statusWord = value;

            // These derived getters read StatusWord, so their bindings must be refreshed whenever
            // it moves.
            OnPropertyChanged(nameof(IsFrozen));
            OnPropertyChanged(nameof(IsMotionFrozen));
            OnPropertyChanged(nameof(DisplayStatusWord));
            OnPropertyChanged(nameof(IsDeviceWriteAllowed));
            OnPropertyChanged(nameof(IsServoOff));
            OnPropertyChanged(nameof(IsServoEnabled));
            OnPropertyChanged(nameof(IsInMaintenance));
            OnPropertyChanged(nameof(CanRestartController));
            OnPropertyChanged(nameof(CanEnterMaintenanceMode));
            OnPropertyChanged(nameof(IsAutonomousPlaybackRunning));
            OnPropertyChanged(nameof(CanChangeFileIndex));
            if (changed)
            {
                // Entering or leaving maintenance drops all enables and any jog, so stale enables
                // never carry into or out of the mode.
                if (oldState == eState.STATE_Maintenance || _statusWord == eState.STATE_Maintenance)
                {
                    ResetMaintenanceState();
                }
                StatusWordChanged?.Invoke(this, new StatusWordChangedEventArgs(oldState, _statusWord));
                // 离开"确实在动"的状态后, 界面上的动作按键要跟着回弹.
                if (!IsMotionOutputState(_statusWord))
                {
                    // Raised on every change to a non-moving state, including a change from one
                    // idle state to another.
                    MotionOutputMustStop?.Invoke(this, EventArgs.Empty);
                }
            }
            // Frozen fires once for each change into STATE_Frozen.
            if (IsFrozen)
            {
                if (changed)
                    Frozen?.Invoke(this, EventArgs.Empty);
            }

            if (StatusWord is eState.STATE_PoweredUp && RunSelfCheckWhenPowerUp && !IsSelfChecking)
            {
                // Fire-and-forget: SelfCheck2Async catches and logs its own exceptions, and it
                // returns at once if a check is already running.
                _ = SelfCheck2Async();
            }
            if (changed)
            {
                OnPropertyChanged(nameof(StatusWord));
            }
        }
    }

    /// <summary>设备是否处于冻结状态.</summary>
    public bool IsFrozen => StatusWord == eState.STATE_Frozen;

    /// <summary>警告码中表示"运动冻结"的位.</summary>
    public const uint WarningMotionFrozen = 0x00040000;

    /// <summary>运动冻结: 设备冻结, 或警告码里置了 <see cref="WarningMotionFrozen"/>.</summary>
    public bool IsMotionFrozen => IsFrozen || (WarningCode_ & WarningMotionFrozen) != 0u;

    #endregion

    // ---------------- 连接与收包 ----------------

    /// <summary>状态字是否可信.</summary>
    public bool IsStatusWordValid
    {
        // When false, GetStartBlockedReason and IsWaitHopeless stop judging by the state, and
        // DisplayStatusWord shows null.
        get => IsStatusWordValid_;
        private set
        {
            if (IsStatusWordValid_ == value)
            {
                return;
            }
            IsStatusWordValid_ = value;
            OnPropertyChanged(nameof(DisplayStatusWord));
            OnPropertyChanged(nameof(IsStatusWordValid));
        }
    }

    /// <summary>界面显示用的状态字: 状态字不可信时返回 <c>null</c>, 让界面显示为未知.</summary>
    public eState? DisplayStatusWord => IsStatusWordValid ? StatusWord : null;

    /// <summary>按设备状态码和控制器类型判断当前能不能往设备发写命令.</summary>
    public bool IsDeviceWriteAllowed => IsConnected && (!DeviceWritePolicy.AppliesTo(MotionControllerType) || DeviceWritePolicy.IsWriteAllowed(StatusWord));

    /// <summary>不能启动指定动作的原因文字; 可以启动时为 <c>null</c>.</summary>
    public string GetStartBlockedReason(MotionStartTarget target)
    {
        // Checks run in priority order: link, self-check, interlock, then the state table of
        // MotionStartPolicy for controllers it covers. The interlock reason replaces {reason}; a
        // null reason removes the placeholder.
        if (!IsConnected)
        {
            return MotionStartPolicy.Res("LangResStartBlockedNotConnected");
        }
        if (IsSelfChecking)
        {
            return MotionStartPolicy.Res("LangResStartBlockedSelfChecking");
        }
        if (IsMotionBlocked)
        {
            return MotionStartPolicy.Res("LangResStartBlockedInterlock").Replace("{reason}", MotionBlockReason);
        }
        // 状态字不可信时, 不按状态判断.
        if (!IsStatusWordValid)
        {
            // Returning null here means an untrusted status word never blocks a start.
            return null;
        }
        return MotionStartPolicy.AppliesTo(MotionControllerType)
            ? MotionStartPolicy.GetBlockedReason(target, StatusWord, SupportsServoToggle) : null;
    }

    /// <summary>
    /// UdpSend writes this with the command word of every packet it sends. The setter is public, so
    /// other code can overwrite it as well.
    /// </summary>
    public MotionHost.Core.Enums.eCommandWord ControlWord
    {
        get => ControlWord_;
        set
        {
            if (ControlWord_ == value)
            {
                return;
            }
            ControlWord_ = value;
            // ControlWordString is derived from this value, so it is announced too.
            OnPropertyChanged(nameof(ControlWordString));
            OnPropertyChanged(nameof(ControlWord));
        }
    }

    /// <summary>
    /// Private setter; in this class only the test hook writes it directly.
    /// </summary>
    public uint ErrorCode
    {
        get => ErrorCode_;
        private set
        {
            if (ErrorCode_ == value)
            {
                return;
            }
            ErrorCode_ = value;
            OnPropertyChanged(nameof(ErrorCodeString));
            OnPropertyChanged(nameof(ErrorCode));
        }
    }
    /// <summary>
    /// Eight lowercase hex digits, zero-padded: 26 becomes 0000001a.
    /// </summary>
    public string ErrorCodeString => ErrorCode.ToString("x8");

    public uint WarningCode
    {
        get => WarningCode_;
        private set
        {
            if (WarningCode_ == value)
            {
                return;
            }
            WarningCode_ = value;
            // IsMotionFrozen tests a bit of the warning code, so that notification goes out as
            // well.
            OnPropertyChanged(nameof(IsMotionFrozen));
            OnPropertyChanged(nameof(WarningCodeString));
            OnPropertyChanged(nameof(WarningCode));
        }
    }

    public string WarningCodeString => WarningCode.ToString("x8");

    /// <summary>
    /// Substate number padded to two digits, so 5 becomes 05.
    /// </summary>
    public string MotionStateString => ((ushort)MotionState).ToString("D2");

    /// <summary>
    /// The playback predicates and CanChangeFileIndex read the substate, so they are refreshed with
    /// it.
    /// </summary>
    public MotionHost.Core.Enums.eSubState MotionState
    {
        get => MotionState_;
        private set
        {
            if (MotionState_ == value)
            {
                return;
            }
            MotionState_ = value;

            OnPropertyChanged(nameof(MotionStateString));
            OnPropertyChanged(nameof(IsAutonomousPlaybackRunning));
            OnPropertyChanged(nameof(CanStopAutonomousPlayback));
            OnPropertyChanged(nameof(CanChangeFileIndex));
            OnPropertyChanged(nameof(MotionState));
        }
    }

    /// <summary>
    /// Used as SequenceCount in the settings-port packets built by Reset and ApplyWashoutAsync.
    /// </summary>
    public uint PacketCount
    {
        get => PacketCount_;
        private set
        {
            if (PacketCount_ == value)
            {
                return;
            }
            PacketCount_ = value;
            OnPropertyChanged(nameof(PacketCount));
        }
    }

    /// <summary>警告历史.</summary>
    public List<WarningHisItem> WarningHisList
    {
        // The whole list is replaced. List equality is reference equality, so adding items to the
        // same list raises nothing here.
        get => WarningHisList_;
        private set
        {
            if (EqualityComparer<List<WarningHisItem>>.Default.Equals((WarningHisList_), value))
            {
                return;
            }
            WarningHisList_ = value;
            OnPropertyChanged(nameof(WarningHisList));
        }
    }

    /// <summary>设备的故障码表 (随参数一起读取).</summary>
    public MotionHost.Core.DeviceCodes.DeviceCodeTable FaultCodeTable
    {
        // Starts as DeviceCodeTable.Empty and is replaced by ReadParas.
        get => (FaultCodeTable_);
        private set
        {
            if (EqualityComparer<MotionHost.Core.DeviceCodes.DeviceCodeTable>.Default.Equals((FaultCodeTable_), value))
            {
                return;
            }
            FaultCodeTable_ = value;
            OnPropertyChanged(nameof(FaultCodeTable));
        }
    }

    /// <summary>设备的警告码表 (随参数一起读取).</summary>
    public MotionHost.Core.DeviceCodes.DeviceCodeTable WarningCodeTable
    {
        get => (WarningCodeTable_);
        private set
        {
            if (EqualityComparer<MotionHost.Core.DeviceCodes.DeviceCodeTable>.Default.Equals((WarningCodeTable_), value))
            {
                return;
            }
            WarningCodeTable_ = value;
            OnPropertyChanged(nameof(WarningCodeTable));
        }
    }
    /// <summary>
    /// The raw output byte from the device; DOwordString is its text form.
    /// </summary>
    public byte DOword
    {
        get => DOword_;
        private set
        {
            if (DOword_ == value)
            {
                return;
            }
            DOword_ = value;
            OnPropertyChanged(nameof(DOwordString));
            OnPropertyChanged(nameof(DOword));
        }
    }
    public string DOwordString => BinaryCache.GetBinaryString(DOword);

    /// <summary>
    /// The raw input byte from the device, before forced bits are applied.
    /// </summary>
    public byte DIword
    {
        get => DIword_;
        private set
        {
            if (DIword_ == value)
            {
                return;
            }
            DIword_ = value;
            OnPropertyChanged(nameof(DIwordString));
            OnPropertyChanged(nameof(DIword));
        }
    }
    public string DIwordString => BinaryCache.GetBinaryString(DIword);

    // 强制置位的数字输入位.
    private byte _forcedDIword;

    /// <summary>
    /// Private setter; the test hook also writes it.
    /// </summary>
    public uint LastMessageId
    {
        get => LastMessageId_;
        private set
        {
            if (LastMessageId_ == value)
            {
                return;
            }
            LastMessageId_ = value;
            OnPropertyChanged(nameof(LastMessageId));
        }
    }

    // 强制数字输入: 显示的 DI 为强制位与 DIword 的或.
    public bool ForceDI1
    {
        // Reads bit 0 of _forcedDIword; ForceDI2..ForceDI8 map to bits 1..7 in the same way.
        get => IsForcedDI(0);
        set
        {
            // Compares against the getter, so writing the same value again changes nothing and
            // notifies nothing.
            if (ForceDI1 == value)
            {
                return;
            }
            SetForcedDI(0, value);
            OnPropertyChanged(nameof(ForceDI1));
        }
    }
    public bool ForceDI2
    {
        get => IsForcedDI(1);
        set
        {
            if (ForceDI2 == value)
            {
                return;
            }
            SetForcedDI(1, value);
            OnPropertyChanged(nameof(ForceDI2));
        }
    }
    public bool ForceDI3
    {
        get => IsForcedDI(2);
        set
        {
            if (ForceDI3 == value)
            {
                return;
            }
            SetForcedDI(2, value);
            OnPropertyChanged(nameof(ForceDI3));
        }
    }
    public bool ForceDI4
    {
        get => IsForcedDI(3);
        set
        {
            if (ForceDI4 == value)
            {
                return;
            }
            SetForcedDI(3, value);
            OnPropertyChanged(nameof(ForceDI4));
        }
    }
    public bool ForceDI5
    {
        get => IsForcedDI(4);
        set
        {
            if (ForceDI5 == value)
            {
                return;
            }
            SetForcedDI(4, value);
            OnPropertyChanged(nameof(ForceDI5));
        }
    }
    public bool ForceDI6
    {
        get => IsForcedDI(5);
        set
        {
            if (ForceDI6 == value)
            {
                return;
            }
            SetForcedDI(5, value);
            OnPropertyChanged(nameof(ForceDI6));
        }
    }
    public bool ForceDI7
    {
        get => IsForcedDI(6);
        set
        {
            if (ForceDI7 == value)
            {
                return;
            }
            SetForcedDI(6, value);
            OnPropertyChanged(nameof(ForceDI7));
        }
    }
    public bool ForceDI8
    {
        get => IsForcedDI(7);
        set
        {
            if (ForceDI8 == value)
            {
                return;
            }
            SetForcedDI(7, value);
            OnPropertyChanged(nameof(ForceDI8));
        }
    }

    /// <summary>
    /// Bit test on the forced mask; for example, bit 3 tests 0x08.
    /// </summary>
    private bool IsForcedDI(int bit) => (_forcedDIword & (1 << bit)) != 0;

    private void SetForcedDI(int bit, bool on)
    {
        // Sets or clears the force bit, then recomputes the visible input as forced OR actual.
        // Releasing a force on bit 2 leaves DI3 true when DIword has 0x04 set; with DIword 0, DI3
        // turns false.
        var mask = (byte)(1 << bit);
        if (on) _forcedDIword |= mask;
        else _forcedDIword &= (byte)~mask;

        SetDI(bit, on || (DIword & mask) != 0);
    }

    /// <summary>
    /// Bits outside 0..7 fall into the default case and are ignored.
    /// </summary>
    private void SetDI(int bit, bool on)
    {
        switch (bit)
        {
            case 0: DI1 = on; break;
            case 1: DI2 = on; break;
            case 2: DI3 = on; break;
            case 3: DI4 = on; break;
            case 4: DI5 = on; break;
            case 5: DI6 = on; break;
            case 6: DI7 = on; break;
            case 7: DI8 = on; break;
            default: break;
        }
    }

    /// <summary>
    /// DI1..DI8 are the inputs the UI shows. SetDI writes them whenever a force changes, and each
    /// one notifies only when its value flips.
    /// </summary>
    public bool DI1 { get => DI1_; private set { if (DI1_ == value) { return; } DI1_ = value; OnPropertyChanged(nameof(DI1)); }
    }
    public bool DI2 { get => DI2_; private set { if (DI2_ == value) { return; } DI2_ = value; OnPropertyChanged(nameof(DI2)); }
    }
    public bool DI3 { get => DI3_; private set { if (DI3_ == value) { return; } DI3_ = value; OnPropertyChanged(nameof(DI3)); }
    }
    public bool DI4 { get => DI4_; private set { if (DI4_ == value) { return; } DI4_ = value; OnPropertyChanged(nameof(DI4)); }
    }
    public bool DI5 { get => DI5_; private set { if (DI5_ == value) { return; } DI5_ = value; OnPropertyChanged(nameof(DI5)); }
    }
    public bool DI6 { get => DI6_; private set { if (DI6_ == value) { return; } DI6_ = value; OnPropertyChanged(nameof(DI6)); }
    }
    public bool DI7 { get => DI7_; private set { if (DI7_ == value) { return; } DI7_ = value; OnPropertyChanged(nameof(DI7)); }
    }
    public bool DI8 { get => DI8_; private set { if (DI8_ == value) { return; } DI8_ = value; OnPropertyChanged(nameof(DI8)); }
    }
    public bool DO1 { get => DO1_; private set { if (DO1_ == value) { return; } DO1_ = value; OnPropertyChanged(nameof(DO1)); }
    }
    public bool DO2 { get => DO2_; private set { if (DO2_ == value) { return; } DO2_ = value; OnPropertyChanged(nameof(DO2)); }
    }
    public bool DO3 { get => DO3_; private set { if (DO3_ == value) { return; } DO3_ = value; OnPropertyChanged(nameof(DO3)); }
    }
    public bool DO4 { get => DO4_; private set { if (DO4_ == value) { return; } DO4_ = value; OnPropertyChanged(nameof(DO4)); }
    }
    public bool DO5 { get => DO5_; private set { if (DO5_ == value) { return; } DO5_ = value; OnPropertyChanged(nameof(DO5)); }
    }
    public bool DO6 { get => DO6_; private set { if (DO6_ == value) { return; } DO6_ = value; OnPropertyChanged(nameof(DO6)); }
    }
    public bool DO7 { get => DO7_; private set { if (DO7_ == value) { return; } DO7_ = value; OnPropertyChanged(nameof(DO7)); }
    }
    public bool DO8 { get => DO8_; private set { if (DO8_ == value) { return; } DO8_ = value; OnPropertyChanged(nameof(DO8)); }
    }

    // ---------------- 设备身份 ----------------

    public string Version
    {
        get => Version_;
        set
        {
            // Ordinal comparison, so a change in letter case counts as a change.
            if (string.Equals(Version_, value, StringComparison.Ordinal))
            {
                return;
            }
            Version_ = value;
            // The firmware version decides SupportsServoToggle, so that property is announced
            // again.
            OnPropertyChanged(nameof(SupportsServoToggle));
            OnPropertyChanged(nameof(Version));
        }
    }
    public string BuildTime
    {
        get => BuildTime_;
        set
        {
            if (string.Equals(BuildTime_, value, StringComparison.Ordinal))
            {
                return;
            }
            BuildTime_ = value;
            OnPropertyChanged(nameof(BuildTime));
        }
    }
    public string McuID
    {
        get => McuID_;
        set
        {
            if (string.Equals(McuID_, value, StringComparison.Ordinal))
            {
                return;
            }
            McuID_ = value;
            OnPropertyChanged(nameof(McuID));
        }
    }
    public float HomeOffset
    {
        get => HomeOffset_;
        set
        {
            if (HomeOffset_ == value)
            {
                return;
            }
            HomeOffset_ = value;
            OnPropertyChanged(nameof(HomeOffset));
        }
    }
    public float TopOffset
    {
        get => TopOffset_;
        set
        {
            if (TopOffset_ == value)
            {
                return;
            }
            TopOffset_ = value;
            OnPropertyChanged(nameof(TopOffset));
        }
    }
    /// <summary>
    /// Null until ReadParas sets it; an unparseable serial is stored as 0. CheckIpConflict treats
    /// null and 0 alike as unknown.
    /// </summary>
    public uint? SerialNumber
    {
        get => SerialNumber_;
        set
        {
            if (EqualityComparer<uint?>.Default.Equals((SerialNumber_), value))
            {
                return;
            }
            SerialNumber_ = value;
            OnPropertyChanged(nameof(SerialNumber));
        }
    }

    /// <summary>
    /// Values 0 and 1 select the hexapod geometry in ReadParas and in the reachability check; other
    /// values skip both.
    /// </summary>
    public int DeviceType
    {
        get => DeviceType_;
        set
        {
            if (DeviceType_ == value)
            {
                return;
            }
            DeviceType_ = value;
            OnPropertyChanged(nameof(DeviceType));
        }
    }

    public float MaxStroke
    {
        get => MaxStroke_; set
        {
            if (MaxStroke_ == value)
            {
                return;
            }
            MaxStroke_ = value;
            OnPropertyChanged(nameof(MaxStroke));
            // Each actuator gets the same limit. The copy happens only when the value changes, so
            // setting the same value again does not reset an actuator that was changed elsewhere.
            foreach (var item in Actuators)
            {
                item.MaxStroke = value;
            }
        }
    }
    /// <summary>
    /// Pose limits as read from the device. SelfCheckAsync uses them as its probe targets and
    /// travel lengths.
    /// </summary>
    public float MaxRoll { get => MaxRoll_; set { if (MaxRoll_ == value) { return; } MaxRoll_ = value; OnPropertyChanged(nameof(MaxRoll)); } }
    public float MinRoll { get => MinRoll_; set { if (MinRoll_ == value) { return; } MinRoll_ = value; OnPropertyChanged(nameof(MinRoll)); } }
    public float MaxPitch { get => MaxPitch_; set { if (MaxPitch_ == value) { return; } MaxPitch_ = value; OnPropertyChanged(nameof(MaxPitch)); } }
    public float MinPitch { get => MinPitch_; set { if (MinPitch_ == value) { return; } MinPitch_ = value; OnPropertyChanged(nameof(MinPitch)); } }
    public float MaxYaw { get => MaxYaw_; set { if (MaxYaw_ == value) { return; } MaxYaw_ = value; OnPropertyChanged(nameof(MaxYaw)); } }
    public float MinYaw { get => MinYaw_; set { if (MinYaw_ == value) { return; } MinYaw_ = value; OnPropertyChanged(nameof(MinYaw)); } }
    public float MaxSurge { get => MaxSurge_; set { if (MaxSurge_ == value) { return; } MaxSurge_ = value; OnPropertyChanged(nameof(MaxSurge)); } }
    public float MinSurge { get => MinSurge_; set { if (MinSurge_ == value) { return; } MinSurge_ = value; OnPropertyChanged(nameof(MinSurge)); } }
    public float MaxSway { get => MaxSway_; set { if (MaxSway_ == value) { return; } MaxSway_ = value; OnPropertyChanged(nameof(MaxSway)); } }
    public float MinSway { get => MinSway_; set { if (MinSway_ == value) { return; } MinSway_ = value; OnPropertyChanged(nameof(MinSway)); } }
    public float MaxHeave { get => MaxHeave_; set { if (MaxHeave_ == value) { return; } MaxHeave_ = value; OnPropertyChanged(nameof(MaxHeave)); } }
    public float MinHeave { get => MinHeave_; set { if (MinHeave_ == value) { return; } MinHeave_ = value; OnPropertyChanged(nameof(MinHeave)); } }
    public float MaxAngVel { get => MaxAngVel_; set { if (MaxAngVel_ == value) { return; } MaxAngVel_ = value; OnPropertyChanged(nameof(MaxAngVel)); } }
    public float MaxAngAcc { get => MaxAngAcc_; set { if (MaxAngAcc_ == value) { return; } MaxAngAcc_ = value; OnPropertyChanged(nameof(MaxAngAcc)); } }
    public float MaxLinearVel { get => MaxLinearVel_; set { if (MaxLinearVel_ == value) { return; } MaxLinearVel_ = value; OnPropertyChanged(nameof(MaxLinearVel)); } }
    public float MaxLinearAcc { get => MaxLinearAcc_; set { if (MaxLinearAcc_ == value) { return; } MaxLinearAcc_ = value; OnPropertyChanged(nameof(MaxLinearAcc)); } }
    /// <summary>
    /// Same propagation to every actuator as MaxStroke.
    /// </summary>
    public float MaxStrokeVel
    {
        get => MaxStrokeVel_;
        set
        {
            if (MaxStrokeVel_ == value)
            {
                return;
            }
            MaxStrokeVel_ = value;
            OnPropertyChanged(nameof(MaxStrokeVel));
            foreach (var item in Actuators)
            {
                item.MaxStrokeVel = value;
            }
        }
    }
    public float MaxStrokeAcc { get => MaxStrokeAcc_; set { if (MaxStrokeAcc_ == value) { return; } MaxStrokeAcc_ = value; OnPropertyChanged(nameof(MaxStrokeAcc)); } }

    /// <summary>是否为动态会话 (本机端口由系统分配, 接收任意来源的包).</summary>
    public bool DynamicSession
    {
        // Set by Connect from the connection info; it switches each link to receive from any
        // source.
        get => DynamicSession_;
        private set
        {
            if (DynamicSession_ == value)
            {
                return;
            }
            DynamicSession_ = value;
            OnPropertyChanged(nameof(DynamicSession));
        }
    }

    /// <summary>动态会话的本机端口; 连上后为实际绑定端口.</summary>
    public int DynamicSessionLocalPort
    {
        // 0 until the first dynamic open. UdpMain_Opened then stores the port the system assigned,
        // and Connect reuses it.
        get => DynamicSessionLocalPort_;
        set
        {
            if (DynamicSessionLocalPort_ == value)
            {
                return;
            }
            DynamicSessionLocalPort_ = value;
            OnPropertyChanged(nameof(DynamicSessionLocalPort));
        }
    }

    // ---------------- 连接与链路 ----------------

    public string HostIP
    {
        get => HostIP_;
        set
        {
            // TftpLocalEndPoint is computed from HostIP, so its change is announced here.
            if (string.Equals(HostIP_, value, StringComparison.Ordinal))
            {
                return;
            }
            HostIP_ = value;
            OnPropertyChanged(nameof(TftpLocalEndPoint));
            OnPropertyChanged(nameof(HostIP));
        }
    }
    public int HostPort
    {
        get => HostPort_;
        set
        {
            if (HostPort_ == value)
            {
                return;
            }
            HostPort_ = value;
            OnPropertyChanged(nameof(HostPort));
        }
    }

    /// <summary>
    /// TFTP binds to the host address with port 0, so the system picks a free port. A HostIP that
    /// does not parse falls back to IPAddress.Any.
    /// </summary>
    public IPEndPoint TftpLocalEndPoint => new(IPAddress.TryParse(HostIP, out var ip) ? ip : IPAddress.Any, 0);

    public string MotionBaseIP
    {
        get => MotionBaseIP_;
        set
        {
            if (string.Equals(MotionBaseIP_, value, StringComparison.Ordinal))
            {
                return;
            }
            MotionBaseIP_ = value;
            OnPropertyChanged(nameof(MotionBaseIP));
        }
    }
    public int MotionBasePort
    {
        get => MotionBasePort_;
        set
        {
            if (MotionBasePort_ == value)
            {
                return;
            }
            MotionBasePort_ = value;
            OnPropertyChanged(nameof(MotionBasePort));
        }
    }

    public uint ReceiveCount
    {
        get => ReceiveCount_;
        private set
        {
            if (ReceiveCount_ == value)
            {
                return;
            }
            ReceiveCount_ = value;
            OnPropertyChanged(nameof(ReceiveCount));
        }
    }
    /// <summary>
    /// True from Connect until the parameter read succeeds or fails, the link drops, or Disconnect
    /// runs.
    /// </summary>
    public bool IsConnecting
    {
        get => IsConnecting_;
        private set
        {
            if (IsConnecting_ == value)
            {
                return;
            }
            IsConnecting_ = value;
            OnPropertyChanged(nameof(IsConnecting));
        }
    }
    /// <summary>
    /// Checked by the public command methods before they send. It turns true only after parameters
    /// were read, or at once when reading is switched off, not when the first packet arrives.
    /// </summary>
    public bool IsConnected
    {
        get => IsConnected_;
        private set
        {
            if (IsConnected_ == value)
            {
                return;
            }
            IsConnected_ = value;
            // Every derived property that tests IsConnected is refreshed before IsConnected itself
            // is announced.
            OnPropertyChanged(nameof(IsDeviceWriteAllowed));
            OnPropertyChanged(nameof(SupportsServoToggle));
            OnPropertyChanged(nameof(CanEnterMaintenanceMode));
            OnPropertyChanged(nameof(CanRestartController));
            OnPropertyChanged(nameof(IsAutonomousPlaybackRunning));
            OnPropertyChanged(nameof(CanStopAutonomousPlayback));
            OnPropertyChanged(nameof(IsConnected));
        }
    }
    /// <summary>
    /// Read live from the main client; UdpMain_IsPortInUseChanged announces changes.
    /// </summary>
    public bool IsPortInUse => _udpMain.IsPortInUse;

    /// <summary>主链路实际生效的接收缓冲大小.</summary>
    public int UdpActualReceiveBufferSize => _udpMain.ActualReceiveBufferSize;
    public string UdpErrorMessage => _udpMain.ErrorMessage;
    public bool IsUdpWorking => _udpMain.IsWorking;
    public bool IsUdpOpened => _udpMain.IsOpened;
    public IPEndPoint UdpLocalEndPoint => _udpMain.EndPoint;
    public ulong UdpReceiveCount => _udpMain.ReceiveCount;

    /// <summary>
    /// Disconnect runs first, so the disconnect request is sent while the main link still exists.
    /// _udpMonitor is disposed here along with the three connection links.
    /// </summary>
    public void Dispose()
    {
        Disconnect();
        _udpMain.Dispose();
        _udpPrint.Dispose();
        _udpMonitor.Dispose();
        _udpSetting.Dispose();
    }

    /// <summary>
    /// The print and settings links need no handling for open, connect, error or disconnect events;
    /// only their data handlers do work.
    /// </summary>
    private void UdpPrint_Opened(object sender, EventArgs e)
    {

    }

    private void UdpPrint_Connected(object sender, System.ReadOnlyMemory<byte> e)
    {

    }

    private void UdpPrint_DataReceived(object sender, ReceivedInfo e)
    {
        // Print packets are decoded as ASCII; bytes above 127 become question marks.
        string msg = Encoding.ASCII.GetString(e.Data.Span);
        if (!msg.StartsWith("#"))//# 开头的报文是设备内部使用的, 不给显示层看
        {
            LogDeviceDiagnostic(msg);
            PrintMessageReceived?.Invoke(this, msg);
        }
    }

    /// <summary>把设备打印的 TFTP 与回放文件相关消息记进运行日志.</summary>
    private static void LogDeviceDiagnostic(string message)
    {
        // Only lines that start with TFTP in any letter case, or that contain Playback file
        // closed, are written to the log. Other printed text reaches PrintMessageReceived only.
        var text = message.Trim();
        if (text.StartsWith("TFTP", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("Playback file closed", StringComparison.OrdinalIgnoreCase))
        {
            Serilog.Log.Information("Device diagnostic: {Message}", text);
        }
    }

    private void UdpPrint_Disconnected(object sender, EventArgs e)
    {

    }

    private void UdpPrint_ErrorChanged(object sender, string e)
    {

    }

    private void UdpSetting_Opened(object sender, EventArgs e)
    {

    }

    private void UdpSetting_Connected(object sender, System.ReadOnlyMemory<byte> e)
    {

    }

    private void UdpSetting_DataReceived(object sender, ReceivedInfo e)
    {
        // Only 16-byte packets are treated as SDO replies; packets of any other length on the
        // settings port are dropped.
        if (e.Data.Length == 16)
        {
            SDOApkReceived(e);
        }
    }

    private void UdpSetting_ErrorChanged(object sender, string e)
    {

    }

    private void UdpSetting_Disconnected(object sender, EventArgs e)
    {

    }

    // ---------------- 参数配置 ----------------

    public SDO SDO { get; } = new SDO();

    /// <summary>读 SDO: NodeID 为 0 时依次读节点 1..6, 每个间隔 100ms.</summary>
    public void ReadSdo(ushort NodeID, ushort SubIndex, string Index)
    {
        // NodeID 0 addresses nodes 1..6 one after another. The Thread.Sleep after each node blocks
        // the caller for about 600 ms in total.
        if (NodeID == 0)
        {
            for (ushort i = 1; i < 7; i++)
            {
                // Index is hex text without a prefix, so 6064 parses to 0x6064. Invalid text
                // throws FormatException before anything is sent for that node.
                var msg = new SDOMessageStruct
                {
                    NodeID = i,
                    Ccd = 64,
                    Index = ushort.Parse(Index, System.Globalization.NumberStyles.HexNumber),
                    SubIndex = SubIndex
                };
                _udpSetting.SendData(msg.StructToBytesSpan());
                System.Threading.Thread.Sleep(100);
            }
        }
        else
        {
            var msg = new SDOMessageStruct
            {
                NodeID = NodeID,
                Ccd = 64,
                Index = ushort.Parse(Index, System.Globalization.NumberStyles.HexNumber),
                SubIndex = SubIndex
            };
            _udpSetting.SendData(msg.StructToBytesSpan());
        }
    }

    /// <summary>写 SDO: CcdIndex 选择写入命令字; NodeID 为 0 时依次写节点 1..6.</summary>
    public void WriteSdo(ushort NodeID, ushort SubIndex, string Index, ushort CcdIndex, uint DataIn)
    {
        // CcdIndex 0, 1 or 2 selects the command byte from this table. Any other value throws
        // IndexOutOfRangeException when the first message is built, after SDO.CcdIndex has already
        // been stored.
        ushort[] _Ccd = new ushort[] { 0x2F, 0x2B, 0x23 };
        this.SDO.CcdIndex = CcdIndex;
        if (NodeID == 0)
        {
            for (ushort i = 1; i < 7; i++)
            {
                var msg = new SDOMessageStruct
                {
                    NodeID = i,
                    Ccd = _Ccd[CcdIndex],
                    Index = ushort.Parse(Index, System.Globalization.NumberStyles.HexNumber),
                    SubIndex = SubIndex,
                    Data = DataIn
                };
                _udpSetting.SendData(msg.StructToBytesSpan());
                System.Threading.Thread.Sleep(100);
            }
        }
        else
        {
            var msg = new SDOMessageStruct
            {
                NodeID = NodeID,
                Ccd = _Ccd[CcdIndex],
                Index = ushort.Parse(Index, System.Globalization.NumberStyles.HexNumber),
                SubIndex = SubIndex,
                Data = DataIn
            };
            _udpSetting.SendData(msg.StructToBytesSpan());
            // Only the single-node write clears SDO.CanWrite; the broadcast path leaves it
            // unchanged.
            this.SDO.CanWrite = false;
        }
    }

    private void SDOApkReceived(ReceivedInfo e)
    {
        // Hands the raw 16-byte reply to the SDO model, which decodes it.
        this.SDO.DataReceived(e.Data);
    }
}
