/*
 * Manages the three UDP links to the controller (the main command and status link, the print text
 * link and the settings link) and the work around each connection. Connect configures and restarts
 * all three links. When the main link opens, a connect request goes out; the first packet that
 * comes back starts a background parameter read. Failed reads back off exponentially, and repeated
 * device refusals stop automatic reconnecting. Every main-link packet passes through gap
 * diagnostics and an IP-conflict check, and it reaches Received only once IsConnected is true. A
 * disconnect clears the per-connection diagnostic and maintenance state.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using MathNet.Numerics.LinearAlgebra.Single;
using ValteNo.CommonModule;
using MotionHost.Core.DataStruct;
using MotionHost.Core.Diagnostics;
using MotionHost.Core.Enums;
using static MotionHost.Core.kinematic.StewartKinematicV2;

namespace MotionHost.Core;

// 连接与链路诊断: 三个端口的建立/复位, 连接后读参数, 收包间隙与 IP 冲突检测.
public partial class MotionBase
{
    /// <summary>
    /// Main link: HostToMotion commands go out and status packets come in. A 1 MB receive buffer is
    /// requested, and the size actually granted is exposed as UdpActualReceiveBufferSize.
    /// </summary>
    private readonly AutoUdpClient _udpMain = new AutoUdpClient { Name = "Motion_udpMain", ReceiveBufferSize = 1024 * 1024 };
    /// <summary>
    /// Milliseconds between the last two main-link packets, or -1 while only one packet has been
    /// seen.
    /// </summary>
    private double _lastPacketGapMs = -1;

    /// <summary>收包链路诊断计数器 (丢包/慢帧); 连接断开时会清零.</summary>
    public ReceiveDiagnostics ReceiveDiagnostics { get; } = new ReceiveDiagnostics();

    /// <summary>主机链路事件日志 (连接/断链/收包间隙/慢帧).</summary>
    public LinkEventLog LinkEvents { get; } = new LinkEventLog();

    private readonly AutoUdpClient _udpPrint = new AutoUdpClient { Name = "Motion_udpPrint" };
    /// <summary>
    /// Settings link. DisconnectWhenTimeout is off, so a silent settings port does not tear this
    /// link down.
    /// </summary>
    private readonly AutoUdpClient _udpSetting = new AutoUdpClient { Name = "Motion_udpSetting", DisconnectWhenTimeout = false };

    /// <summary>
    /// Reader chosen by ReadParas for the current controller type. It is kept after the read so
    /// HandleReadParasFailure can inspect its DeviceError and its ReadingFile.
    /// </summary>
    private IBaseParasReader _baseParasReader;

    public event EventHandler<string> PrintMessageReceived;

    /// <summary>
    /// Wires the handlers of all three links. Start calls this once, and it must run before
    /// Connect; otherwise this class does not react to the links' open, connect and data events.
    /// </summary>
    private void InitUdp()
    {
        _udpMain.Opened += UdpMain_Opened;
        _udpMain.Connected += UdpMain_Connected;
        _udpMain.DataReceived += UdpMain_DataReceived;
        _udpMain.ErrorChanged += UdpMain_ErrorChanged;
        _udpMain.Disconnected += UdpMain_Disconnected;
        _udpMain.IsPortInUseChanged += UdpMain_IsPortInUseChanged;

        _udpPrint.Opened += UdpPrint_Opened;
        _udpPrint.Connected += UdpPrint_Connected;
        _udpPrint.DataReceived += UdpPrint_DataReceived;
        _udpPrint.ErrorChanged += UdpPrint_ErrorChanged;
        _udpPrint.Disconnected += UdpPrint_Disconnected;

        _udpSetting.Opened += UdpSetting_Opened;
        _udpSetting.Connected += UdpSetting_Connected;
        _udpSetting.DataReceived += UdpSetting_DataReceived;
        _udpSetting.ErrorChanged += UdpSetting_ErrorChanged;
        _udpSetting.Disconnected += UdpSetting_Disconnected;
    }

    /// <summary>
    /// Copies the endpoint settings from deviceConnectionInfo into the observable properties, then
    /// runs the parameterless Connect, which reads them back from those properties.
    /// </summary>
    public void Connect(IDeviceConnectionInfo deviceConnectionInfo)
    {
        IsConnecting = true;
        DynamicSession = deviceConnectionInfo.DynamicSession;
        if (deviceConnectionInfo.DynamicSession)
        {
            // 动态会话: 监听所有地址, 本机端口沿用上次系统分配的端口 (首次为 0, 由系统分配).
            HostIP = "0.0.0.0";
            HostPort = DynamicSessionLocalPort;
        }
        else
        {
            HostIP = deviceConnectionInfo.HostIP;
            HostPort = deviceConnectionInfo.HostPort;
        }
        MotionBaseIP = deviceConnectionInfo.MotionBaseIP;
        MotionBasePort = deviceConnectionInfo.MotionBasePort;
        MotionControllerType = deviceConnectionInfo.MotionControllerType;
        TFTPPort = deviceConnectionInfo.TFTPPort;
        Connect();
    }

    /// <summary>
    /// Restarts all three links from the current properties; each one is disconnected, reconfigured
    /// and told to keep trying to connect. Resetting the failure counters and the circuit flag here
    /// makes a manual Connect the way out of the state where automatic reconnect was stopped.
    /// IPAddress.Parse throws FormatException for malformed address text, and links after the
    /// failing line are then left as they were.
    /// </summary>
    public void Connect()
    {
        IsConnecting = true;
        ResetReadParasFailureState();
        //先关闭
        _udpMain.Disconnect();
        // In a dynamic session, each link accepts packets from any source address.
        _udpMain.ReceiveFromAnySource = DynamicSession;
        _udpMain.LocalIp = IPAddress.Parse(HostIP);
        _udpMain.LocalPort = HostPort;
        _udpMain.RemoteIp = IPAddress.Parse(MotionBaseIP);
        _udpMain.RemotePort = MotionBasePort;
        //再连接
        _udpMain.StartTryingConnect();

        //先关闭
        _udpPrint.Disconnect();
        _udpPrint.ReceiveFromAnySource = DynamicSession;
        _udpPrint.LocalIp = IPAddress.Parse(HostIP);
        // The print and settings links use fixed port constants; only the main link follows
        // HostPort and MotionBasePort.
        _udpPrint.LocalPort = Constant.HostPrintPort;
        _udpPrint.RemoteIp = IPAddress.Parse(MotionBaseIP);
        _udpPrint.RemotePort = Constant.MotionPrintPort;
        //再连接
        _udpPrint.StartTryingConnect();

        //先关闭
        _udpSetting.Disconnect();
        _udpSetting.ReceiveFromAnySource = DynamicSession;
        _udpSetting.LocalIp = IPAddress.Parse(HostIP);
        _udpSetting.LocalPort = Constant.CfgLocalPort;
        _udpSetting.RemoteIp = IPAddress.Parse(MotionBaseIP);
        _udpSetting.RemotePort = Constant.CfgRemotePort;
        //再连接
        _udpSetting.StartTryingConnect();
    }

    /// <summary>
    /// Stops any maintenance jog, sending its stop packet while the link is still up, then tells
    /// the device the host is leaving and closes all three links. The disconnect request is written
    /// straight to _udpMain rather than through UdpSend, so it gets no command id and is not
    /// filtered by the interlock.
    /// </summary>
    public void Disconnect()
    {
        StopMaintenanceJog(true);
        _udpMain.SendData(new HostToMotion
        {
            MessageID = eMessageID.msgid_disconnect_request
        }.StructToBytes());
        _udpMain.Disconnect();
        _udpPrint.Disconnect();
        _udpSetting.Disconnect();
        IsConnecting = false;
    }

    /// <summary>
    /// On the first open of a dynamic session, records the port the operating system assigned, so
    /// later reconnects bind the same port. The zero check keeps a port recorded earlier. Every
    /// open then sends a connect request.
    /// </summary>
    private void UdpMain_Opened(object sender, EventArgs e)
    {
        if (DynamicSession && DynamicSessionLocalPort == 0 && _udpMain.EndPoint is IPEndPoint local && local.Port > 0)
        {
            DynamicSessionLocalPort = local.Port;
            HostPort = local.Port;
            // OS 分配的实际本机端口: 写回本机端点, 让显示与使用一致.
            _udpMain.LocalPort = local.Port;
        }

        SendConnectRequest();
    }

    /// <summary>
    /// Unnumbered request written directly on the main link. The first packet that comes back is
    /// handled by UdpMain_Connected.
    /// </summary>
    public void SendConnectRequest()
    {
        _udpMain.SendData(new HostToMotion
        {
            MessageID = eMessageID.msgid_connect_request
        }.StructToBytes());
    }

    /// <summary>
    /// Defaults to true, so parameters are read on every connect unless this is switched off.
    /// </summary>
    private bool ReadParasWhenConnected_ = true;

    /// <summary>连上之后是否要从设备读参数, 调试时可设置为 false.</summary>
    public bool ReadParasWhenConnected
    {
        get => ReadParasWhenConnected_;
        set
        {
            if (ReadParasWhenConnected_ == value)
            {
                return;
            }
            ReadParasWhenConnected_ = value;
            OnPropertyChanged(nameof(ReadParasWhenConnected));
        }
    }

    /// <summary>防止读参数重入.</summary>
    private int _readParasRunning;
    /// <summary>
    /// Incremented only in HandleReadParasFailure. GetReadParasBackoff turns this count into the
    /// delay before the next attempt.
    /// </summary>
    private int _consecutiveReadParasFailures;
    private int _consecutivePersistentTftpFailures;//设备拒绝读取参数文件的次数
    /// <summary>
    /// Written by the background reader and read by the Connected handler. Once true, Connected
    /// events no longer start a read until Connect resets the failure state.
    /// </summary>
    private volatile bool _readParasCircuitOpen;//停止自动重连的标志
    /// <summary>
    /// Three refusals in a row that the TFTP reader classes as persistent open the circuit. A
    /// failure of any other kind resets that streak.
    /// </summary>
    private const int TftpPersistentFailureThreshold = 3;//设备拒绝读取参数文件的次数
    /// <summary>
    /// Upper bound for the exponential delay between read attempts.
    /// </summary>
    private static readonly TimeSpan MaxReadParasBackoff = TimeSpan.FromSeconds(10);

    /// <summary>回到"尚未读到参数、也未停止自动重连"时的状态.</summary>
    private void ResetReadParasFailureState()
    {
        _consecutiveReadParasFailures = 0;
        _consecutivePersistentTftpFailures = 0;
        _readParasCircuitOpen = false;
    }

    /// <summary>
    /// Runs when the main link receives its first packet. With ReadParasWhenConnected off, the
    /// device is marked connected at once. With the circuit open, nothing happens and IsConnecting
    /// keeps its value. Otherwise exactly one background read starts; a Connected event arriving
    /// while a read is running is dropped by the CompareExchange guard.
    /// </summary>
    private void UdpMain_Connected(object sender, ReadOnlyMemory<byte> e)
    {
        Serilog.Log.Information(
            "MotionBase 收到首包: ReadParasWhenConnected={ReadParas} 熔断={CircuitOpen} 线程池排队延迟 {PoolLatency:0}ms",
            ReadParasWhenConnected, _readParasCircuitOpen, ThreadPoolLatencyMonitor.Default.LastLatencyMs);
        LinkEvents.Add(new LinkEvent(LinkEventKind.Connected,
            DiagnosticText.Get("LangResDiagEvtConnected", "主链路收到首包"), null, LinkFaultSide.Unknown));

        if (!ReadParasWhenConnected)
        {
            IsConnecting = false;
            IsConnected = true;
            return;
        }

        if (_readParasCircuitOpen)
        {
            return;
        }

        // Atomically claims the flag by changing it from 0 to 1. The finally block of the
        // background reader releases it again, even after an exception.
        if (Interlocked.CompareExchange(ref _readParasRunning, 1, 0) != 0)
        {
            Serilog.Log.Information("ReadParas is already in progress; ignoring this Connected event");
            return;
        }
        // Runs on the thread pool because the backoff uses Thread.Sleep and ReadDeviceConfigs is a
        // synchronous call.
        Task.Run(ReadParasOnBackgroundThread);
    }

    /// <summary>
    /// 在后台线程读取设备参数; 之前失败过时先按退避时间等待.
    /// </summary>
    private void ReadParasOnBackgroundThread()
    {
        try
        {
            // Worked example: after one failure the wait is 1 s, then 2, 4 and 8 s; from the fifth
            // failure on it stays at the 10 s cap.
            var delay = GetReadParasBackoff();
            if (delay > TimeSpan.Zero)
            {
                Serilog.Log.Information("Backing off {Seconds:0.#}s before retrying to read parameters (failure #{Count})",
                    delay.TotalSeconds, _consecutiveReadParasFailures);
                Thread.Sleep(delay);
                // If the link dropped during the sleep, the method gives up without reading and
                // without counting a failure.
                if (!_udpMain.IsWorking)
                {
                    return;
                }
            }

            var startTicks = Stopwatch.GetTimestamp();
            // ReadParas returns false only when the link stopped working during the read. That
            // path neither counts a failure nor marks the device connected, and IsConnecting keeps
            // its value.
            var success = ReadParas();
            var elapsedMs = (Stopwatch.GetTimestamp() - startTicks) * 1000.0 / Stopwatch.Frequency;
            Serilog.Log.Information("MotionBase ReadParas {Result}, 耗时 {Elapsed:0}ms", success ? "成功" : "失败", elapsedMs);
            if (!success)
            {
                return;
            }

            // On success, both failure counters are cleared before IsConnected turns on.
            ResetReadParasFailureState();
            IsConnecting = false;
            IsConnected = true;
        }
        catch (Exception ex)
        {
            // Exceptions from the reader, or from applying the parameters, end up here and feed
            // the backoff and the circuit breaker.
            HandleReadParasFailure(ex);
        }
        finally
        {
            // Released in finally so the next Connected event can start another read.
            Volatile.Write(ref _readParasRunning, 0);
        }
    }

    /// <summary>
    /// Computes the delay as 2^(failures-1) seconds, capped at MaxReadParasBackoff; the delay is
    /// zero when no failure has been counted.
    /// </summary>
    private TimeSpan GetReadParasBackoff()
    {
        var failures = _consecutiveReadParasFailures;
        if (failures <= 0)
        {
            return TimeSpan.Zero;
        }

        return TimeSpan.FromSeconds(Math.Min(Math.Pow(2, failures - 1), MaxReadParasBackoff.TotalSeconds));
    }

    /// <summary>
    /// Ends the connecting state, then counts the failure only if the link is still working. A
    /// persistent TFTP refusal extends its own streak; at the threshold it opens the circuit,
    /// reports a localized message through ConfigsError and disconnects. Any other failure resets
    /// that streak. The exception is then reported as is for TFTP-based controllers, or wrapped
    /// with the file being read for TwinCat.
    /// </summary>
    private void HandleReadParasFailure(Exception exception)
    {
        IsConnecting = false;
        // A failure after the link went down is not counted, so the backoff reflects only failures
        // that happened while the device was reachable.
        if (!_udpMain.IsWorking)
        {
            return;
        }

        _consecutiveReadParasFailures++;
        // Only the TFTP reader has a DeviceError. With the TwinCat reader the value is null, and
        // the persistent streak is reset.
        var deviceError = (_baseParasReader as TFTPBaseParasReader)?.DeviceError;
        if (deviceError?.IsPersistentDeviceFault is true)
        {
            _consecutivePersistentTftpFailures++;
            if (_consecutivePersistentTftpFailures >= TftpPersistentFailureThreshold)
            {
                _readParasCircuitOpen = true;
                Serilog.Log.Error(exception,
                    "Device {Ip} kept refusing to serve the parameter files {Count} times in a row " +
                    "(kind={Kind}, device said: {DeviceError}); stopping automatic reconnect",
                    MotionBaseIP, _consecutivePersistentTftpFailures, deviceError.Kind, deviceError.DeviceText);
                ConfigsError?.Invoke(this, new ApplicationException(BuildCircuitOpenMessage(deviceError)));
                // After Disconnect the links are closed, so no further Connected event arrives
                // until something calls Connect again.
                Disconnect();
                return;
            }
        }
        else
        {
            _consecutivePersistentTftpFailures = 0;
        }

        // ConfigsError is skipped only while no reader has been created yet. If the switch in
        // ReadParas throws, the reader from an earlier attempt is still stored here.
        if (_baseParasReader is not null)
        {
            if (MotionControllerType is MotionControllerTypes.STM32
                or MotionControllerTypes.CODESYS or MotionControllerTypes.Emulator)
            {
                ConfigsError?.Invoke(this, exception);
            }
            else if (MotionControllerType == MotionControllerTypes.TwinCat)
            {
                ConfigsError?.Invoke(this, new ReadParametersViaAdsException(_baseParasReader.ReadingFile, exception));
            }
        }

        Serilog.Log.Error(exception, "An error occurred while reading parameters after the device was connected");
    }

    /// <summary>
    /// Builds the circuit-open text from localized resources, falling back to built-in Chinese text
    /// when a resource is missing. It substitutes {ip} and {detail}, and the headline for
    /// SourceNotAuthorized differs from the one for other kinds.
    /// </summary>
    private string BuildCircuitOpenMessage(DeviceTftpError deviceError)
    {
        var headlineKey = deviceError.Kind == DeviceTftpErrorKind.SourceNotAuthorized
            ? "LangResTftpServiceNotAuthorized" : "LangResTftpServiceUnavailable";
        var headline = (ResourcesProvider.GetResource?.Invoke(headlineKey) as string
                        ?? "设备 {ip} 连续拒绝读取参数, 已停止自动重连。")
            .Replace("{ip}", MotionBaseIP);
        var detailFormat = ResourcesProvider.GetResource?.Invoke("LangResTftpDeviceSaid") as string ?? "设备返回: {detail}";
        return $"{headline}{Environment.NewLine}{detailFormat.Replace("{detail}", deviceError.DeviceText)}";
    }

    /// <summary>从设备端读取参数</summary>
    private bool ReadParas()
    {
        // Picks a reader by controller type: TFTP for STM32, CODESYS and the emulator, a UDP
        // reader for TwinCat, and NotSupportedException for anything else. The new reader replaces
        // the stored one before the read begins.
        _baseParasReader = MotionControllerType switch
        {
            MotionControllerTypes.STM32 => new TFTPBaseParasReader(TFTPPort, TftpLocalEndPoint),
            MotionControllerTypes.CODESYS => new TFTPBaseParasReader(TFTPPort, TftpLocalEndPoint),
            MotionControllerTypes.Emulator => new TFTPBaseParasReader(TFTPPort, TftpLocalEndPoint),
            MotionControllerTypes.TwinCat => new UdpParasReader(),
            _ => throw new NotSupportedException($"Unsupported motion controller type: {MotionControllerType}"),
        };
        // Synchronous read of the whole device configuration; exceptions propagate to the
        // background thread's catch block.
        var baseParas = _baseParasReader.ReadDeviceConfigs(MotionBaseIP);
        // If the link died during the read, the method returns false before any property is
        // overwritten, so the previous values remain.
        if (!_udpMain.IsWorking)
        {
            return false;
        }

        // Each setter below raises its own change notification, so listeners see the values arrive
        // one at a time, not as one update.
        Version = baseParas.Version;
        BuildTime = baseParas.BuildTime;
        McuID = baseParas.McuID;
        FaultCodeTable = baseParas.FaultCodes;
        WarningCodeTable = baseParas.WarningCodes;
        HomeOffset = baseParas.HomeOffset;
        TopOffset = baseParas.TopOffset;
        // A serial that is not plain unsigned integer text becomes 0. CheckIpConflict treats 0 as
        // unknown and then uses the first serial seen on the wire.
        SerialNumber = uint.TryParse(baseParas.SerialNumber, out var serial) ? serial : 0;
        MaxRoll = baseParas.MaxRoll;
        MinRoll = baseParas.MinRoll;
        MaxPitch = baseParas.MaxPitch;
        MinPitch = baseParas.MinPitch;
        MaxYaw = baseParas.MaxYaw;
        MinYaw = baseParas.MinYaw;
        MaxSurge = baseParas.MaxSurge;
        MinSurge = baseParas.MinSurge;
        MaxSway = baseParas.MaxSway;
        MinSway = baseParas.MinSway;
        MaxHeave = baseParas.MaxHeave;
        MinHeave = baseParas.MinHeave;

        MaxAngVel = baseParas.MaxAngVel;
        MaxAngAcc = baseParas.MaxAngAcc;
        MaxLinearVel = baseParas.MaxLinearVel;
        MaxLinearAcc = baseParas.MaxLinearAcc;
        MaxStrokeAcc = baseParas.MaxStrokeAcc;
        MaxStrokeVel = baseParas.MaxStrokeVel;

        DeviceType = baseParas.DeviceType;
        // Usable stroke leaves out both end offsets: Stroke 300 with HomeOffset 10 and TopOffset
        // 15 gives 275. The MaxStroke setter copies the value to every actuator.
        MaxStroke = baseParas.Stroke - HomeOffset - TopOffset;

        ZeroLength = baseParas.ZeroLength;
        // Computed as ZeroLength + Stroke + HomeOffset. This is the base length to which
        // AreStrokePercentsReachable adds the percentages.
        ActuatorShortest = baseParas.ZeroLength + baseParas.Stroke + HomeOffset;
        MotorRatedTorque = baseParas.MotorRatedTorque;
        Ratio = baseParas.GearRatio;
        ScrewLead = baseParas.ScrewPitch;
        FourAxesLongSide = baseParas.FourAxesLongSide;
        FourAxesWideSide = baseParas.FourAxesWideSide;
        TableFormMode = baseParas.TableFormMode;
        MotorFlange = baseParas.MotorFlange;
        JointBaseType = baseParas.JointBaseType;
        ModelScale = baseParas.ModelScale;
        TopTableScale = baseParas.TopTableScale;
        BaseTableScale = baseParas.BaseTableScale;
        UpperJointScale = baseParas.UpperJointScale;
        LowerJointScale = baseParas.LowerJointScale;
        UpperAnnularOuterRatio = baseParas.UpperAnnularOuterRatio;
        UpperAnnularInnerRatio = baseParas.UpperAnnularInnerRatio;
        UpperAnnularThicknessRatio = baseParas.UpperAnnularThicknessRatio;
        LowerAnnularOuterRatio = baseParas.LowerAnnularOuterRatio;
        LowerAnnularInnerRatio = baseParas.LowerAnnularInnerRatio;
        LowerAnnularThicknessRatio = baseParas.LowerAnnularThicknessRatio;
        UpperHexLongRatio = baseParas.UpperHexLongRatio;
        UpperHexShortRatio = baseParas.UpperHexShortRatio;
        UpperHexHoleRatio = baseParas.UpperHexHoleRatio;
        UpperHexHoleCornerRatio = baseParas.UpperHexHoleCornerRatio;
        LowerHexLongRatio = baseParas.LowerHexLongRatio;
        LowerHexShortRatio = baseParas.LowerHexShortRatio;

        // Only device types 0 and 1 get the hexapod geometry and a bottom pose. For other types,
        // StructureData and BottomPose are left as they were.
        if (DeviceType is 0 or 1/*六顶杆平台或六底杆平台*/)
        {
            // Init receives the base and platform side lengths, two leg lengths computed from the
            // stroke and offsets, and twelve angles in radians, each a multiple of π/3.
            StructureData.Init(
                baseParas.BaseLongSide, baseParas.BaseShortSide, baseParas.MotionLongSide, baseParas.MotionShortSide,
                baseParas.ZeroLength + baseParas.Stroke + baseParas.HomeOffset,
                baseParas.ZeroLength + baseParas.Stroke + baseParas.Stroke - baseParas.TopOffset,
                [-float.Pi * 2 / 3, -float.Pi *2 / 3, 0, 0, float.Pi * 2 / 3, float.Pi * 2 / 3,
                    float.Pi, -float.Pi / 3, -float.Pi / 3, float.Pi / 3, float.Pi / 3, float.Pi]);
            InitBottomPose();
        }

        return true;
    }

    /// <summary>
    /// Solves forward kinematics with all six legs at StructureData.ActuatorShortest, starting from
    /// a zero seed, and stores the result as BottomPose. The branch sign of that solution is kept,
    /// so reachability checks later accept only solutions on the same branch.
    /// </summary>
    private void InitBottomPose()
    {
        var legsLen = new float[6];
        Array.Fill(legsLen, StructureData.ActuatorShortest);
        BottomPose = FK(StructureData, legsLen, new DenseVector(6), _ws);
        _fkBranchSign = BranchSign(StructureData, BottomPose, _ws);
    }

    /// <summary>
    /// Timestamps each packet and runs the gap and IP-conflict checks on the raw bytes. Packets are
    /// passed to Received only once connected, so packets that arrive during the parameter read are
    /// inspected but not handed on.
    /// </summary>
    private void UdpMain_DataReceived(object sender, ReceivedInfo e)
    {
        var frameStart = Stopwatch.GetTimestamp();
        // Exchange stores the new arrival time and returns the previous one in a single atomic
        // step. MillisecondsSinceLastPacket reads the same field from other threads.
        var prevFrameStart = Interlocked.Exchange(ref _lastPacketTicks, frameStart);
        _lastPacketGapMs = prevFrameStart == 0
            ? -1
            : (frameStart - prevFrameStart) * 1000.0 / Stopwatch.Frequency;
        ReportPacketGapIfAny(e.Data.Span, prevFrameStart, frameStart);

        CheckIpConflict(e.Data.Span);

        if (IsConnected)
        {
            Received(e.Data);
        }
    }

    /// <summary>
    /// Clears the connection flags and ends the load sink's session. It logs and records why the
    /// link dropped, using this connection's counts, before those counters are reset. Maintenance
    /// enables and jog are cleared, and the first-seen serial is forgotten, so a different device
    /// can become the reference after reconnecting.
    /// </summary>
    private void UdpMain_Disconnected(object sender, EventArgs e)
    {
        IsConnecting = false;
        IsConnected = false;
        ActuatorLoadSink?.EndSession();
        Serilog.Log.Warning(
            "MotionBase 断开: ErrorMessage={Error}; IsWorking={IsWorking} IsOpened={IsOpened} udp.ReceiveCount={UdpCount} "
            + "本连接收包 {Count} 丢包 {Lost}; 距上次收包 {Since:0}ms, 线程池排队延迟 {PoolLatency:0}ms",
            _udpMain.ErrorMessage, _udpMain.IsWorking, _udpMain.IsOpened, _udpMain.ReceiveCount,
            ReceiveCount, ReceiveDiagnostics.LostPacketCount, MillisecondsSinceLastPacket(),
            ThreadPoolLatencyMonitor.Default.LastLatencyMs);
        LinkEvents.Add(new LinkEvent(
            LinkEventKind.Disconnected,
            DiagnosticText.Get("LangResDiagEvtDisconnected", "主链路断开"),
            DiagnosticText.Format("LangResDiagEvtDisconnectedDetail", "原因: {0}; 本连接收包 {1}, 丢包 {2}, 距上次收包 {3:0}ms, 线程池排队延迟 {4:0}ms",
                string.IsNullOrWhiteSpace(_udpMain.ErrorMessage)
                    ? DiagnosticText.Get("LangResDiagEvtNoReason", "(未记录)") : _udpMain.ErrorMessage,
                ReceiveCount, ReceiveDiagnostics.LostPacketCount, MillisecondsSinceLastPacket(),
                ThreadPoolLatencyMonitor.Default.LastLatencyMs),
            LinkFaultSide.Unknown));
        // Reset after logging, so the entries above still report this connection's counts.
        ReceiveDiagnostics.Reset();
        _lastPacketLossLogTicks = 0;
        _lastSlowFrameLogTicks = 0;
        _deviceStateSnapshot = null;
        _firstSeenSerialNumber = 0;
        ResetMaintenanceState();
    }

    private void UdpMain_IsPortInUseChanged(object sender, EventArgs e)
    {
        // IsPortInUse is read live from the client, so this handler only announces the change.
        OnPropertyChanged(nameof(IsPortInUse));
    }

    private void UdpMain_ErrorChanged(object sender, string e)
    {
        // Blank error text is ignored; any other error is logged together with the link state and
        // timing.
        if (string.IsNullOrWhiteSpace(e))
        {
            return;
        }

        Serilog.Log.Warning(
            "MotionBase _udpMain 错误: {Error}; IsWorking={IsWorking} IsOpened={IsOpened} IsPortInUse={IsPortInUse} 距上次收包 {Since:0}ms, 线程池排队延迟 {PoolLatency:0}ms",
            e, _udpMain.IsWorking, _udpMain.IsOpened, _udpMain.IsPortInUse, MillisecondsSinceLastPacket(),
            ThreadPoolLatencyMonitor.Default.LastLatencyMs);
    }

    // ---------------- 收包间隙诊断 ----------------

    private const double PacketGapReportMs = 400;
    /// <summary>
    /// Sequence number of the previous packet. _hasLastSeenSequence keeps the first packet from
    /// being compared with 0.
    /// </summary>
    private uint _lastSeenSequence;
    private bool _hasLastSeenSequence;
    /// <summary>
    /// LastCommandId as it was at the previous packet, used to count how many commands the host
    /// sent during a gap.
    /// </summary>
    private uint _lastSeenCommandId;
    /// <summary>
    /// After a gap, the next 50 packets are timed to show whether they arrived in a burst or at the
    /// normal rate.
    /// </summary>
    private const int GapFollowUpPackets = 50;
    /// <summary>
    /// Packets still to count after the last reported gap; 0 means no follow-up measurement is
    /// running.
    /// </summary>
    private int _gapFollowUpRemaining;
    private long _gapFollowUpStartTicks;
    private double _gapFollowUpGapMs;

    /// <summary>两包间隔超过 PacketGapReportMs 时记录间隙, 并统计间隙后紧接着的若干包用了多久.</summary>
    private void ReportPacketGapIfAny(ReadOnlySpan<byte> packet, long prevTicks, long nowTicks)
    {
        // A packet under 8 bytes has no sequence field. It is skipped entirely, including the
        // follow-up count and the stored previous values.
        if (packet.Length < 8)
        {
            return;
        }

        // Bytes 4..7 hold the device's sequence number, little-endian.
        var sequence = BinaryPrimitives.ReadUInt32LittleEndian(packet.Slice(4, 4));

        // The follow-up count drops on every later packet. When it reaches zero, the time for
        // those 50 packets is compared with 50 × NetInterval = 500 ms. Under 250 ms means the
        // packets had queued in the kernel buffer, and the host is blamed. Over 1000 ms means slow
        // arrival. Anything in between counts as a normal rate.
        if (_gapFollowUpRemaining > 0 && --_gapFollowUpRemaining == 0)
        {
            var spanMs = (nowTicks - _gapFollowUpStartTicks) * 1000.0 / Stopwatch.Frequency;
            var normalMs = GapFollowUpPackets * NetInterval * 1000.0;
            var verdict = spanMs < normalMs * 0.5
                ? DiagnosticText.Get("LangResDiagEvtFollowUpFast", "明显快于正常速率 → 这些包本来就积压在内核缓冲里, 是本机没来得及读")
                : spanMs > normalMs * 2
                    ? DiagnosticText.Get("LangResDiagEvtFollowUpSlow", "明显慢于正常速率 → 缓冲里没有积压, 而且收包速率本身就低 —— 链路在这段时间断断续续, 或运动平台确实降速了")
                    : DiagnosticText.Get("LangResDiagEvtFollowUpNormal", "与正常速率相当 → 缓冲里没有积压, 收发都恢复正常了");
            // Measured rate: for example, 50 packets in 400 ms gives 125 Hz. A zero span yields 0
            // rather than a division by zero.
            var actualHz = spanMs > 0 ? GapFollowUpPackets * 1000.0 / spanMs : 0;
            Serilog.Log.Warning(
                "间隙后追赶: 从那次 {Gap:0}ms 的间隙起, 紧接着的 {Count} 包用了 {Span:0}ms (按 {Rate:0}Hz 正常应约 {Normal:0}ms, 实测 {ActualHz:0.#}Hz); {Verdict}",
                _gapFollowUpGapMs, GapFollowUpPackets, spanMs, 1.0 / NetInterval, normalMs, actualHz, verdict);
            LinkEvents.Add(new LinkEvent(
                LinkEventKind.GapFollowUp,
                DiagnosticText.Format("LangResDiagEvtFollowUp", "间隙后追赶: {0} 包用了 {1:0}ms (实测 {2:0.#}Hz)", GapFollowUpPackets, spanMs, actualHz),
                verdict,
                spanMs < normalMs * 0.5 ? LinkFaultSide.Host : LinkFaultSide.Unknown));
        }

        // The previous values are captured and then overwritten before the early returns, so every
        // packet becomes the reference for the next one even when no gap is reported.
        var hostCommandId = LastCommandId;
        var hadLastSequence = _hasLastSeenSequence;
        var lastSequence = _lastSeenSequence;
        var lastCommandId = _lastSeenCommandId;
        _hasLastSeenSequence = true;
        _lastSeenSequence = sequence;
        _lastSeenCommandId = hostCommandId;
        // No comparison is made on the first packet, or when no earlier arrival time exists.
        if (!hadLastSequence || prevTicks == 0)
        {
            return;
        }

        var gapMs = (nowTicks - prevTicks) * 1000.0 / Stopwatch.Frequency;
        // Gaps under 400 ms are not reported.
        if (gapMs < PacketGapReportMs)
        {
            return;
        }

        // Unsigned subtraction: a sequence that restarts lower than before gives a very large
        // jump, which is then classed as lost packets.
        var jump = sequence - lastSequence;
        // Packets the device would have sent during the gap at one per NetInterval; a 600 ms gap
        // expects 60.
        var expectedPackets = gapMs / (NetInterval * 1000.0);
        var hostSent = hostCommandId - lastCommandId;
        // With 60 expected, a jump of 1 or 2 is contiguous: either the device was silent or the
        // packets sat unread. A jump of 30 or more means packets were really lost, and the fault
        // side is Network. A jump of 3 to 29 counts as intermittent sending.
        var gapVerdict = jump <= 2
            ? DiagnosticText.Get("LangResDiagEvtGapContiguous", "序列号紧接着上一包 → 要么运动平台这段时间没发, 要么包在内核缓冲里排着没被读; 看紧随其后的「间隙后追赶」")
            : jump >= expectedPackets * 0.5
                ? DiagnosticText.Get("LangResDiagEvtGapJumped", "序列号跳了这么多 → 运动平台一直在发, 中间那些包是真丢了(链路丢包或缓冲溢出)")
                : DiagnosticText.Get("LangResDiagEvtGapIntermittent", "序列号跳变介于两者之间 → 运动平台发得断断续续");
        Serilog.Log.Warning(
            "收包间隙 {Gap:0}ms: 序列号 {From} → {To} (跳变 {Delta}), 按 {Rate:0}Hz 估算这段时间本该有约 {Expected:0} 包; 上位机这段时间发出 {HostSent} 包; {Verdict}",
            gapMs, lastSequence, sequence, jump, 1.0 / NetInterval, expectedPackets, hostSent, gapVerdict);
        LinkEvents.Add(new LinkEvent(
            LinkEventKind.PacketGap,
            DiagnosticText.Format("LangResDiagEvtGap", "收包间隙 {0:0}ms (序号跳变 {1}, 估算应有 {2:0} 包)", gapMs, jump, expectedPackets),
            gapVerdict,
            jump >= expectedPackets * 0.5 && jump > 2 ? LinkFaultSide.Network : LinkFaultSide.Unknown));

        // A follow-up that is already counting is not restarted, so a second gap within 50 packets
        // is logged but not timed separately.
        if (_gapFollowUpRemaining == 0)
        {
            _gapFollowUpRemaining = GapFollowUpPackets;
            _gapFollowUpStartTicks = nowTicks;
            _gapFollowUpGapMs = gapMs;
        }
    }

    /// <summary>距上次收包的毫秒数; 还没收过包时为 -1.</summary>
    public double MillisecondsSinceLastPacket()
    {
        // Volatile.Read pairs with the Interlocked.Exchange on the receive thread; 0 means no
        // packet has arrived yet.
        var lastTicks = Volatile.Read(ref _lastPacketTicks);
        if (lastTicks == 0)
        {
            return -1;
        }

        return (Stopwatch.GetTimestamp() - lastTicks) * 1000.0 / Stopwatch.Frequency;
    }

    // ---------------- IP 冲突 ----------------

    /// <summary>
    /// 收包里的设备序列号与本机设备不一致时判定 IP 冲突; 之后连续收到 <see cref="IpConflictResolvedThreshold"/> 次本机序列号后冲突解除.
    /// </summary>
    private int _ipConflictResolvedCount;
    /// <summary>本次连接上首次见到的序列号, 断链时清零; 没有读到参数时以它作为本机序列号.</summary>
    private uint _firstSeenSerialNumber;
    /// <summary>
    /// A conflict clears only after 101 consecutive packets carrying our serial: the first 100
    /// raise the counter to 100, and the next one clears the flag. A single foreign packet restarts
    /// the count.
    /// </summary>
    private const int IpConflictResolvedThreshold = 100;

    private bool IsIpConflictDetected_;
    private uint ConflictDeviceSn_;

    public bool IsIpConflictDetected
    {
        get => IsIpConflictDetected_;
        private set
        {
            if (IsIpConflictDetected_ == value)
            {
                return;
            }
            IsIpConflictDetected_ = value;
            OnPropertyChanged(nameof(IsIpConflictDetected));
        }
    }

    public uint ConflictDeviceSn
    {
        get => ConflictDeviceSn_;
        private set
        {
            if (ConflictDeviceSn_ == value)
            {
                return;
            }
            ConflictDeviceSn_ = value;
            OnPropertyChanged(nameof(ConflictDeviceSn));
        }
    }

    /// <summary>
    /// The last packet UdpSend actually wrote, after numbering. Packets held back by the interlock
    /// or lost to a send exception leave it unchanged.
    /// </summary>
    public MotionHost.Core.DataStruct.HostToMotion LastHostToMotion
    {
        get => LastHostToMotion_;
        private set
        {
            if (EqualityComparer<MotionHost.Core.DataStruct.HostToMotion>.Default.Equals((LastHostToMotion), value))
            {
                return;
            }
            LastHostToMotion_ = value;
            OnPropertyChanged(nameof(LastHostToMotion));
        }
    }

    private MotionHost.Core.DataStruct.HostToMotion LastHostToMotion_;

    private void CheckIpConflict(ReadOnlySpan<byte> packet)
    {
        // A packet under 12 bytes has no serial field and is ignored.
        if (packet.Length < 12)
        {
            return;
        }

        // Bytes 8..11 carry the sender's serial number, little-endian.
        var serial = BinaryPrimitives.ReadUInt32LittleEndian(packet.Slice(8, 4));
        if (serial == 0)//离线包没有序列号
        {
            return;
        }

        // The reference serial is the one read with the parameters when it is positive; otherwise
        // it is the first serial seen on this connection.
        var myserial = SerialNumber is > 0 ? SerialNumber.Value : _firstSeenSerialNumber;
        var want = myserial;
        // While there is still no reference, the first nonzero serial becomes the reference and is
        // not compared.
        if (want == 0)//没有参数, 第一台设备的序列号将作为本机
        {
            _firstSeenSerialNumber = serial;
            return;
        }

        // Any foreign serial resets the recovery count. Only the first foreign serial of a
        // conflict is recorded as ConflictDeviceSn and logged, so alternating packets do not flood
        // the log.
        if (want != serial)
        {
            _ipConflictResolvedCount = 0;
            if (!IsIpConflictDetected)
            {
                ConflictDeviceSn = serial;
                IsIpConflictDetected = true;
                Serilog.Log.Warning(
                    "检测到 IP 冲突: {Ip} 上至少有两台设备在发包 (序列号 {Sn1} 与 {Sn2}); 参数是否已读到={ParasKnown}",
                    MotionBaseIP, want, serial,
                    SerialNumber is > 0);
            }
        }
        else if (IsIpConflictDetected)
        {
            // Matching packets count toward recovery only while a conflict is flagged; in normal
            // operation this branch does nothing.
            if (_ipConflictResolvedCount < IpConflictResolvedThreshold)
            {
                _ipConflictResolvedCount++;
            }
            else
            {
                _ipConflictResolvedCount = 0;
                IsIpConflictDetected = false;
            }
        }
    }
}
