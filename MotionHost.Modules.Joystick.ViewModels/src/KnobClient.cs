// ReSharper disable InconsistentNaming
using MotionHost.Core;
using MotionHost.ViewModels;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading.Tasks;
using System.Timers;
using System.Management;
using System.Threading;

namespace MotionHost.Modules.Joystick.ViewModels;

/// <summary>
/// Polls a rotary knob over a serial port. A 30 ms timer sends a read request and turns the latest
/// reply into a filtered multi-turn Angle. A 600 ms watchdog clears IsConnected when those ticks
/// stop, and a background retry loop reconnects while IsEnable is true. Timer callbacks run on
/// thread-pool threads, so the connection and tick state is shared across threads and guarded with
/// Interlocked flags.
/// </summary>
public class KnobClient : ViewModelBase, IClient, IDisposable
{
    /// <summary>
    /// Watchdog that every successful read tick restarts; if 600 ms pass without a restart, its
    /// handler marks the link as lost.
    /// </summary>
    private readonly System.Timers.Timer _serialPortCheckingTimer = new (600);
    private readonly System.Timers.Timer _serialReadTimer;
    /// <summary>
    /// The 33.33 sample rate matches the 30 ms read tick (1000 / 30). The filter is created once
    /// and keeps its history across reconnects.
    /// </summary>
    private readonly LowPassFilter_7Axis _filter7 = new(0.3, 33.33); //初始过滤器

    /// <summary>
    /// Matched as a substring of each port's WMI Caption, not against the port name.
    /// </summary>
    public const string KnobDeviceName = "Silicon Labs CP210x USB to UART Bridge";

    public KnobClient()
    {
        _serialPortCheckingTimer.Elapsed += SerialPortCheckingTimer_Elapsed;
        _serialReadTimer = new System.Timers.Timer(30);
        _serialReadTimer.Elapsed += SerialReadTimer_Elapsed;
    }

    private string _portName;

    public string PortName
    {
        get => _portName;
        private set
        {
            if (string.Equals(_portName, value, StringComparison.Ordinal))
            {
                return;
            }

            _portName = value;
            OnPropertyChanged(nameof(PortName));
        }
    }


    private SerialPortDataReader _serialPortDataReader;

    private int _receiveCount;
    public int ReceiveCount
    {
        get => _receiveCount;
        private set
        {
            if (_receiveCount == value)
            {
                return;
            }

            _receiveCount = value;
            OnPropertyChanged(nameof(ReceiveCount));
        }
    }


    private float _turnSensorLastValue;

    private int _numberOfTurns;
    public int NumberOfTurns
    {
        get => _numberOfTurns;
        set
        {
            if (_numberOfTurns == value)
            {
                return;
            }

            _numberOfTurns = value;
            OnPropertyChanged(nameof(NumberOfTurns));
        }
    }


    private bool _isConnecting;
    public bool IsConnecting
    {
        get => _isConnecting;
        private set
        {
            if (_isConnecting == value)
            {
                return;
            }

            _isConnecting = value;
            OnPropertyChanged(nameof(IsConnecting));
        }
    }


    private bool _isConnected;
    public bool IsConnected
    {
        get => _isConnected;
        private set
        {
            if (_isConnected == value)
            {
                return;
            }

            _isConnected = value;
            OnPropertyChanged(nameof(IsConnected));
        }
    }


    private bool _isEnable;
    public bool IsEnable
    {
        get => _isEnable;
        set
        {
            if (_isEnable == value)
            {
                return;
            }

            _isEnable = value;
            OnPropertyChanged(nameof(IsEnable));
            // Enabling starts the background retry loop. Disabling closes the port at once, and
            // the loop sees _isEnable false on its next check and ends.
            if (_isEnable)
            {
                this.KeepConnect();
            }
            else
            {
                this.Disconnect();
            }
        }
    }

    // 连接守护循环的重入门禁,防止多次置 IsEnable 后产生多份守护循环并发枚举 WMI
    private int _keepConnectGuard;

    // 每成功建立一次连接即累加,用于判断本次日志内该读数是第几轮
    private int _reconnectCount;

    /// <summary>
    /// Returns immediately. The loop runs on the thread pool, tries to open the port once a second,
    /// and stops when an attempt succeeds or IsEnable turns false. Success here only means the port
    /// opened; IsConnected itself turns true on the first read tick.
    /// </summary>
    private void KeepConnect()
    {
        if (IsConnected)
        {
            return;
        }

        // 已有守护循环在跑时直接返回;返回时 IsConnecting 保持 true,由在跑的循环在结束时统一清零,
        // 否则会因 finally 的清零而与在跑的循环相互打架
        if (Interlocked.CompareExchange(ref _keepConnectGuard, 1, 0) != 0)
        {
            return;
        }

        Task.Run(async () =>
        {
            IsConnecting = true;
            try
            {
                // IsEnable 变回 false 时必须停: 旧版仅判 !IsConnected 会盲跑导致 Disconnect 后无法再连
                while (_isEnable && !IsConnected)
                {
                    bool connected = this.ConnectRealSerialPort();
                    if (connected)
                    {
                        break;
                    }

                    await Task.Delay(1000);
                }
            }
            finally
            {
                Volatile.Write(ref _keepConnectGuard, 0);
                IsConnecting = false;
            }
        });
    }

    /// <summary>
    /// Makes one synchronous attempt without the retry loop or its guard. IsConnected is cleared
    /// first and is set again only by the first read tick after a successful open, about 30 ms
    /// later.
    /// </summary>
    public bool Connect()
    {
        IsConnected = false;
        IsConnecting = true;
        try
        {
            return this.ConnectRealSerialPort();
        }
        finally
        {
            IsConnecting = false;
        }
    }

    /// <summary>
    /// Finds the knob's port by WMI, replaces any earlier reader, resets the turn state and starts
    /// both timers. It returns false with ErrorMsg set when no port matches or when opening fails.
    /// </summary>
    private bool ConnectRealSerialPort()
    {
        // 连接发起处墙上时钟,配合 ThreadPoolLatencyMonitor.LastLatencyMs 判定哪段耗时:
        // WMI 枚举在 ThreadPool 线程同步执行,一旦该线程被后台 MCP TCP accept 或其他定时器借走,
        // IsConnecting 会保持 true 直到 Task.Run 那 1 秒恢复,猜原因没意义,把数据说出来
        long startTicks = Stopwatch.GetTimestamp();
        double ElapsedMs() => (Stopwatch.GetTimestamp() - startTicks) * 1000.0 / Stopwatch.Frequency;

        Serilog.Log.Information("旋钮 ConnectRealSerialPort 开始 (线程 {ThreadId}, 是否线程池线程={IsPool})",
            Environment.CurrentManagedThreadId, Thread.CurrentThread.IsThreadPoolThread);

        SerialPortHelper.ListAllSerialPorts(); // 调试级枚举,内部逐端口发 WMI 查询
        double phaseMs = ElapsedMs();

        var portName = SerialPortHelper.FindSerialPortByDeviceName(KnobDeviceName);
        Serilog.Log.Information("旋钮 WMI 枚举完成: ListAllSerialPorts {ListMs:0}ms + FindSerialPortByDeviceName {FindMs:0}ms = {TotalMs:0}ms, 找到 {Port}",
            phaseMs, ElapsedMs() - phaseMs, ElapsedMs(), portName ?? "(无)");

        if (portName == null)
        {
            // 枚举失败是常态: Win32_PnPEntity 首次 Get 冷启动可耗时数秒且偶发超时,USB 抖动/瞬时拔插
            // 同样会短暂让 Caption 不含设备名。掉一次没事自然重试
            ErrorMsg = $"{CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResSerialDeviceNotFound")}{Environment.NewLine}{KnobDeviceName}";
            return false;
        }

        try
        {
            _serialPortDataReader?.ClosePort();
            // The reader's constructor catches a failed Open and only prints it. A bad port
            // therefore shows up as an exception from the first Write in SetZero or from
            // DiscardInBuffer, and the catch below turns that into Disconnect and false.
            _serialPortDataReader = new SerialPortDataReader(portName, 115200);
            // With the last reading reset to 0, a first sample below 300° leaves the count at 0,
            // but one above 300° counts a turn down. For example, pos 350 gives NumberOfTurns -1
            // and an unscaled angle of -10.
            _turnSensorLastValue = 0;
            this.NumberOfTurns = 0;
            // Writes through the new reader, so it has to come after the reader is created.
            this.SetZero();
            // Drops any bytes still in the driver's receive buffer before polling starts.
            _serialPortDataReader.SerialPort.DiscardInBuffer();
            _serialReadTimer.Start();
            this.ReceiveCount = 0;
            _serialPortCheckingTimer.Start();
            this.PortName = portName;
            // _reconnectCount only increases here, so it counts successful opens, including the
            // first one.
            Serilog.Log.Information("旋钮 连接成功 ({Port}), 计数归零; 本次连接总耗时 {Elapsed:0}ms, 累计重连 {Reconnects} 次",
                portName, ElapsedMs(), ++_reconnectCount);
            return true;
        }
        catch (Exception e)
        {
            this.Disconnect();
            ErrorMsg = $"{CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResSerialPortConnectionFailed")}{Environment.NewLine}{e.Message}";
            return false;
        }
    }

    /// <summary>
    /// Writes a fixed byte sequence. A null reader makes this a no-op; a closed port throws, which
    /// the catch in ConnectRealSerialPort handles.
    /// </summary>
    private void SetZero()
    {
        byte[] cmdSetZero = [0x01, 0x06, 0x00, 0x08, 0x00, 0x01, 0xC9, 0xC8];
        _serialPortDataReader?.SerialPort.Write(cmdSetZero, 0, cmdSetZero.Length);
    }

    /// <summary>
    /// Fires only when 600 ms pass with no restart from a read tick, for example after the read
    /// timer stops on an I/O error. It logs only if the client still looked connected.
    /// </summary>
    private void SerialPortCheckingTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
        // 带上线程池排队延迟数字,用于判断回调迟到是否因线程池 worker 被其他长任务借走
        if (IsConnected)
        {
            Serilog.Log.Warning("旋钮 断线检测触发 (600ms 无读循环): 本次连接已跑 {Count} 拍, 线程池排队延迟 {PoolLatency:0}ms",
                ReceiveCount, ThreadPoolLatencyMonitor.Default.LastLatencyMs);
        }
        // System.Timers.Timer repeats by default, so until it is stopped this runs every 600 ms.
        // Later runs find IsConnected already false and log nothing.
        this.IsConnected = false; //如果> 600ms 没收到回复的话，认为处于断开连接的状态
    }

    private float _baseAngle;
    public float BaseAngle
    {
        get => _baseAngle;
        set
        {
            if (_baseAngle == value)
            {
                return;
            }

            _baseAngle = value;
            OnPropertyChanged(nameof(BaseAngle));
        }
    }

    /// <summary>
    /// Raised once per read tick after the angle update, including ticks whose read failed.
    /// </summary>
    public event EventHandler DataReceived;


    private float _angle;
    public float Angle { get=> _angle;
        private set
        {
            if (_angle == value)
            {
                return;
            }

            _angle = value;
            OnPropertyChanged(nameof(Angle));
        }
    }


    private float _amplitudeScale = 0.2f; //振幅比例，最大旋钮的90圈 => 平动幅度为9个6度

    public float AmplitudeScale {
        get=> _amplitudeScale;
        set
        {
            if (_amplitudeScale == value)
            {
                return;
            }

            _amplitudeScale = value;
            OnPropertyChanged(nameof(AmplitudeScale));
        }
    }


    private bool _canChangeAmplitudeScale7;

    public bool CanChangeAmplitudeScale7
    {
        get => _canChangeAmplitudeScale7;
        private set
        {
            if (_canChangeAmplitudeScale7 == value)
            {
                return;
            }

            _canChangeAmplitudeScale7 = value;
            OnPropertyChanged(nameof(CanChangeAmplitudeScale7));
        }
    }

    // 重入防护: Timer.Stop() 不等在跑的回调退出,30ms 周期若一拍迟到,回调会并发执行,
    // 导致写帧互相穿插、圈数计数乱跳、串口异常被吞掉的概率变大
    private int _inTimerCallback;
    /// <summary>
    /// Stopwatch timestamp of the last reentry warning; it stays 0 until the first warning.
    /// </summary>
    private long _lastReentrantLogTicks;
    /// <summary>
    /// Total skipped ticks for the life of the object; never reset.
    /// </summary>
    private long _skippedTickCount;

    // 每拍都写读寄存器命令;勿用 DiscardInBuffer+Sleep(40) 的“同步”方式,实测收不全的帧更多
    private void SerialReadTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
        // Only one tick body runs at a time. An overlapping tick is dropped, not queued.
        if (Interlocked.CompareExchange(ref _inTimerCallback, 1, 0) != 0)
        {
            // 限频: 超 30ms 间隔重入本不应发生,节流为 5s/条,同时提示业务侧被挤占延迟
            long skipped = Interlocked.Increment(ref _skippedTickCount);
            long nowTicks = Stopwatch.GetTimestamp();
            long lastLogTicks = Interlocked.Read(ref _lastReentrantLogTicks);
            // Throttle example: reentries at 0 s, 2 s and 6 s log at 0 s and 6 s, while the 2 s
            // one only raises the skipped count.
            if (lastLogTicks == 0 || (nowTicks - lastLogTicks) * 1000.0 / Stopwatch.Frequency >= 5000)
            {
                Interlocked.Exchange(ref _lastReentrantLogTicks, nowTicks);
                Serilog.Log.Warning("旋钮 30ms 定时器回调重入, 跳过本拍 (累计跳过 {Skipped} 拍); 线程池排队延迟 {PoolLatency:0}ms",
                    skipped, ThreadPoolLatencyMonitor.Default.LastLatencyMs);
            }
            return;
        }

        try
        {
            // Counts ticks, not valid frames; the reader keeps its own frame count.
            this.ReceiveCount++;

            try
            {
                byte[] cmd = [0x01, 0x03, 0x00, 0x00, 0x00, 0x01, 0x84, 0x0A];
                _serialPortDataReader.SerialPort.Write(cmd, 0, cmd.Length);

                // The watchdog is restarted only after the write succeeds. It therefore measures
                // whether ticks keep writing, not whether the device answers.
                _serialPortCheckingTimer.Stop();
                _serialPortCheckingTimer.Start();
                // Cleared on every successful write, so an earlier connection error disappears
                // once polling works.
                this.ErrorMsg = null;

                IsConnected = true;
                // Value is the last frame parsed by the reader's receive handler on another
                // thread, so it may answer an earlier request. Value 16384 maps to 90°, and 65535
                // to just under 360°.
                float pos = _serialPortDataReader.Value / 65536.0f * 360;

                // 圈数计数: 60°/300° 是阈值(形成死区,边界位置稳定不抖),
                // 勿自行"简化"成 != 比较,否则会出现 0↔360 快速震荡致 Angle 尖刺
                if (pos < 60)
                {
                    // Examples: last 350° then 10° adds a turn, and last 10° then 350° removes
                    // one. A jump from 350° to 100° lands in neither band and counts nothing.
                    if (_turnSensorLastValue > 300) { NumberOfTurns++; }
                }
                else if (pos > 300)
                {
                    if (_turnSensorLastValue < 60) { NumberOfTurns--; }
                }
                _turnSensorLastValue = pos;

                // Example: 2 turns at 45° gives 765°. Scaled by 0.2 that is 153°, which is then
                // filtered and offset by BaseAngle.
                float angle = NumberOfTurns * 360 + pos;
                // Skipping the multiply when the scale is within 0.0001 of 1 leaves the value
                // exact at scale 1.
                if (Math.Abs(AmplitudeScale - 1) > 0.0001f) { angle *= AmplitudeScale; }
                Angle = _filter7.Apply(angle) - BaseAngle;
                // Scale changes are allowed only while the output stays within ±3°.
                CanChangeAmplitudeScale7 = Math.Abs(Angle) <= 3;
            }
            catch (IOException ex)
            {
                // Stopping the read timer ends further ticks, so the watchdog also fires within
                // 600 ms. The old reader stays open until a later attempt finds a port, then
                // closes and replaces it.
                _serialReadTimer.Stop();
                this.ErrorMsg = ex.Message;
                Serilog.Log.Error(ex, "旋钮 串口读写失败 (IOException) → 触发重连; 本次连接已跑 {Count} 拍, 线程池排队延迟 {PoolLatency:0}ms",
                    ReceiveCount, ThreadPoolLatencyMonitor.Default.LastLatencyMs);
                // Must be cleared before KeepConnect, which returns early while IsConnected is
                // true.
                IsConnected = false;
                this.KeepConnect();
            }
            catch (Exception ex)
            {
                _serialReadTimer.Stop();
                this.ErrorMsg = ex.Message;
                Serilog.Log.Error(ex, "旋钮 串口读写失败 ({Type}) → 触发重连; 本次连接已跑 {Count} 拍, 线程池排队延迟 {PoolLatency:0}ms",
                    ex.GetType().Name, ReceiveCount, ThreadPoolLatencyMonitor.Default.LastLatencyMs);
                IsConnected = false;
                this.KeepConnect();
            }

            // 数据接收通知需要放到外面，否则在数据接收处理过程中，有可能报告端口被关闭异常
            try
            {
                // Handlers run on this timer's thread-pool thread, not the UI thread.
                DataReceived?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // 不吞成 Debug: 订阅者多为 UI 线程,异常被吞会让屏幕上的值静默停滞
                Serilog.Log.Error(ex, "旋钮 DataReceived 订阅者抛异常");
            }
        }
        finally
        {
            // Released in finally, so an exception from the tick body cannot leave every later
            // tick skipped.
            Volatile.Write(ref _inTimerCallback, 0);
        }
    }




    /// <summary>
    /// Repeated calls only stop the timers again, since the reader is set to null after closing.
    /// This does not end a running retry loop; that loop exits only when IsEnable is false or a
    /// connection succeeds.
    /// </summary>
    public void Disconnect()
    {
        _serialPortCheckingTimer.Stop();
        if (_serialPortDataReader != null)
        {
            _serialPortDataReader.ClosePort();
            _serialPortDataReader = null;
        }

        _serialReadTimer.Stop();
        this.PortName = null;
        this.IsConnected = false;
        this.IsConnecting = false;
        
    }

    private string _errorMsg;

    public string ErrorMsg
    {
        get => _errorMsg;
        private set
        {
            if (string.Equals(_errorMsg, value, StringComparison.Ordinal))
            {
                return;
            }

            _errorMsg = value;
            OnPropertyChanged(nameof(ErrorMsg));
        }
    }

    public void Dispose()
    {
        _serialPortDataReader?.Dispose();
        _serialPortCheckingTimer.Dispose();
        _serialReadTimer.Dispose();
    }
}
