/*
 * Declares the root of the class: the controller-type and TFTP-port settings, the communication
 * interval, the events raised toward the UI, the one-time Start that attaches the UDP handlers,
 * and internal test hooks that set private state or drive private handlers directly. Start must
 * run before Connect, so that the link events are handled.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using ValteNo.CommonModule;
using MathNet.Numerics.LinearAlgebra.Single;
using MathNet.Numerics;
using static MotionHost.Core.kinematic.StewartKinematicV2;
using MotionHost.Core.Enums;
using MotionHost.Core.DataStruct;
using Constant = MotionHost.Core.Constant;
using MotionHost.Core.Diagnostics;
using MotionHost.Core.kinematic;
using System.Text.Json;

namespace MotionHost.Core;

/// <summary>
/// 运动平台设备模型: 管理与设备的 UDP 链路、状态字、设备参数与各类运动指令, 是界面与设备之间的枢纽.
/// </summary>
public partial class MotionBase : ViewModelBase, IDisposable
{
    private MotionControllerTypes MotionControllerType_;

    private int TFTPPort_;

    /// <summary>
    /// Set by the first Start, so later calls return without doing anything.
    /// </summary>
    private bool _started;

    /// <summary>
    /// When set, UdpSend passes each packet to it just before writing it.
    /// </summary>
    private Action<MotionHost.Core.DataStruct.HostToMotion> _testOnUdpSend;

    /// <summary>通信周期 (秒).</summary>
    private const float NetInterval = 0.01f;

    /// <summary>
    /// Invoked by Reset before its packet is written.
    /// </summary>
    internal Action Test_OnReset;

    /// <summary>
    /// Fourth client, disposed in Dispose; InitUdp attaches no handlers to it.
    /// </summary>
    private readonly AutoUdpClient _udpMonitor = new AutoUdpClient { Name = "MotionBase_udpMonitor" };

    /// <summary>最近一次主链路收包的时刻 (Stopwatch 刻度, 0 = 还没收过).</summary>
    private long _lastPacketTicks;

    private string HostIP_ = "";

    private int HostPort_;

    private bool IsConnected_;

    /// <summary>
    /// ConfigsError carries parameter-read failures and circuit-open messages, and Frozen fires on
    /// each change into STATE_Frozen.
    /// </summary>
    public event EventHandler M2HReceived;
    public event EventHandler<Exception> ConfigsError;
    public event EventHandler Frozen;

    public MotionControllerTypes MotionControllerType
    {
        get => MotionControllerType_;
        set
        {
            if (MotionControllerType_ == value)
            {
                return;
            }
            MotionControllerType_ = value;
            // IsDeviceWriteAllowed and SupportsServoToggle both depend on the controller type.
            OnPropertyChanged(nameof(IsDeviceWriteAllowed));
            OnPropertyChanged(nameof(SupportsServoToggle));
            OnPropertyChanged(nameof(MotionControllerType));
        }
    }

    public int TFTPPort
    {
        get => TFTPPort_;
        set
        {
            if (TFTPPort_ == value)
            {
                return;
            }
            TFTPPort_ = value;
            OnPropertyChanged(nameof(TFTPPort));
        }
    }

    /// <summary>
    /// Does nothing; the links are wired by Start and opened by Connect.
    /// </summary>
    public MotionBase()
    {
    }

    /// <summary>挂上各 UDP 端口的事件; 只执行一次.</summary>
    public void Start()
    {
        // Makes Start idempotent: subscribing twice would run every handler twice per event.
        if (_started)
        {
            return;
        }
        _started = true;
        InitUdp();
    }

    // ---------------- 测试钩子 ----------------

    internal void Test_SetStatusWord(eState v) => StatusWord = v;

    internal void Test_SetIsConnected(bool v) => IsConnected = v;

    internal void Test_SetIsStatusWordValid(bool v) => IsStatusWordValid = v;

    internal void Test_SetIsConnecting(bool v) => IsConnecting = v;

    internal void Test_SetIsSelfChecking(bool v) => IsSelfChecking = v;

    internal void Test_SetErrorCode(uint v) => ErrorCode = v;

    internal void Test_SetWarningCode(uint v) => WarningCode = v;

    internal void Test_SetMotionState(eSubState v) => MotionState = v;

    internal void Test_SetDI2(bool v) => DI2 = v;

    internal void Test_SetIOwords(byte di, byte dout)
    {
        DIword = di;
        DOword = dout;
    }

    internal void Test_SetLastMessageId(uint v) => LastMessageId = v;

    internal void Test_SetDynamicSession(bool v) => DynamicSession = v;

    internal void Test_InitBottomPose() => InitBottomPose();

    internal void Test_SetCodeTables(MotionHost.Core.DeviceCodes.DeviceCodeTable faults, MotionHost.Core.DeviceCodes.DeviceCodeTable warnings)
    {
        FaultCodeTable = faults;
        WarningCodeTable = warnings;
    }

    internal void Test_RaiseM2HReceived() => M2HReceived?.Invoke(this, EventArgs.Empty);

    internal void Test_CheckIpConflict(ReadOnlySpan<byte> packet) => CheckIpConflict(packet);

    /// <summary>
    /// Pushes the bytes through the full receive path, including the gap and IP-conflict checks.
    /// </summary>
    internal void Test_ReceivePacket(byte[] packet) => UdpMain_DataReceived(this, new ReceivedInfo { Data = packet });

    internal void Test_SendDaTa() => SendDaTa();

    internal void Test_RaiseFrozen() => Frozen?.Invoke(this, EventArgs.Empty);

    internal void Test_RaiseConfigsError(Exception e) => ConfigsError?.Invoke(this, e);

    internal Action<MotionHost.Core.DataStruct.HostToMotion> Test_OnUdpSend
    {
        get => _testOnUdpSend;
        set
        {
            // Delegates are compared with object.Equals, so the same method on the same target
            // counts as unchanged.
            if (object.Equals(Test_OnUdpSend, value))
            {
                return;
            }
            _testOnUdpSend = value;
            OnPropertyChanged(nameof(Test_OnUdpSend));
        }
    }
}
