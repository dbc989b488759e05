using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Serilog;

namespace ValteNo.CommonModule;

/// <summary>
/// 自动"连接"的 UDP 链路: 绑定本机端点并在后台收包, 收到第一个数据报即视为已连接,
/// 超过 <see cref="TimeoutInMilliseconds"/> 没有数据即视为断开, 之后继续等待下一次连接.
/// </summary>
/// <remarks>
/// <para>
/// StartTryingConnect binds LocalIp:LocalPort (null LocalIp = every interface, port 0 = an
/// ephemeral port, shown in <see cref="EndPoint"/> once <see cref="Opened"/> is raised) and keeps
/// retrying once a second while the bind fails. The socket stays open through timeouts; only
/// Disconnect or Dispose close it.
/// </para>
/// <para>
/// Source filter: the remote endpoint set when StartTryingConnect is called decides which
/// datagrams are accepted for that session. A unicast RemoteIp accepts only that address (and
/// RemotePort, unless it is 0); no RemoteIp, Any or a broadcast/multicast address accepts every
/// source, as does ReceiveFromAnySource. Changing RemoteIp/RemotePort later only changes where
/// SendData goes (DiscoveryResponder answers each pinger that way).
/// </para>
/// <para>
/// Events from the receive loop are raised on its own background thread; a handler must not block
/// it for long. The socket is never put in Windows-only modes (no SIO_UDP_CONNRESET): an ICMP
/// "port unreachable" that surfaces as a SocketException on receive is recorded and the loop
/// goes on.
/// </para>
/// </remarks>
public class AutoUdpClient : IDisposable
{
    /// <summary>Silence that counts as disconnected when the caller sets no timeout.</summary>
    public const int DefaultTimeoutInMilliseconds = 3000;

    /// <summary>Wait between two bind attempts while the local endpoint cannot be bound.</summary>
    private const int RetryOpenDelayMs = 1000;

    /// <summary>Longest single wait for data, so a stop or a timeout is noticed within this time.</summary>
    private const int MaxPollSliceMs = 100;

    /// <summary>Largest UDP payload plus headroom; nothing longer can arrive.</summary>
    private const int MaxDatagramSize = 65536;

    /// <summary>Ports the system gave this program's clients (LocalPort 0); another client may bind them too.</summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<int, bool> SharedPorts = new();

    private readonly object _stateLock = new();
    private Session? _session;
    private volatile Socket? _socket;
    private IPEndPoint? _sendEndPoint;
    private bool _disposed;

    private volatile bool _isWorking;
    private volatile bool _isOpened;
    private volatile bool _isConnecting;
    private volatile bool _isConnected;
    private volatile bool _isPortInUse;
    private volatile string _errorMessage = string.Empty;
    private ulong _receiveCount;

    /// <summary>Used in log lines and as the receive thread's name.</summary>
    public string Name { get; set; } = nameof(AutoUdpClient);

    /// <summary>本机地址; null 表示所有网卡 (Any).</summary>
    public IPAddress? LocalIp { get; set; }

    /// <summary>本机端口; 0 表示由系统分配, 打开后见 <see cref="EndPoint"/>.</summary>
    public int LocalPort { get; set; }

    /// <summary>发送目标地址, 同时是收包来源过滤的地址 (见类说明).</summary>
    public IPAddress? RemoteIp { get; set; }

    /// <summary>发送目标端口, 同时是收包来源过滤的端口; 0 不限端口.</summary>
    public int RemotePort { get; set; }

    /// <summary>接收任意来源的数据报, 不按 RemoteIp:RemotePort 过滤.</summary>
    public bool ReceiveFromAnySource { get; set; }

    /// <summary>超时无数据时是否判为断开.</summary>
    public bool DisconnectWhenTimeout { get; set; } = true;

    /// <summary>多久收不到数据判为断开 (毫秒).</summary>
    public int TimeoutInMilliseconds { get; set; } = DefaultTimeoutInMilliseconds;

    /// <summary>允许发送广播 (SO_BROADCAST), 绑定前设置.</summary>
    public bool EnableBroadcast { get; set; }

    /// <summary>请求的内核接收缓冲 (SO_RCVBUF, 字节); 0 用系统默认. 绑定前设置.</summary>
    public int ReceiveBufferSize { get; set; }

    /// <summary>
    /// 内核实际给的接收缓冲 (字节), 打开后读回. The kernel may cap the request (Linux caps it at
    /// net.core.rmem_max and reports double the capped value).
    /// </summary>
    public int ActualReceiveBufferSize { get; private set; }

    /// <summary>实际绑定的本机端点; 未打开时为 null.</summary>
    public IPEndPoint? EndPoint { get; private set; }

    /// <summary>Accepted datagrams since the last StartTryingConnect.</summary>
    public ulong ReceiveCount => Interlocked.Read(ref _receiveCount);

    /// <summary>StartTryingConnect 之后、Disconnect 之前为 true (收发任务在跑).</summary>
    public bool IsWorking => _isWorking;

    /// <summary>socket 已绑定.</summary>
    public bool IsOpened => _isOpened;

    /// <summary>正在等待第一个数据报 (StartTryingConnect 之后, 或超时断开之后).</summary>
    public bool IsConnecting => _isConnecting;

    /// <summary>已收到数据且未超时.</summary>
    public bool IsConnected => _isConnected;

    /// <summary>上次绑定因本机端口被占用而失败.</summary>
    public bool IsPortInUse => _isPortInUse;

    /// <summary>最近的错误 (绑定失败, 发送失败, 超时); 无错误时为空字符串.</summary>
    public string ErrorMessage => _errorMessage;

    /// <summary>socket 绑定成功 (每次绑定都触发; 此时 <see cref="EndPoint"/> 已可读).</summary>
    public event EventHandler? Opened;

    /// <summary>收到第一个被接受的数据报, 参数为该数据报内容.</summary>
    public event EventHandler<ReadOnlyMemory<byte>>? Connected;

    /// <summary>超时断开, 或已连接时被 Disconnect/Dispose 关闭.</summary>
    public event EventHandler? Disconnected;

    /// <summary>每个被接受的数据报 (包括触发 Connected 的第一个), sender 为本对象.</summary>
    public event EventHandler<ReceivedInfo>? DataReceived;

    /// <summary>ErrorMessage 变化, 参数为新值 (清除时为空字符串).</summary>
    public event EventHandler<string>? ErrorChanged;

    public event EventHandler? IsConnectedChanged;
    public event EventHandler? IsConnectingChanged;
    public event EventHandler? IsPortInUseChanged;

    /// <summary>
    /// 开始工作: 绑定本机端点 (失败则每秒重试) 并在后台收包. 已在工作时什么也不做.
    /// </summary>
    public void StartTryingConnect()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        Session session;
        bool connectingChanged;
        lock (_stateLock)
        {
            if (_session is not null)
            {
                return;
            }

            // The filter is fixed for the session, see the class remarks.
            session = new Session(ReceiveFromAnySource, RemoteIp, RemotePort);
            _session = session;
            _isWorking = true;
            connectingChanged = !_isConnecting;
            _isConnecting = true;
            Interlocked.Exchange(ref _receiveCount, 0);
        }

        SetError(string.Empty);
        if (connectingChanged)
        {
            Raise(IsConnectingChanged);
        }

        // The first bind runs on the caller's thread, so IsOpened and EndPoint are set when this
        // returns if the endpoint is free.
        var opened = TryOpen(session);
        var thread = new Thread(() => Run(session, opened))
        {
            IsBackground = true,
            Name = $"AutoUdpClient {Name}",
        };
        thread.Start();
    }

    /// <summary>
    /// 停止工作并关闭 socket. 已连接时触发 Disconnected. 未在工作时什么也不做.
    /// </summary>
    public void Disconnect()
    {
        Socket? socket;
        bool wasConnected, wasConnecting, wasPortInUse, wasOpened;
        lock (_stateLock)
        {
            var session = _session;
            if (session is null)
            {
                return;
            }

            _session = null;
            session.Stop();
            socket = _socket;
            _socket = null;
            wasOpened = _isOpened;
            EndPoint = null;
            _isOpened = false;
            _isWorking = false;
            wasConnected = _isConnected;
            wasConnecting = _isConnecting;
            wasPortInUse = _isPortInUse;
            _isConnected = false;
            _isConnecting = false;
            _isPortInUse = false;
        }

        // Closing the socket wakes the receive thread, which then sees its session stopped and
        // ends without raising anything. It is not joined: a handler on that thread may itself be
        // waiting for the caller of Disconnect.
        socket?.Dispose();
        if (wasOpened)
        {
            Log.Information("{Name} closed", Name);
        }

        if (wasConnected)
        {
            Raise(IsConnectedChanged);
        }

        if (wasConnecting)
        {
            Raise(IsConnectingChanged);
        }

        if (wasPortInUse)
        {
            Raise(IsPortInUseChanged);
        }

        if (wasConnected)
        {
            Raise(Disconnected);
        }
    }

    /// <summary>发往 RemoteIp:RemotePort. 未打开或没有目标时丢弃; 失败记入 ErrorMessage, 不抛异常.</summary>
    public void SendData(byte[] data) => SendData(new ReadOnlySpan<byte>(data));

    /// <summary>发往 RemoteIp:RemotePort. 未打开或没有目标时丢弃; 失败记入 ErrorMessage, 不抛异常.</summary>
    public void SendData(ReadOnlySpan<byte> data)
    {
        var socket = _socket;
        var remoteIp = RemoteIp;
        var remotePort = RemotePort;
        if (socket is null || remoteIp is null || remotePort is <= 0 or > IPEndPoint.MaxPort)
        {
            return;
        }

        // The target is cached because the main link sends every 10 ms to the same endpoint.
        var target = _sendEndPoint;
        if (target is null || target.Port != remotePort || !target.Address.Equals(remoteIp))
        {
            target = new IPEndPoint(remoteIp, remotePort);
            _sendEndPoint = target;
        }

        try
        {
            socket.SendTo(data, SocketFlags.None, target);
        }
        catch (ObjectDisposedException)
        {
            // Closed by Disconnect while sending.
        }
        catch (SocketException ex)
        {
            SetError($"Send to {target} failed: {ex.Message} ({ex.SocketErrorCode})");
        }
    }

    public void Dispose()
    {
        Disconnect();
        _disposed = true;
        GC.SuppressFinalize(this);
    }

    // ---------------- receive thread ----------------

    private void Run(Session session, bool opened)
    {
        while (session.IsActive)
        {
            if (!opened)
            {
                session.WaitStopped(RetryOpenDelayMs);
                opened = session.IsActive && TryOpen(session);
                continue;
            }

            ReceiveLoop(session);
            // Only a broken socket gets here while the session is active; it is bound again.
            CloseSocket(session);
            opened = false;
        }

        CloseSocket(session);
    }

    private bool TryOpen(Session session)
    {
        var localIp = LocalIp ?? (RemoteIp?.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any);
        var localPort = LocalPort;
        Socket? socket = null;
        try
        {
            socket = new Socket(localIp.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            if (EnableBroadcast)
            {
                socket.EnableBroadcast = true;
            }

            if (ReceiveBufferSize > 0)
            {
                socket.ReceiveBufferSize = ReceiveBufferSize;
            }

            // A client that binds another's system-given endpoint (GameSourceXPlane's receiver on its
            // requester's) shares it and, bound last, receives its datagrams. Linux wants both
            // sockets to allow it; the first allows it only once bound, so the system never picks a
            // shared port for anyone else.
            if (localPort != 0 && SharedPorts.ContainsKey(localPort))
            {
                AllowAddressSharing(socket);
            }

            socket.Bind(new IPEndPoint(localIp, localPort));
            var endPoint = (IPEndPoint)socket.LocalEndPoint!;
            if (localPort == 0)
            {
                SharedPorts[endPoint.Port] = true;
                if (OperatingSystem.IsLinux())
                {
                    AllowAddressSharing(socket);
                }
            }

            bool portInUseChanged;
            lock (_stateLock)
            {
                if (!session.IsActive)
                {
                    socket.Dispose();
                    return false;
                }

                session.Socket = socket;
                _socket = socket;
                EndPoint = endPoint;
                ActualReceiveBufferSize = socket.ReceiveBufferSize;
                _isOpened = true;
                portInUseChanged = _isPortInUse;
                _isPortInUse = false;
            }

            Log.Information("{Name} opened {EndPoint} (receive buffer {Buffer} bytes)", Name, endPoint, ActualReceiveBufferSize);
            if (portInUseChanged)
            {
                Raise(IsPortInUseChanged);
            }

            SetError(string.Empty);
            Raise(Opened);
            return true;
        }
        catch (Exception ex)
        {
            socket?.Dispose();
            if (!session.IsActive)
            {
                return false;
            }

            var inUse = ex is SocketException { SocketErrorCode: SocketError.AddressAlreadyInUse };
            bool portInUseChanged;
            lock (_stateLock)
            {
                portInUseChanged = _isPortInUse != inUse && session.IsActive;
                if (portInUseChanged)
                {
                    _isPortInUse = inUse;
                }
            }

            if (portInUseChanged)
            {
                Raise(IsPortInUseChanged);
            }

            SetError(inUse
                ? $"Local port {localIp}:{localPort} is in use: {ex.Message}"
                : $"Cannot bind {localIp}:{localPort}: {ex.Message}");
            return false;
        }
    }

    // Only SO_REUSEADDR: on Linux, .NET's ReuseAddress adds SO_REUSEPORT, which spreads the
    // datagrams over both sockets.
    private static void AllowAddressSharing(Socket socket)
    {
        if (OperatingSystem.IsLinux())
            socket.SetRawSocketOption(1 /* SOL_SOCKET */, 2 /* SO_REUSEADDR */, BitConverter.GetBytes(1));
        else
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
    }

    private void CloseSocket(Session session)
    {
        var socket = session.Socket;
        if (socket is null)
        {
            return;
        }

        session.Socket = null;
        lock (_stateLock)
        {
            if (ReferenceEquals(_socket, socket))
            {
                _socket = null;
                EndPoint = null;
                _isOpened = false;
            }
        }

        socket.Dispose();
    }

    private void ReceiveLoop(Session session)
    {
        var socket = session.Socket!;
        var buffer = new byte[MaxDatagramSize];
        EndPoint anySource = new IPEndPoint(
            socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);

        while (session.IsActive)
        {
            try
            {
                if (socket.Poll(PollSliceMs(session) * 1000, SelectMode.SelectRead))
                {
                    EndPoint source = anySource;
                    var length = socket.ReceiveFrom(buffer, ref source);
                    if (session.IsActive)
                    {
                        OnDatagram(session, buffer.AsSpan(0, length), (IPEndPoint)source);
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (SocketException ex) when (session.IsActive && IsPeerError(ex.SocketErrorCode))
            {
                // An ICMP error for an earlier send (the peer is not listening). The socket is
                // still good.
                SetError($"Receive: {ex.Message} ({ex.SocketErrorCode})");
            }
            catch (SocketException ex)
            {
                if (session.IsActive)
                {
                    SetError($"Receive failed: {ex.Message} ({ex.SocketErrorCode}); reopening");
                    session.WaitStopped(RetryOpenDelayMs);
                }

                return;
            }

            CheckTimeout(session);
        }
    }

    private static bool IsPeerError(SocketError error) =>
        error is SocketError.ConnectionReset or SocketError.ConnectionRefused
            or SocketError.HostUnreachable or SocketError.NetworkUnreachable or SocketError.MessageSize;

    /// <summary>Waits no longer than until the timeout is due, so Disconnected is on time.</summary>
    private int PollSliceMs(Session session)
    {
        if (!_isConnected || !DisconnectWhenTimeout)
        {
            return MaxPollSliceMs;
        }

        var remaining = TimeoutInMilliseconds - ElapsedMs(Volatile.Read(ref session.LastAcceptedTicks));
        return (int)Math.Clamp(Math.Ceiling(remaining), 1, MaxPollSliceMs);
    }

    private void OnDatagram(Session session, ReadOnlySpan<byte> datagram, IPEndPoint source)
    {
        if (!session.Accepts(source))
        {
            return;
        }

        // Every datagram gets its own array, so handlers may keep Data.
        var data = datagram.ToArray();
        bool becameConnected, connectingChanged;
        lock (_stateLock)
        {
            if (!session.IsActive)
            {
                return;
            }

            Volatile.Write(ref session.LastAcceptedTicks, Stopwatch.GetTimestamp());
            Interlocked.Increment(ref _receiveCount);
            becameConnected = !_isConnected;
            connectingChanged = becameConnected && _isConnecting;
            if (becameConnected)
            {
                _isConnected = true;
                _isConnecting = false;
            }
        }

        if (becameConnected)
        {
            Log.Information("{Name} connected: first datagram ({Length} bytes) from {Source} on {Local}",
                Name, data.Length, source, EndPoint);
            SetError(string.Empty);
            Raise(IsConnectedChanged);
            if (connectingChanged)
            {
                Raise(IsConnectingChanged);
            }

            Raise(Connected, new ReadOnlyMemory<byte>(data));
        }

        Raise(DataReceived, new ReceivedInfo { Data = data, IPEndPoint = source });
    }

    private void CheckTimeout(Session session)
    {
        if (!DisconnectWhenTimeout || !_isConnected)
        {
            return;
        }

        double silentMs;
        bool connectingChanged;
        lock (_stateLock)
        {
            silentMs = ElapsedMs(Volatile.Read(ref session.LastAcceptedTicks));
            if (!session.IsActive || !_isConnected || silentMs < TimeoutInMilliseconds)
            {
                return;
            }

            // Still working: the socket stays open and the next accepted datagram connects again.
            _isConnected = false;
            connectingChanged = !_isConnecting;
            _isConnecting = true;
        }

        SetError($"No data for {silentMs:0} ms (timeout {TimeoutInMilliseconds} ms)");
        Raise(IsConnectedChanged);
        if (connectingChanged)
        {
            Raise(IsConnectingChanged);
        }

        Raise(Disconnected);
    }

    private static double ElapsedMs(long fromTicks) =>
        (Stopwatch.GetTimestamp() - fromTicks) * 1000.0 / Stopwatch.Frequency;

    // ---------------- state and events ----------------

    private void SetError(string message)
    {
        lock (_stateLock)
        {
            if (_errorMessage == message)
            {
                return;
            }

            _errorMessage = message;
        }

        if (message.Length > 0)
        {
            Log.Warning("{Name}: {Error}", Name, message);
        }

        Raise(ErrorChanged, message);
    }

    /// <summary>A throwing handler is logged, so it cannot end the receive thread.</summary>
    private void Raise(EventHandler? handler)
    {
        try
        {
            handler?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "{Name}: an event handler threw", Name);
        }
    }

    private void Raise<T>(EventHandler<T>? handler, T args)
    {
        try
        {
            handler?.Invoke(this, args);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "{Name}: an event handler threw", Name);
        }
    }

    /// <summary>One StartTryingConnect..Disconnect run: its socket, source filter and stop signal.</summary>
    private sealed class Session
    {
        private readonly ManualResetEventSlim _stopped = new(false);
        private readonly bool _anySource;
        private readonly IPAddress? _remoteIp;
        private readonly int _remotePort;

        public Session(bool receiveFromAnySource, IPAddress? remoteIp, int remotePort)
        {
            _remoteIp = remoteIp;
            _remotePort = remotePort;
            // No unicast peer to compare with means every source is accepted.
            _anySource = receiveFromAnySource || remoteIp is null
                || remoteIp.Equals(IPAddress.Any) || remoteIp.Equals(IPAddress.IPv6Any)
                || remoteIp.Equals(IPAddress.Broadcast) || remoteIp.IsIPv6Multicast
                || (remoteIp.AddressFamily == AddressFamily.InterNetwork && (remoteIp.GetAddressBytes()[0] & 0xF0) == 0xE0);
        }

        public Socket? Socket;
        public long LastAcceptedTicks;

        public bool IsActive => !_stopped.IsSet;

        public void Stop() => _stopped.Set();

        public void WaitStopped(int milliseconds) => _stopped.Wait(milliseconds);

        public bool Accepts(IPEndPoint source)
        {
            if (_anySource)
            {
                return true;
            }

            var address = source.Address.IsIPv4MappedToIPv6 ? source.Address.MapToIPv4() : source.Address;
            return address.Equals(_remoteIp) && (_remotePort == 0 || source.Port == _remotePort);
        }
    }
}
