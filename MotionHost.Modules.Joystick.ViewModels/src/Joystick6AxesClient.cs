/*
 * Polls a six-axis joystick over Modbus TCP, turns each axis reading into a smoothed, rate-limited
 * 0–100 value, and raises DataReceived with it. Turning IsEnable on starts a background retry loop
 * (KeepConnect → Connect), which opens the socket and starts a dedicated read thread. Each
 * successful read restarts a 600 ms watchdog timer; if the timer fires, the connection is marked
 * lost and the retry loop starts again. Clear is the shared teardown: it cancels the current read
 * thread and disposes the socket objects. The filter cutoff is persisted through JoystickSettings
 * and can be driven from a log-scale slider.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Modbus.Device;
using MotionHost.Core;
using MotionHost.Cueing.Filters;
using Prism.Commands;
using Serilog;
using Timer = System.Timers.Timer;

namespace MotionHost.Modules.Joystick.ViewModels;

//摇杆类,实现网络通讯协议,实现数据获取
public class Joystick6AxesClient : ViewModelBase, IClient
{
    //摇杆端modbus tcp服务参数 (默认值; 实际地址取自 JoystickSettings 的 DeviceIp/DevicePort)
    public const string DeviceIp = "192.168.1.7";
    public const int DevicePort = 8234;
    private TcpClient? _tcpClient = null;
    private ModbusIpMaster? _modbusIpMaster = null;

    /// <summary>
    /// Bounds for the per-read time step in seconds, so that a stalled or very fast poll cannot
    /// make the filter or rate limiter take an extreme step.
    /// </summary>
    private const double MinDt = 0.0005;
    private const double MaxDt = 0.05;

    /// <summary>
    /// Calibration bounds are copied from settings once, here, so later edits to the settings only
    /// take effect in a new instance.
    /// </summary>
    public Joystick6AxesClient()
    {
        _sensorMaxValue[0] = JoystickSettings.Default.SensorMaxValue0;
        _sensorMaxValue[1] = JoystickSettings.Default.SensorMaxValue1;
        _sensorMaxValue[2] = JoystickSettings.Default.SensorMaxValue2;
        _sensorMaxValue[3] = JoystickSettings.Default.SensorMaxValue3;
        _sensorMaxValue[4] = JoystickSettings.Default.SensorMaxValue4;
        _sensorMaxValue[5] = JoystickSettings.Default.SensorMaxValue5;
        _sensorMinValue[0] = JoystickSettings.Default.SensorMinValue0;
        _sensorMinValue[1] = JoystickSettings.Default.SensorMinValue1;
        _sensorMinValue[2] = JoystickSettings.Default.SensorMinValue2;
        _sensorMinValue[3] = JoystickSettings.Default.SensorMinValue3;
        _sensorMinValue[4] = JoystickSettings.Default.SensorMinValue4;
        _sensorMinValue[5] = JoystickSettings.Default.SensorMinValue5;
        _axes6ConnectionCheckingTimer.Elapsed += _axes6ConnectionCheckingTimer_Elapsed;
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
            OnPropertyChanged();
        }
    }

    private bool _isConnected;
    private bool _isEnable;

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
            OnPropertyChanged();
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
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Enabling starts the retry loop, and it returns at once if already connected. Disabling tears
    /// down the socket and read thread through Disconnect.
    /// </summary>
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
            OnPropertyChanged();
            //是否断开连接以及清除摇杆数据
            if (_isEnable)
            {
                KeepConnect();
            }
            else
            {
                IsConnecting = false;
                Disconnect();
            }
        }
    }

    //防止断开连接后重复创建tcp连接任务，
    // 添加一个连接守卫以及置位和复位
    private int _keepConnectGuard;

    /// <summary>
    /// Runs at most one retry loop at a time. It tries Connect once per second until the client is
    /// disabled, IsConnected becomes true, or a TCP connect succeeds.
    /// </summary>
    private void KeepConnect()
    {
        if (IsConnected)
        {
            return;
        }


        // Atomically claims the guard. A second caller (a watchdog tick or IsEnable) returns here
        // while a loop is already running.
        if (Interlocked.CompareExchange(ref _keepConnectGuard, 1, 0) != 0)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                while (_isEnable && !IsConnected)
                {
                    if (Connect())
                    {
                        // A successful TCP connect only means the socket opened. The watchdog then
                        // decides whether reads actually arrive within 600 ms, and reconnects if
                        // they do not.
                        _axes6ConnectionCheckingTimer.Start();
                        break;
                    }

                    await Task.Delay(1000);
                }
            }
            finally
            {
                // The guard is released even if the loop throws, so a later KeepConnect can start
                // a new loop.
                Volatile.Write(ref _keepConnectGuard, 0);
            }
        });
    }


    //连接摇杆设备
    private bool Connect()
    {
        // Returns true once the TCP connect succeeds and the read thread has started. IsConnected
        // is set later, by the first successful read. On any exception, it stores the message in
        // ErrorMsg, releases the half-built objects and returns false.
        try
        {
            // Cancels any previous read thread and drops its socket first, so only one read loop
            // is ever active per connection attempt.
            Clear();
            IsConnecting = true;
            _tcpClient = new TcpClient();
            _tcpClient.ReceiveTimeout = 1000;
            _tcpClient.SendTimeout = 1000;
            _tcpClient.Connect(JoystickSettings.Default.DeviceIp, JoystickSettings.Default.DevicePort);

            var master = ModbusIpMaster.CreateIp(_tcpClient);
            var cts = new CancellationTokenSource();

            _modbusIpMaster = master;
            _joystickTaskCTS = cts;

            // The master and token are passed in as values rather than read from fields. A thread
            // whose connection was replaced keeps its own objects and stops through its own token.
            var t = new Thread(() => Joystick_DataReceived(master, cts.Token))
            {
                IsBackground = true,
                Name = "Joystick6Axes-Read"
            };
            t.Start();
            return true;
        }
        catch (Exception e)
        {
            ErrorMsg = e.Message;
            Clear();
            return false;
        }
    }

    private void Disconnect()
    {
        IsConnecting = false;

        Clear();
        IsConnected = false;
    }


    private CancellationTokenSource? _joystickTaskCTS = null;

    /// <summary>
    /// Detaches the current token source, Modbus master and TCP client from their fields before
    /// disposing them, so new objects set up by Connect are never touched by this teardown.
    /// </summary>
    private void Clear()
    {
        var cts = _joystickTaskCTS;
        var modbus = _modbusIpMaster;
        var tcp = _tcpClient;


        _joystickTaskCTS = null;
        _modbusIpMaster = null;
        _tcpClient = null;

        // Nothing to release, so there is no dispose task and no log entry.
        if (cts == null && modbus == null && tcp == null)
        {
            return;
        }


        // Cancellation is signalled synchronously, so the read loop sees it on its next check even
        // before disposal runs.
        cts?.Cancel();


        // Disposal runs on the thread pool so the caller, which may be the UI setter, does not
        // block. Disposing the client interrupts a read that is waiting in the read thread.
        _ = Task.Run(() =>
        {
            try
            {
                cts?.Dispose();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Joystick CTS dispose error");
            }

            try
            {
                modbus?.Dispose();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Joystick ModbusIpMaster dispose error");
            }

            try
            {
                tcp?.Dispose();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Joystick TcpClient dispose error");
            }
        });

        Log.Information("JoystickTask.Abort()");
    }


    //检查器，超过600ms无反馈，则重新开始连接
    private readonly Timer _axes6ConnectionCheckingTimer = new Timer(600);

    /// <summary>
    /// Fires only after 600 ms with no successful read, because each read restarts the timer. It
    /// stops itself, marks the connection lost, and retries if the client is still enabled.
    /// </summary>
    private void _axes6ConnectionCheckingTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
        _axes6ConnectionCheckingTimer.Stop();
        IsConnected = false;

        if (IsEnable)
        {
            KeepConnect();
        }
    }


    /// <summary>
    /// Loops until the token is cancelled. Each pass reads, normalizes, filters, rate-limits,
    /// scales and publishes one frame of six axes.
    /// </summary>
    private void Joystick_DataReceived(ModbusIpMaster? master, CancellationToken ct)
    {
        bool warned = false;
        var sw = Stopwatch.StartNew();
        TimeSpan lastTime = TimeSpan.Zero;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Reads eight input registers from unit 1, starting at address 0. Only the first
                // six are used below.
                var data = master.ReadInputRegisters(1, 0, 8);
                var now = sw.Elapsed;
                // Example: reads 10 ms apart give dt = 0.01. The first read measures from the
                // stopwatch start, and a 200 ms gap is cut to 0.05.
                double dt = Math.Clamp((now - lastTime).TotalSeconds, MinDt, MaxDt);
                lastTime = now;
                // Resets the warning flag, so the next failure streak after a success is logged
                // once again.
                warned = false;
                IsConnected = true;
                IsConnecting = false;

                _axes6ConnectionCheckingTimer.Stop();
                _axes6ConnectionCheckingTimer.Start();


                for (int i = 0; i < _sensorData.Length; i++)
                {
                    // Maps each raw value linearly onto 0–100 using its calibration bounds.
                    // Example with the default bounds: raw 2978 gives (2978−996)/(4960−996)×100 =
                    // 50.
                    _sensorData[i] = (float)(data[i] - _sensorMinValue[i]) / (float)(_sensorMaxValue[i] -
                        _sensorMinValue[i]) * 100;

                    // Values below 0.1 are forced to zero, which removes small noise near the
                    // bottom. The clamp that follows keeps the rest within 0–100.
                    if (_sensorData[i] < 0.1)
                    {
                        _sensorData[i] = 0;
                    }

                    if (_sensorData[i] > 100)
                    {
                        _sensorData[i] = 100;
                    }
                    else if (_sensorData[i] < 0)
                    {
                        _sensorData[i] = 0;
                    }
                }

                // Low-pass filters all six axes into _sensorLp2 using the current cutoff and the
                // measured dt. The output is clamped again because the filter can overshoot the
                // 0–100 range.
                _filter.Apply(_sensorData, ref _sensorLp2, FilterCutoffHz, dt);
                for (int i = 0; i < 6; i++)
                {
                    if (_sensorLp2[i] > 100)
                    {
                        _sensorLp2[i] = 100;
                    }
                    else if (_sensorLp2[i] < 0)
                    {
                        _sensorLp2[i] = 0;
                    }
                }

                for (int i = 0; i < Sensor.Count; i++)
                {
                    Sensor[i] = _sensorLp2[i];
                }

                //按速度缩放限制每帧最大变化量
                float maxChangePerFrame = (float)(BaseMaxChangeRatePerSecond * VelocityScale * dt);

                // Moves each axis toward its filtered value by at most maxChangePerFrame. Example:
                // at scale 1 and dt 0.01 the limit is 1180×1×0.01 = 11.8, so a jump from 0 to 50
                // takes five frames.
                for (int i = 0; i < 6; i++)
                {
                    float delta = _sensorLp2[i] - _previousSensorData[i];
                    if (Math.Abs(delta) > maxChangePerFrame)
                    {
                        delta = Math.Sign(delta) * maxChangePerFrame;
                    }

                    _sensorDataLimited[i] = _previousSensorData[i] + delta;
                    // The limited, unscaled value is stored, so AmplitudeScale never feeds back
                    // into the rate limiter.
                    _previousSensorData[i] = _sensorDataLimited[i];
                }

                // Scaling is skipped when the factor is effectively 1.
                if (Math.Abs(AmplitudeScale - 1f) > 0.0001f)
                {
                    for (int i = 0; i < _sensorDataLimited.Length; i++)
                    {
                        _sensorDataLimited[i] *= AmplitudeScale;
                    }
                }

                // Handlers receive the same buffer instance on every frame, and its contents are
                // overwritten by the next read.
                DataReceived?.Invoke(this, _sensorDataLimited);
            }
            catch (Exception ex)
            {
                // Cancellation, including the socket being disposed during teardown, ends the loop
                // quietly instead of being treated as a read failure.
                if (ct.IsCancellationRequested)
                {
                    break;
                }

                if (!warned)
                {
                    warned = true;
                    Log.Warning(ex, "6轴摇杆 Modbus 读失败, 将持续重试");
                }

                // Waiting on the token's handle makes the 100 ms pause between retries end early
                // when teardown cancels.
                ct.WaitHandle.WaitOne(100);
            }
        }

        Log.Information("6轴摇杆 读循环退出");
    }

    /// <summary>
    /// Raised on the read thread, not the UI thread.
    /// </summary>
    public event EventHandler<float[]>? DataReceived;


    //缩放系数
    private float _velocityScale = 1f;
    private float _amplitudeScale = 1f;

    //实时缩放系数
    public float VelocityScale
    {
        get => _velocityScale;
        set
        {
            if (_velocityScale == value)
            {
                return;
            }

            _velocityScale = value;
            OnPropertyChanged();
        }
    }

    public float AmplitudeScale
    {
        get => _amplitudeScale;
        set
        {
            if (_amplitudeScale == value)
            {
                return;
            }

            _amplitudeScale = value;
            OnPropertyChanged();
        }
    }


    //pc上显示实时波形用=========================
    private float[] _rawValues = new float[6];

    private ObservableCollection<float> _sensor = new ObservableCollection<float>() { 0, 0, 0, 0, 0, 0 };
    /// <summary>
    /// Fallback calibration bounds. The constructor overwrites them with the values from
    /// JoystickSettings.
    /// </summary>
    private readonly int[] _sensorMaxValue = [4960, 4960, 4960, 4960, 4960, 4960];
    private readonly int[] _sensorMinValue = [996, 996, 996, 996, 996, 996];
    private readonly float[] _sensorDataLimited = new float[7];
    /// <summary>
    /// Last output of the rate limiter per axis. It starts at zero, so outputs ramp up from zero
    /// after the instance is created.
    /// </summary>
    private readonly float[] _previousSensorData = new float[7];

    public ObservableCollection<float> Sensor
    {
        get => _sensor;
        set
        {
            if (Equals(_sensor, value))
            {
                return;
            }

            _sensor = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Scratch buffers reused by every read: the normalized values and the filter output.
    /// </summary>
    private float[] _sensorData = new float[6];
    private float[] _sensorLp2 = new float[6];
    private readonly TimedSecondOrder6AxisLowPassFilter _filter = new(1.0);

    /// <summary>
    /// 从 JoystickSettings.json 的 FilterCutoffHz 还原
    /// </summary>
    private float _filterCutoffHz = Math.Clamp(JoystickSettings.Default.FilterCutoffHz, MinFilterCutoffHz, MaxFilterCutoffHz);

    /// <summary>
    /// 基准最大变化率（1/s）。每帧最大变化量 = BaseMaxChangeRatePerSecond * VelocityScale * dt。
    /// </summary>
    public const float BaseMaxChangeRatePerSecond = 1180f;

    /// <summary>
    /// Bounds applied to the cutoff whether it is set directly, through the slider, or loaded from
    /// settings.
    /// </summary>
    public const float MinFilterCutoffHz = 1f;
    public const float MaxFilterCutoffHz = 20f;
    public const float DefaultFilterCutoffHz = 6.5f;

    /// <summary>
    /// 实时截止频率（Hz），取值范围 MinFilterCutoffHz ~ MaxFilterCutoffHz。
    /// 改变值时立即写入 FilterCutoffHz 并刷新滑条位置
    /// </summary>
    public float FilterCutoffHz
    {
        get => _filterCutoffHz;
        set
        {
            // The incoming value is compared before clamping, so an out-of-range value still
            // clamps, saves and notifies.
            if (_filterCutoffHz == value)
            {
                return;
            }

            _filterCutoffHz = Math.Clamp(value, MinFilterCutoffHz, MaxFilterCutoffHz);
            // The slider position is derived from the cutoff, so it is notified together with the
            // cutoff.
            OnPropertyChanged(nameof(FilterSliderPosition));
            OnPropertyChanged();
            // 持久化到 JoystickSettings.json
            JoystickSettings.Default.FilterCutoffHz = _filterCutoffHz;
            JoystickSettings.Default.Save();
        }
    }

    /// <summary>
    /// 滑条位置 0~1（对数刻度），位置0=1.0Hz，位置1=20.0Hz
    /// </summary>
    public double FilterSliderPosition
    {
        // Log-scale mapping: ln(f/1)/ln(20). Example: the default 6.5 Hz gives about 1.872/2.996 ≈
        // 0.625.
        get => Math.Log(FilterCutoffHz / MinFilterCutoffHz) / Math.Log(MaxFilterCutoffHz / MinFilterCutoffHz);
        set
        {
            if (FilterSliderPosition == value)
            {
                return;
            }

            // Inverse mapping: position 0.5 gives 1×20^0.5 ≈ 4.47 Hz, after which the cutoff
            // setter clamps, saves and notifies.
            FilterCutoffHz = (float)(MinFilterCutoffHz * Math.Pow(MaxFilterCutoffHz / MinFilterCutoffHz, value));
            OnPropertyChanged();
        }
    }

    private DelegateCommand? _resetFilterCutoffCommand;

    /// <summary>恢复默认滤波截止频率（DefaultFilterCutoffHz）的命令，绑定于重置按钮</summary>
    public DelegateCommand ResetFilterCutoffCommand => _resetFilterCutoffCommand ??= new DelegateCommand(() =>
    {
        // Goes through the property setter, so the reset is also clamped, saved and notified.
        FilterCutoffHz = DefaultFilterCutoffHz;
    });
    //pc上显示实时波形用=========================
}

/// <summary>
/// 摇杆配置，保存于 JoystickSettings.json（滤波截止频率、传感器标定值及电机配置参数）
/// </summary>
class JoystickSettings : MotionHost.ViewModels.Settings.JsonStorage
{
    /// <summary>
    /// Lazily created shared instance, returned by Default.
    /// </summary>
    private static JoystickSettings _default;

    /// <summary>
    /// 摇杆实时滤波截止频率（Hz），用于响应频率调节
    /// </summary>
    public float FilterCutoffHz { get; set; } = 6.5f;

    public float motion_longside { get; set; } = 1200;
    public float motion_shortSide { get; set; } = 250;
    public float base_longside { get; set; } = 1600;
    public float base_shortside { get; set; } = 250;
    public float zero_length { get; set; } = 550;
    public float MaxStroke { get; set; } = 450;

    public int SensorMinValue0 { get; set; } = 996;
    public int SensorMinValue1 { get; set; } = 996;
    public int SensorMinValue2 { get; set; } = 996;
    public int SensorMinValue3 { get; set; } = 996;
    public int SensorMinValue4 { get; set; } = 996;
    public int SensorMinValue5 { get; set; } = 996;
    public int SensorMaxValue0 { get; set; } = 4960;
    public int SensorMaxValue1 { get; set; } = 4960;
    public int SensorMaxValue2 { get; set; } = 4960;
    public int SensorMaxValue3 { get; set; } = 4960;
    public int SensorMaxValue4 { get; set; } = 4960;
    public int SensorMaxValue5 { get; set; } = 4960;


    public bool IsKnobEnable { get; set; }

    /// <summary>摇杆端 Modbus TCP 服务的地址与端口</summary>
    public string DeviceIp { get; set; } = Joystick6AxesClient.DeviceIp;
    public int DevicePort { get; set; } = Joystick6AxesClient.DevicePort;

    public static JoystickSettings Default
    {
        get
        {
            // The first access creates the instance and calls Load. Later accesses return the same
            // object without reloading.
            if (_default == null)
            {
                _default = new JoystickSettings();
                _default.Load();
            }

            return _default;
        }
    }


    /// <summary>
    /// Fixes the storage file name used by the inherited load and save methods.
    /// </summary>
    public JoystickSettings()
    {
        StorageFileName = "JoystickSettings.json";
    }
}
