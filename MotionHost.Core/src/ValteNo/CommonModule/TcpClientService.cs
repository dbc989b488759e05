using System.ComponentModel;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Serilog;

namespace ValteNo.CommonModule;

/// <summary>
/// TCP 客户端: 连接、后台收数据、断线后按 <see cref="ReconnectDelay"/> 自动重连.
/// </summary>
/// <remarks>
/// Each StartAsync begins a run that connects, receives until the connection ends and, with
/// AutoReconnect, connects again. A new StartAsync supersedes the running one, and the new run
/// waits until the old one has closed, so the old run's Disconnected always comes before the new
/// run's Connected. Events are raised on thread-pool threads.
/// </remarks>
public class TcpClientService : INotifyPropertyChanged
{
    private readonly object _gate = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private Run? _run;
    private volatile Socket? _connectedSocket;

    /// <summary>断开或连接失败后是否自动重连.</summary>
    public bool AutoReconnect { get; set; } = true;

    /// <summary>两次连接尝试之间的等待.</summary>
    public TimeSpan ReconnectDelay { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>单次连接尝试的超时.</summary>
    public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>每次读取的缓冲大小 (字节), 也用作 socket 的接收缓冲.</summary>
    public int ReceiveBufferSize { get; set; } = 8192;

    /// <summary>TCP keep-alive: 空闲多少秒后开始探测; 0 或负数不开启 keep-alive.</summary>
    public int KeepAliveTime { get; set; }

    /// <summary>TCP keep-alive: 两次探测的间隔 (秒).</summary>
    public int KeepAliveInterval { get; set; }

    /// <summary>TCP keep-alive: 探测失败多少次判为断开.</summary>
    public int KeepAliveRetryCount { get; set; }

    /// <summary>正在连接 (含断线后等待重连).</summary>
    public bool IsConnecting
    {
        get => field;
        private set => SetField(ref field, value);
    }

    /// <summary>已连接.</summary>
    public bool IsConnected
    {
        get => field;
        private set => SetField(ref field, value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>TCP 三次握手成功.</summary>
    public event EventHandler? Connected;

    /// <summary>已建立的连接结束 (对端关闭, 出错, 或 StopAsync); 参数里是原因.</summary>
    public event EventHandler<DisconnectedEventArgs>? Disconnected;

    /// <summary>
    /// 收到数据. The buffer is reused for the next read, so only the first Length bytes are valid
    /// and only during the handler.
    /// </summary>
    public event EventHandler<DataReceivedEventArgs>? DataReceived;

    /// <summary>开始连接 host:port (后台进行, 立即返回). 正在运行时先结束旧的连接.</summary>
    public Task StartAsync(string host, int port)
    {
        var run = new Run(host, port);
        Run? previous;
        IsConnecting = true;
        lock (_gate)
        {
            previous = _run;
            previous?.Cancel();
            _run = run;
            run.Task = Task.Run(() => RunAsync(run, previous));
        }

        return Task.CompletedTask;
    }

    /// <summary>断开并停止重连; 完成时连接已关闭.</summary>
    public Task StopAsync()
    {
        Run? run;
        lock (_gate)
        {
            run = _run;
            _run = null;
            run?.Cancel();
        }

        IsConnecting = false;
        return run?.Task ?? Task.CompletedTask;
    }

    /// <summary>发送; 未连接时丢弃. 发送失败会关闭连接 (随后按 AutoReconnect 重连), 不抛异常.</summary>
    public async Task SendAsync(byte[] data)
    {
        var socket = _connectedSocket;
        if (socket is null)
        {
            Log.Debug("TcpClientService: not connected, {Length} bytes dropped", data.Length);
            return;
        }

        await _sendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            var sent = 0;
            while (sent < data.Length)
            {
                sent += await socket.SendAsync(data.AsMemory(sent), SocketFlags.None).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            Log.Warning(ex, "TcpClientService: send of {Length} bytes failed, closing the connection", data.Length);
            // Shutting the socket down ends the pending receive, which reports the disconnect.
            try
            {
                socket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
                // Already closed.
            }
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task RunAsync(Run run, Run? previous)
    {
        if (previous?.Task is { } previousTask)
        {
            await previousTask.ConfigureAwait(false);
        }

        var failures = 0;
        while (!run.Token.IsCancellationRequested)
        {
            IsConnecting = true;
            using var socket = await ConnectAsync(run, failures).ConfigureAwait(false);
            if (socket is not null)
            {
                failures = 0;
                await ReceiveAsync(run, socket).ConfigureAwait(false);
            }
            else
            {
                failures++;
            }

            if (!AutoReconnect || run.Token.IsCancellationRequested)
            {
                break;
            }

            try
            {
                await Task.Delay(ReconnectDelay, run.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        lock (_gate)
        {
            // A run that ended on its own (no AutoReconnect) stops being current; a superseded
            // run leaves IsConnecting to its successor.
            if (ReferenceEquals(_run, run))
            {
                _run = null;
            }

            if (_run is null)
            {
                IsConnecting = false;
            }
        }
    }

    /// <summary>One connect attempt; null when it failed or was cancelled.</summary>
    private async Task<Socket?> ConnectAsync(Run run, int failures)
    {
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(run.Token);
        timeout.CancelAfter(ConnectTimeout);
        try
        {
            if (ReceiveBufferSize > 0)
            {
                socket.ReceiveBufferSize = ReceiveBufferSize;
            }

            ApplyKeepAlive(socket);
            await socket.ConnectAsync(run.Host, run.Port, timeout.Token).ConfigureAwait(false);
            return socket;
        }
        catch (Exception ex)
        {
            socket.Dispose();
            if (!run.Token.IsCancellationRequested)
            {
                var reason = ex is OperationCanceledException ? $"no answer within {ConnectTimeout.TotalMilliseconds:0} ms" : ex.Message;
                // Only the first failure of a streak is a warning; the retries every
                // ReconnectDelay would flood the log.
                if (failures == 0)
                {
                    Log.Warning("TcpClientService: connect to {Host}:{Port} failed: {Reason}", run.Host, run.Port, reason);
                }
                else
                {
                    Log.Debug("TcpClientService: connect to {Host}:{Port} failed again ({Count}): {Reason}", run.Host, run.Port, failures + 1, reason);
                }
            }

            return null;
        }
    }

    private void ApplyKeepAlive(Socket socket)
    {
        if (KeepAliveTime <= 0)
        {
            return;
        }

        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
        socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, KeepAliveTime);
        if (KeepAliveInterval > 0)
        {
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, KeepAliveInterval);
        }

        if (KeepAliveRetryCount > 0)
        {
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, KeepAliveRetryCount);
        }
    }

    private async Task ReceiveAsync(Run run, Socket socket)
    {
        Log.Information("TcpClientService: connected to {Host}:{Port} from {Local}", run.Host, run.Port, socket.LocalEndPoint);
        _connectedSocket = socket;
        IsConnecting = false;
        IsConnected = true;
        Raise(() => Connected?.Invoke(this, EventArgs.Empty));

        Exception reason;
        var buffer = new byte[Math.Max(1, ReceiveBufferSize)];
        try
        {
            while (true)
            {
                var length = await socket.ReceiveAsync(buffer.AsMemory(), SocketFlags.None, run.Token).ConfigureAwait(false);
                if (length == 0)
                {
                    reason = new IOException($"{run.Host}:{run.Port} closed the connection");
                    break;
                }

                Raise(() => DataReceived?.Invoke(this, new DataReceivedEventArgs(buffer, length)));
            }
        }
        catch (OperationCanceledException)
        {
            reason = new OperationCanceledException("The connection was stopped by the caller");
        }
        catch (Exception ex)
        {
            reason = ex;
        }

        _connectedSocket = null;
        try
        {
            socket.Shutdown(SocketShutdown.Both);
        }
        catch (Exception)
        {
            // The peer may already be gone.
        }

        Log.Information("TcpClientService: disconnected from {Host}:{Port}: {Reason}", run.Host, run.Port, reason.Message);
        IsConnected = false;
        Raise(() => Disconnected?.Invoke(this, new DisconnectedEventArgs(reason)));
    }

    /// <summary>A throwing handler is logged, so it cannot end the receive loop.</summary>
    private static void Raise(Action raise)
    {
        try
        {
            raise();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "TcpClientService: an event handler threw");
        }
    }

    private void SetField(ref bool field, bool value, [CallerMemberName] string? propertyName = null)
    {
        if (field == value)
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private sealed class Run(string host, int port)
    {
        private readonly CancellationTokenSource _cancellation = new();

        public string Host { get; } = host;
        public int Port { get; } = port;
        public CancellationToken Token => _cancellation.Token;
        public Task? Task { get; set; }

        public void Cancel() => _cancellation.Cancel();
    }
}
