/*
 * Receives seat status datagrams through a reconnecting UDP client and checks each one with
 * SeatFrame.TryParse and heartbeat ordering. Accepted frames are published as a new immutable
 * SeatSnapshot, and the client exposes bindable connection properties. The socket's connected,
 * connecting and error events become property notifications through RaiseOnUI, so bindings are
 * told on the UI thread when a dispatcher exists. IsOnline is not pushed by a timer: each read
 * works it out from the bound socket, a present snapshot and a last-accepted Stopwatch timestamp
 * within OfflineTimeoutMs. The receive thread writes the snapshot and timestamp, and other threads
 * read them through volatile access.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using MotionHost.Core;
using MotionHost.ViewModels;
using ValteNo.CommonModule;

namespace MotionHost.Modules.CinemaSeat.ViewModels;

/// <summary>
/// 影院凳总控：在固定的 UDP <see cref="CinemaSeatSettings.LocalPort">本地端口</see>上监听 PLC 推送的 58 字节状态帧，
/// 以 <see cref="ViewModelBase"/>（<see cref="System.ComponentModel.INotifyPropertyChanged"/>）暴露视图绑定属性，
/// 并解析出连接状态、心跳与每个座位的状态。
/// </summary>
public class CinemaSeatClient : ViewModelBase, IDisposable
{
    private static CinemaSeatClient? _default;
    public static CinemaSeatClient Default => _default ??= new CinemaSeatClient();

    private readonly AutoUdpClient _udp = new AutoUdpClient { Name = "CinemaSeat", DisconnectWhenTimeout = true };

    public CinemaSeatClient()
    {
        // IsOnline depends on _udp.IsConnected, so a socket connect or disconnect re-raises
        // IsOnline together with IsConnected.
        _udp.IsConnectedChanged += (_, _) => RaiseOnUI(nameof(IsConnected), nameof(IsOnline));
        _udp.IsConnectingChanged += (_, _) => RaiseOnUI(nameof(IsConnecting));
        _udp.ErrorChanged += (_, _) => RaiseOnUI(nameof(ErrorMsg));
        _udp.DataReceived += OnDataReceived;

        ApplyEndpoint();
    }

    private bool _isEnable;

    /// <summary>是否使能影院凳模块。关闭时释放 UDP 端口并清空状态。</summary>
    public bool IsEnable
    {
        get => _isEnable;
        set
        {
            // Setting the same value does nothing, which is why Apply must toggle false and then
            // true to force a rebind.
            if (_isEnable == value) return;
            _isEnable = value;
            OnPropertyChanged(nameof(IsEnable));

            if (value)
            {
                ApplyEndpoint();
                _udp.StartTryingConnect();
                Serilog.Log.Information("CinemaSeatClient listening on :{Port}", CinemaSeatSettings.Default.LocalPort);
            }
            else
            {
                _udp.Disconnect();
                // Reset runs after Disconnect and clears the snapshot and timestamp. IsOnline then
                // reads false, and the first frame after re-enable skips the heartbeat-ordering
                // check.
                Reset();
            }
        }
    }

    /// <summary>
    /// 使设置（端口、IP、超时）立即生效。
    /// 若模块已在使用，则释放并重新绑定端口后重连；否则仅记录待下次使能时生效。
    /// </summary>
    public void Apply()
    {
        // While disabled nothing is bound, and the next enable calls ApplyEndpoint anyway, so new
        // settings are picked up then.
        if (!IsEnable) return;

        // IsEnable 的 setter 在重启前已 Reset() 清属性，UI 不会锁存旧的断开态。
        IsEnable = false;
        IsEnable = true;
    }

    /// <summary>把当前设置中的端点参数同步到底层 UDP 客户端。</summary>
    private void ApplyEndpoint()
    {
        CinemaSeatSettings settings = CinemaSeatSettings.Default;
        _udp.LocalIp = IPAddress.Any;
        _udp.LocalPort = settings.LocalPort;
        _udp.TimeoutInMilliseconds = settings.OfflineTimeoutMs;

        // 仅当开启来源过滤且 PLC IP 合法时才锁定发包端点；否则接收任意来源，
        // 避免 PLC IP 误填时把目标设为全零而静默收不到任何数据报。
        if (settings.FilterBySource && IPAddress.TryParse(settings.PlcIp, out IPAddress? plcIp))
        {
            _udp.RemoteIp = plcIp;
            _udp.RemotePort = settings.PlcPort;
            _udp.ReceiveFromAnySource = false;
        }
        else
        {
            _udp.RemoteIp = IPAddress.Any;
            _udp.RemotePort = 0;
            _udp.ReceiveFromAnySource = true;
        }
    }

    // ---------------- 测试入口（internal） ----------------
    internal void Test_Receive(byte[] frame) =>
        OnDataReceived(this, new ReceivedInfo { Data = frame });

    /// <summary>
    /// Moves the last-accepted timestamp back by the given time in Stopwatch ticks, so tests can
    /// make the heartbeat stale without waiting. For example, with Frequency 10,000,000, 600 ms
    /// subtracts 6,000,000 ticks, which is past the default 500 ms timeout.
    /// </summary>
    internal void Test_BackdateHeartBeat(int milliseconds) =>
        Volatile.Write(ref _lastHeartBeatChangedTimestamp,
            Volatile.Read(ref _lastHeartBeatChangedTimestamp) - (long)(milliseconds / 1000.0 * Stopwatch.Frequency));

    // ---------------- 数据接收 ----------------
    private void OnDataReceived(object? sender, ReceivedInfo e)
    {
        if (!SeatFrame.TryParse(e.Data.Span, out SeatFrame frame))
        {
            Interlocked.Increment(ref _discardedCount);
            return; // 长度不符合 58 字节，直接丢弃
        }

        SeatSnapshot? oldSnapshot = _snapshot;
        // While the previous frame is still fresh, a frame whose heartbeat SeatFrame.IsNewer does
        // not rate as newer is dropped. With a stored heartbeat of 100, a second 100 is discarded.
        // Once no frame has been accepted for longer than the timeout, any valid frame is taken,
        // so a counter that restarts lower is accepted after that gap.
        if (oldSnapshot is not null && IsHeartBeatFresh() && !SeatFrame.IsNewer(frame.HeartBeat, oldSnapshot.HeartBeat))
        {
            Interlocked.Increment(ref _discardedCount);
            return;
        }

        Interlocked.Increment(ref _frameCount);
        // Online is sampled before the timestamp update so only the offline-to-online edge raises
        // IsOnline. Frames that arrive while already online raise nothing from the receive path.
        bool wasOnline = IsOnline;

        // Freshness is renewed and then a new snapshot object is published rather than the old one
        // being changed, so a reader holding a local copy keeps a consistent set.
        Volatile.Write(ref _lastHeartBeatChangedTimestamp, Stopwatch.GetTimestamp());
        _snapshot = new SeatSnapshot(frame.SeatStates, frame.OverallState, frame.HeartBeat);
        if (!wasOnline && IsOnline) RaiseOnUI(nameof(IsOnline));
    }

    /// <summary>把连接状态归零到「未连接」的初始态。</summary>
    private void Reset()
    {
        _snapshot = null;
        Volatile.Write(ref _lastHeartBeatChangedTimestamp, 0);
        RaiseOnUI(nameof(IsOnline));
    }

    // ---------------- 对外属性 ----------------
    /// <summary>UDP 已绑定（使能且端口监听中）。仅表示本机 socket 的状态，不代表 PLC 一定在发送。</summary>
    public bool IsConnected => _udp.IsConnected;

    /// <summary>正在尝试绑定本地端口。</summary>
    public bool IsConnecting => _udp.IsConnecting;

    /// <summary>底层错误信息（端口被占用等）；无错误时为 null。</summary>
    public string? ErrorMsg => string.IsNullOrWhiteSpace(_udp.ErrorMessage) ? null : _udp.ErrorMessage;

    /// <summary>在线：已绑定端口，已收到有效帧，且最近一次帧距今在超时时间内。</summary>
    public bool IsOnline => _udp.IsConnected && _snapshot is not null && IsHeartBeatFresh();

    /// <summary>
    /// Returns false when no frame has been accepted since construction or Reset (timestamp 0).
    /// Otherwise it converts the tick difference to milliseconds: 1,500,000 ticks at Frequency
    /// 10,000,000 is 150 ms, which is fresh under the default 500.
    /// </summary>
    private bool IsHeartBeatFresh()
    {
        long lastHeartBeatChangedTimestamp = Volatile.Read(ref _lastHeartBeatChangedTimestamp);
        if (lastHeartBeatChangedTimestamp == 0)
        {
            return false;
        }

        double span = (Stopwatch.GetTimestamp() - lastHeartBeatChangedTimestamp) * 1000.0 / Stopwatch.Frequency;
        return span <= CinemaSeatSettings.Default.OfflineTimeoutMs;
    }

    private long _lastHeartBeatChangedTimestamp;
    private long _frameCount;
    private long _discardedCount;
    private volatile SeatSnapshot? _snapshot;

    /// <summary>最近一次有效帧的解析结果；无数据时为 null。使用时先取本地副本。</summary>
    public SeatSnapshot? Snapshot => _snapshot;

    /// <summary>累计接收并通过校验的帧数（长度校验 + 心跳去重后）。</summary>
    public long FrameCount => Interlocked.Read(ref _frameCount);

    /// <summary>累计被丢弃的数据报数（长度不符合 58 字节 + 心跳去重丢弃）。</summary>
    public long DiscardedCount => Interlocked.Read(ref _discardedCount);

    /// <summary>
    /// 在 UI 线程上抛出 <see cref="ViewModelBase.PropertyChanged"/>。
    /// 底层 UDP 的 <c>ErrorChanged</c> 等事件在网络接收线程上被通知，UI 框架会拒绝非 UI 线程触发的通知，
    /// 因此经平台的 UI 分发回调切到 UI 线程（测试平台无该回调，原样直调便于断言）。
    /// </summary>
    private void RaiseOnUI(params string[] propertyNames)
    {
        Action<System.Action>? onUI = CrossPlatform.CurrentPlatform.UIDispatcherInvoke;
        if (onUI is not null)
        {
            onUI(() =>
            {
                foreach (var n in propertyNames) OnPropertyChanged(n);
            });
        }
        else
        {
            foreach (var n in propertyNames) OnPropertyChanged(n);
        }
    }

    public void Dispose()
    {
        _udp.Dispose();
        GC.SuppressFinalize(this);
    }
}

/// <summary>不可变的状态快照，显示层直接读取。</summary>
public sealed class SeatSnapshot
{
    public SeatSnapshot(SeatState[] seatStates, SeatState overallState, ulong heartBeat)
    {
        SeatStates = seatStates;
        OverallState = overallState;
        HeartBeat = heartBeat;
    }

    /// <summary>24 个座位的状态，索引 = <c>(排-1)*6 + (号-1)</c>。</summary>
    public SeatState[] SeatStates { get; }

    /// <summary>任一异常则为 <see cref="SeatState.Abnormal"/>。</summary>
    public SeatState OverallState { get; }

    /// <summary>心跳计数。</summary>
    public ulong HeartBeat { get; }
}
