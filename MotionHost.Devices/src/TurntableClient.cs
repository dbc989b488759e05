/*
 * Maintains a UDP link to a turntable controller, turns its fixed-size status frames into bindable
 * properties, and sends position and power commands back. Each new connection starts a background
 * worker that reads device parameters over TFTP and publishes the firmware version and limits, or
 * a classified failure. Until limits are published, position commands are dropped. Every received
 * datagram also advances an optional speed-limited ramp toward a target, and completes that ramp's
 * task once the measured angle is within tolerance. LocalIP, LocalPort, RemoteIP and RemotePort
 * must be set before Connect, or before IsEnable is set to true.
 */
namespace MotionHost.Devices
{
    using ValteNo.CommonModule;
    using MotionHost.Core;
    using MotionHost.Core.DataStruct;
    using MotionHost.Core.Enums;
    using Serilog;
    using System;
    using System.Diagnostics;
    using System.Net;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;

    public class TurntableClient : ViewModelBase
    {
        private static TurntableClient? _default;
        /// <summary>
        /// The shared instance is created on the first read of Default. The public constructor
        /// still allows separate instances, each with its own UDP client.
        /// </summary>
        public static TurntableClient Default => _default ?? (_default = new TurntableClient());
        /// <summary>
        /// Raised after every received datagram, including ones whose length does not match
        /// MotionToHost, and only after the ramp has been advanced.
        /// </summary>
        public event EventHandler? Tick;
        private readonly AutoUdpClient _autoUdpClient = new();
        public TurntableClient()
        {
            // Wires the owned UDP client's events to this instance; all state updates below are
            // driven from these handlers.
            _autoUdpClient.DataReceived += AutoUdpClient_DataReceived ;
            _autoUdpClient.ErrorChanged += AutoUdpClient_ErrorChanged ;
            _autoUdpClient.IsConnectedChanged += AutoUdpClient_IsConnectedChanged ;
            _autoUdpClient.IsConnectingChanged += AutoUdpClient_IsConnectingChanged ;
            _autoUdpClient.Opened += AutoUdpClient_Opened ;
        }

        /// <summary>
        /// On connect, clears the previous failure and queues a parameter read. On disconnect,
        /// drops version and limits, so position commands are refused until a later read succeeds.
        /// </summary>
        private void AutoUdpClient_IsConnectedChanged(object? sender, EventArgs e)
        {
            Log.Information("Turntable 连接状态 {State}; 线程池排队延迟 {PoolLatency:0}ms",
                IsConnected ? "已连接" : "未连接", ThreadPoolLatencyMonitor.Default.LastLatencyMs);
            OnPropertyChanged(nameof(IsConnected));
            // SupportsServoToggle is computed from IsConnected, so it must be notified with it.
            OnPropertyChanged(nameof(SupportsServoToggle));
            if (IsConnected)
            {
                IsParametersReadFailed = false;
                ParametersFailure = null;

                RequestReadParameters();
            }
            else
            {
                // A null Limits makes TransmitValue and the ramping SendValue return without
                // sending.
                Version = null;
                Limits = null;
                IsParametersReadFailed = false;
                ParametersFailure = null;
            }
        }
        private void AutoUdpClient_IsConnectingChanged(object? sender, EventArgs e)
        {
            OnPropertyChanged(nameof(IsConnecting));
        }

        /// <summary>
        /// IsEnable != IsConnected；Connect->IsEnable=true->xxx->IsEnable=false->Disconnect
        /// </summary>
        public bool IsConnected => Test_IsConnectedOverride ?? _autoUdpClient.IsConnected;
        public bool IsConnecting => _autoUdpClient.IsConnecting;
        /// <summary>
        /// Combines the converter's text with the raw numeric value in parentheses, for example
        /// "text(3)".
        /// </summary>
        public string StatusStr => $"{StatusWordConverter.StatusWordToString(StatusWord)}({(uint)StatusWord})";
        public eState StatusWord
        {
            get => _statusWord;
            // StatusStr, IsServoOff and IsServoEnabled are derived from the status word, so each
            // is notified with it.
            set { if (_statusWord != value) { _statusWord = value; OnPropertyChanged(nameof(StatusStr)); OnPropertyChanged(nameof(IsServoOff)); OnPropertyChanged(nameof(IsServoEnabled)); OnPropertyChanged(nameof(StatusWord)); } }
        }
        public bool IsServoOff => StatusWord == eState.STATE_OFF;
        /// <summary>
        /// Relies on the declaration order of eState: reordering its members changes which states
        /// fall inside the two ranges treated as not enabled.
        /// </summary>
        public bool IsServoEnabled => StatusWord switch
        {
            eState.STATE_OFF
                or (>= eState.eState_puResetError
                and <= eState.eState_eEnableAxisPowerorPowerUpError)
                or (>= eState.eStop_output_Start
                and <= eState.eStop_output_Error) => false,
            _ => true,
        };

        /// <see cref="TFTPBaseParasReader"/>
        public const int DefaultTftpPort = 10069;
        private int _tftpPort = DefaultTftpPort;

        /// <summary>TFTP 端口；超出 1..65535 时回到默认端口。</summary>
        public int TftpPort
        {
            get => _tftpPort;
            // An out-of-range input such as 0 or 70000 is stored as 10069. The early return
            // compares the raw input, so an invalid value still raises a notification when the
            // stored port does not change.
            set { if (_tftpPort == value) return; _tftpPort = value is >= 1 and <= 65535 ? value : DefaultTftpPort; OnPropertyChanged(nameof(TftpPort)); }
        }
        private string? _version;
        public string? Version
        {
            get => _version;
            // Compared ordinally. SupportsServoToggle is notified too, because it depends on the
            // version.
            private set { if (string.Equals(_version, value, StringComparison.Ordinal)) return; _version = value; OnPropertyChanged(nameof(SupportsServoToggle)); OnPropertyChanged(nameof(Version)); }
        }
        public bool SupportsServoToggle =>
            IsConnected && MotionBase.IsServoToggleVersion(Version);
        private TurntableLimits? _limits;
        public TurntableLimits? Limits
        {
            get => _limits;
            private set { if (_limits != value) { _limits = value; OnPropertyChanged(nameof(Limits)); } }
        }

        private bool _isParametersReadFailed;
        /// <summary>读参数失败时拒绝转台动作。</summary>
        public bool IsParametersReadFailed
        {
            get => _isParametersReadFailed;
            // Stays true from a failed read until a later read succeeds; it is not cleared when a
            // new read merely starts.
            private set { if (_isParametersReadFailed == value) return; _isParametersReadFailed = value; OnPropertyChanged(nameof(IsParametersReadFailed)); }
        }

        private TurntableParametersFailure? _parametersFailure;
        /// <summary>最近一次读参数失败的可操作原因；成功后为 null。</summary>
        public TurntableParametersFailure? ParametersFailure
        {
            get => _parametersFailure;
            private set
            {
                if (_parametersFailure == value) return;
                _parametersFailure = value;
                // 界面绑定的是摘要属性，原因变化时一并通知。
                OnPropertyChanged(nameof(ParametersFailureSummary));
                OnPropertyChanged(nameof(ParametersFailureMessage));
                OnPropertyChanged(nameof(ParametersFailure));
            }
        }

        /// <summary>两行详细消息的第一行；失败原因已知时点名出来。</summary>
        public string ParametersFailureSummary
        {
            get
            {
                // A single local read, so the null check and the formatting see the same failure
                // object.
                var failure = ParametersFailure;
                return failure == null
                    ? Resource("LangResTurntableParametersUnavailable")
                    : Format("LangResTurntableParametersUnavailableWithReason", ReasonText(failure));
            }
        }

        /// <summary>
        /// The summary line comes first; when a failure is known, its Detail is appended on a
        /// second line.
        /// </summary>
        public string ParametersFailureMessage => ParametersFailure is { } failure
            ? ParametersFailureSummary + Environment.NewLine + failure.Detail
            : ParametersFailureSummary;

        /// <summary>
        /// Test hooks go through the private setters so that change notifications fire as in real
        /// use.
        /// </summary>
        internal void Test_SetLimits(TurntableLimits? limits) => Limits = limits;
        internal void Test_SetParametersFailure(TurntableParametersFailure? failure) => ParametersFailure = failure;
        internal Func<bool>? Test_ReadParametersOverride
        {
            get => _test_ReadParametersOverride;
            set { if (!Equals(_test_ReadParametersOverride, value)) { _test_ReadParametersOverride = value; OnPropertyChanged(nameof(Test_ReadParametersOverride)); } }
        }
        private Func<bool>? _test_ReadParametersOverride;
        /// <summary>null = 真实连接状态；单测置位驱动掉线/重连场景。</summary>
        internal bool? Test_IsConnectedOverride
        {
            get => _test_IsConnectedOverride;
            // Changing the override notifies dependents but does not run the connection-changed
            // handler, so no read is queued; tests call Test_RequestReadParameters for that.
            set { if (_test_IsConnectedOverride != value) { _test_IsConnectedOverride = value; OnPropertyChanged(nameof(IsConnected)); OnPropertyChanged(nameof(SupportsServoToggle)); OnPropertyChanged(nameof(IsConnectedForParameters)); OnPropertyChanged(nameof(Test_IsConnectedOverride)); } }
        }
        private bool? _test_IsConnectedOverride;
        internal TimeSpan[]? Test_ReadRetryDelays
        {
            get => _test_ReadRetryDelays;
            set { if (!Equals(_test_ReadRetryDelays, value)) { _test_ReadRetryDelays = value; OnPropertyChanged(nameof(Test_ReadRetryDelays)); } }
        }
        private TimeSpan[]? _test_ReadRetryDelays;

        /// <summary>测试钩子：请求读取转台限位参数。</summary>
        internal void Test_RequestReadParameters() => RequestReadParameters();
        /// <summary>
        /// Read under the same lock the worker uses, so tests see a consistent running flag.
        /// </summary>
        internal bool Test_IsReadingParameters { get { lock (_readParametersGate) return _readParametersRunning; } }
        /// <summary>
        /// IsConnected already applies the override, so this yields the same value as IsConnected.
        /// </summary>
        private bool IsConnectedForParameters => Test_IsConnectedOverride ?? IsConnected;

        /// <summary>
        /// The attempt number starts at 1. The default is 2 s × attempt, so 2 s, then 4 s. With a
        /// test array of three entries, attempt 5 uses index min(5,3)−1 = 2, the last entry.
        /// </summary>
        private TimeSpan ReadRetryDelay(int attempt)
        {
            var delays = Test_ReadRetryDelays;
            return (delays is { Length: > 0 })
                ? delays[Math.Min(attempt, delays.Length) - 1]
                : TimeSpan.FromSeconds(2 * attempt);
        }

        /// <summary>
        /// Allows two retries after the first failure, so one request makes at most three reads
        /// unless another request arrives.
        /// </summary>
        private const int MaxReadParametersRetries = 2;
        private readonly object _readParametersGate = new();
        private bool _readParametersRunning, _readParametersPending;
        private int _readParametersFailures;

        /// <summary>
        /// Resets the failure count and marks a read as pending. If a worker is already running, it
        /// picks up the pending flag after its current read and reads again at once; otherwise a
        /// new worker is started on the thread pool.
        /// </summary>
        private void RequestReadParameters()
        {
            bool running;
            lock (_readParametersGate)
            {
                _readParametersFailures = 0;
                _readParametersPending = true;
                // Checking and setting the running flag in one lock ensures that only one worker
                // is started per burst of requests.
                running = _readParametersRunning;
                if (!running)
                    _readParametersRunning = true;
            }
            if (running)
            {
                Log.Information("Turntable 读参数请求: 上一次读取尚未结束, 合并为一次后续重读");
                return;
            }
            Task.Run(RunReadParametersWorkerAsync).Forget();
        }

        // 掉线停止当次重试；重新连接后的 IsConnectedChanged 会重新请求（RequestReadParameters → ReadParameters）。
        private async Task RunReadParametersWorkerAsync()
        {
            try
            {
                while (true)
                {
                    // Cleared before the read, so a request that arrives during the read is still
                    // set when the result is examined.
                    lock (_readParametersGate) _readParametersPending = false;
                    var succeeded = ReadParameters();

                    TimeSpan? retryDelay;
                    lock (_readParametersGate)
                    {
                        if (succeeded)
                            _readParametersFailures = 0;
                        // Retries only when the read failed, the link is still up and fewer than
                        // two failures have been counted. For example: fail → count 1, wait 2 s;
                        // fail → count 2, wait 4 s; fail → no delay, so the loop ends.
                        retryDelay = (!succeeded && IsConnectedForParameters && _readParametersFailures < MaxReadParametersRetries)
                            ? ReadRetryDelay(++_readParametersFailures)
                            : null;
                        // A request that arrived during the read overrides the outcome: read again
                        // immediately, even after a success.
                        if (_readParametersPending)
                            retryDelay = TimeSpan.Zero;
                        if (retryDelay == null)
                        {
                            // Clearing the flag in the same lock as the pending check means a
                            // concurrent request either sets pending before this check or sees the
                            // worker as stopped and starts a new one.
                            _readParametersRunning = false;
                            break;
                        }
                    }

                    // A zero delay, used for pending rereads, skips the await.
                    if (retryDelay > TimeSpan.Zero)
                        await Task.Delay(retryDelay.Value).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Resets the flag so a later request can start a worker.
                lock (_readParametersGate) _readParametersRunning = false;
                Log.Error(ex, "Turntable 读参数循环异常退出");
            }
        }

        private bool ReadParameters()
        {
            // When disconnected, the read returns false, and the worker also skips the retry
            // because the same check fails there.
            if (!IsConnectedForParameters) return false;
            var hook = Test_ReadParametersOverride;
            // The test hook bypasses TFTP and publishes nothing; only its return value counts.
            if (hook != null) return hook();

            TFTPBaseParasReader? _reader = null;
            var started = Stopwatch.GetTimestamp();
            // Converts Stopwatch ticks to milliseconds; for example, 25,000,000 ticks at a
            // frequency of 10,000,000 gives 2500 ms.
            double ElapsedMs() => (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
            try
            {
                // Clears the old reason while a new read runs; IsParametersReadFailed keeps
                // refusing motion until success.
                ParametersFailure = null;
                Log.Information("Turntable 读取参数开始: {Ip}, 连读 5 个文件 (独占 TFTP 闸门)", RemoteIP);
                // _reader !!!!!!! 使用RemoteIP代替Host类，否则获取到的参数无效
                _reader = new TFTPBaseParasReader(TftpPort);
                // Exceptions from the reader or from TurntableLimits.From fall through to the
                // catch below and are classified there.
                var paras = _reader.ReadDeviceConfigs(RemoteIP);
                var limits = TurntableLimits.From(paras);
                // 机械限位必须等读取完整才发布（见 TurntableLimits） ；读取期间若已断开，结果只是失去使用对象的陈旧数据。
                if (!IsConnectedForParameters)
                {
                    Log.Information("Turntable 读取参数结果已过期 (读取期间断开), 丢弃");
                    return false;
                }
                // Version and limits are published only after the reading and the limit conversion
                // have both completed, and while still connected.
                Version = paras.Version;
                Limits = limits;
                IsParametersReadFailed = false;
                ParametersFailure = null;
                Log.Information("Turntable firmware {Version}, limits {Limits}; 读取参数耗时 {Elapsed:0}ms",
                    paras.Version, limits, ElapsedMs());
                return true;
            }
            catch (Exception ex)
            {
                // A failure is recorded only while still connected. A read cut off by a disconnect
                // is only logged, leaving the state that the disconnect handler cleared.
                if (IsConnectedForParameters)
                {
                    // An empty file name is treated as unknown, so ReasonText shows "-".
                    var readingFile = _reader?.ReadingFile is { Length: > 0 } file ? file : null;
                    ParametersFailure = Classify(ex, _reader?.DeviceError?.Kind, readingFile);
                    IsParametersReadFailed = true;
                }
                Log.Error(ex, "Failed to read turntable parameters, turntable rotation is refused; 耗时 {Elapsed:0}ms, 线程池排队延迟 {PoolLatency:0}ms",
                    ElapsedMs(), ThreadPoolLatencyMonitor.Default.LastLatencyMs);
                return false;
            }
        }

        /// <summary>
        /// Checks in this order: an invalid-parameter exception, then the reader's device error
        /// kind, then any other ApplicationException, and finally Unknown. A device error kind
        /// therefore takes precedence over the generic ApplicationException case.
        /// </summary>
        internal static TurntableParametersFailure Classify(
            Exception exception, DeviceTftpErrorKind? deviceErrorKind, string? readingFile)
        {
            // TurntableParameterInvalidException : ApplicationException，先匹配本解释。
            if (exception is TurntableParameterInvalidException invalid)
            {
                string detail;
                // When the exception carries a three-part range, the message reports the empty
                // range with min, max and resolution; otherwise it reports the parameter name and
                // value.
                if (invalid.Range is (var min, var max, var resolution))
                {
                    detail = Format("LangResTurntableParameterRangeEmpty", min, max, resolution);
                }
                else
                {
                    detail = Format("LangResTurntableParameterInvalidValue", invalid.ParameterName, invalid.Value);
                }
                return new TurntableParametersFailure(TurntableParametersFailureKind.InvalidParameterValue, readingFile, detail);
            }
            if (deviceErrorKind != null)
            {
                // Any other device error kind maps to FileUnreadable.
                var kind = deviceErrorKind.Value switch
                {
                    DeviceTftpErrorKind.Network => TurntableParametersFailureKind.TftpCommunication,
                    DeviceTftpErrorKind.FileNotFound => TurntableParametersFailureKind.FileMissing,
                    _ => TurntableParametersFailureKind.FileUnreadable,
                };
                return new TurntableParametersFailure(kind, readingFile, exception.Message);
            }
            // 其余 ApplicationException 视为文件内容无效。
            if (exception is ApplicationException)
                return new TurntableParametersFailure(TurntableParametersFailureKind.InvalidFileContent, readingFile, exception.Message);
            return new TurntableParametersFailure(TurntableParametersFailureKind.Unknown, readingFile, exception.Message);
        }

        /// <summary>
        /// Only the two file-related reasons include a file name, shown as "-" when none was
        /// captured.
        /// </summary>
        private static string ReasonText(TurntableParametersFailure failure) => failure.Kind switch
        {
            TurntableParametersFailureKind.TftpCommunication => Resource("LangResTurntableParametersReasonTftpCommunication"),
            TurntableParametersFailureKind.FileMissing => Format("LangResTurntableParametersReasonFileMissing", failure.FileName ?? "-"),
            TurntableParametersFailureKind.FileUnreadable => Format("LangResTurntableParametersReasonFileUnreadable", failure.FileName ?? "-"),
            TurntableParametersFailureKind.InvalidParameterValue => Resource("LangResTurntableParametersReasonInvalidParameterValue"),
            TurntableParametersFailureKind.InvalidFileContent => Resource("LangResTurntableParametersReasonInvalidFileContent"),
            _ => Resource("LangResTurntableParametersReasonUnknown"),
        };

        /// <summary>
        /// Falls back to the key itself when no provider is set, or when the provider returns null
        /// or a non-string.
        /// </summary>
        private static string Resource(string key)
            => (ResourcesProvider.GetResource?.Invoke(key) as string) ?? key;

        private static string Format(string key, params object[] args)
        {
            var pattern = Resource(key);
            try { return string.Format(pattern, args); }
            // 资源模板与参数不匹配时退化为模板本身，不让诊断格式抹掉原本的失败原因。
            catch (FormatException) { return pattern; }
        }

        /// <summary>
        /// True for any nonzero code from the latest valid frame.
        /// </summary>
        public bool AnyErrorCode => ErrorCode != 0;
        uint _errorCodeValue ;
        public uint ErrorCode { get => _errorCodeValue; private set { if (_errorCodeValue != value) { _errorCodeValue = value; OnPropertyChanged(nameof(AnyErrorCode)); OnPropertyChanged(nameof(ErrorCode)); } } }
        float _angleValue;
        /// <summary>
        /// With exact float comparison, a NaN angle never equals the stored value, so each NaN
        /// frame notifies again.
        /// </summary>
        public float Angle { get => _angleValue; private set { if (_angleValue != value) { _angleValue = value; OnPropertyChanged(nameof(Angle)); } } }
        float _angularVelocityValue;
        /// <summary>当前角速度 [deg/s]，由位置帧序列计数差分得到；无有效差分时保持上一值。</summary>
        public float AngularVelocity { get => _angularVelocityValue; private set { if (_angularVelocityValue != value) { _angularVelocityValue = value; OnPropertyChanged(nameof(AngularVelocity)); } } }

        /// <summary>位置帧周期约 0.01 秒。</summary>
        const float FramePeriod = 0.01f;
        /// <summary>
        /// Time constant, in seconds, of the first-order smoothing applied to the differentiated
        /// angle.
        /// </summary>
        const float AngularVelocityTau = 0.1f;

        uint? _lastSequenceCount;
        float _lastAngle;

        /// <summary>
        /// The unchecked subtraction handles counter wraparound: last 4294967295 and new 1 give a
        /// delta of 2. A delta of 0 (the first or a repeated frame), a delta over 50 (a gap or a
        /// backward jump), or a NaN angle leaves the velocity unchanged. For delta 1 and an angle
        /// change from 10.00 to 10.05, instant = 5 deg/s and the weight is min(1, 0.01/0.1) = 0.1,
        /// so the velocity moves from 0 to 0.5.
        /// </summary>
        private void UpdateAngularVelocity(uint sequenceCount, float angle)
        {
            var delta = _lastSequenceCount is uint last ? unchecked(sequenceCount - last) : 0u;
            if (delta > 0 && delta <= 50 && !float.IsNaN(angle) && !float.IsNaN(_lastAngle))
            {
                var interval = delta * FramePeriod;
                var instant = (angle - _lastAngle) / interval;
                AngularVelocity += (instant - AngularVelocity) * float.Min(1f, interval / AngularVelocityTau);
            }
            // Always recorded, even when the update was skipped, so the next delta is measured
            // from this frame.
            _lastSequenceCount = sequenceCount;
            _lastAngle = angle;
        }
        float _torqueValue;
        public float Torque { get => _torqueValue; private set { if (_torqueValue != value) { _torqueValue = value; OnPropertyChanged(nameof(Torque)); } } }
        /// <summary>
        /// Passed through from the UDP client; notified once per valid frame.
        /// </summary>
        public ulong ReceiveCount => _autoUdpClient.ReceiveCount;
        uint _driverErrorCodeValue;
        public uint DriverErrorCode { get => _driverErrorCodeValue; private set { if (_driverErrorCodeValue != value) { _driverErrorCodeValue = value; OnPropertyChanged(nameof(DriverErrorCode)); } } }
        bool _isEnable;
        /// <summary>
        /// Connect runs before the notification and may skip silently when the endpoint settings
        /// are incomplete, leaving IsEnable true while not connected.
        /// </summary>
        public bool IsEnable { get => _isEnable; set { if (_isEnable != value) { _isEnable = value; if (_isEnable) Connect(); else Disconnect(); OnPropertyChanged(nameof(IsEnable)); } } }
        string? _localIp = "";
        eState _statusWord;

        public string LocalIP { get => _localIp!; set { if (!string.Equals(_localIp, value, StringComparison.Ordinal)) { _localIp = value; OnPropertyChanged(nameof(LocalIP)); } } }
        int _localPortValue;
        public int LocalPort { get => _localPortValue; set { if (_localPortValue != value) { _localPortValue = value; OnPropertyChanged(nameof(LocalPort)); } } }
        string? _remoteIp = "";
        public string RemoteIP { get => _remoteIp!; set { if (!string.Equals(_remoteIp, value, StringComparison.Ordinal)) { _remoteIp = value; OnPropertyChanged(nameof(RemoteIP)); } } }
        int _remotePortValue;
        public int RemotePort { get => _remotePortValue; set { if (_remotePortValue != value) { _remotePortValue = value; OnPropertyChanged(nameof(RemotePort)); } } }

        public void Connect()
        {
            // Only checks that values are present; malformed addresses are caught by the parse
            // calls below.
            if (string.IsNullOrWhiteSpace(LocalIP) || LocalPort == 0 || string.IsNullOrWhiteSpace(RemoteIP) || RemotePort == 0)
            {
                Log.Warning("TurntableClient.Connect skipped: LocalIP={LocalIP}, LocalPort={LocalPort}, RemoteIP={RemoteIP}, RemotePort={RemotePort}", LocalIP, LocalPort, RemoteIP, RemotePort);
                return;
            }

            try
            {
                // IPAddress.Parse throws FormatException on malformed text. That exception, and
                // any exception from StartTryingConnect, is caught below and reported through
                // ConnectionFailed after a Disconnect.
                _autoUdpClient.LocalIp = IPAddress.Parse(LocalIP);
                _autoUdpClient.LocalPort = LocalPort;
                _autoUdpClient.RemoteIp = IPAddress.Parse(RemoteIP);
                _autoUdpClient.RemotePort = RemotePort;
                _autoUdpClient.StartTryingConnect();
            }
            catch (Exception ex)
            {
                Disconnect();
                ConnectionFailed?.Invoke(this, ex);
            }
        }
        public event EventHandler<Exception>? ConnectionFailed;
        /// <summary>
        /// Once the socket opens, a 128-byte connect request is sent to the controller.
        /// </summary>
        private void AutoUdpClient_Opened(object? sender, EventArgs e)
        {
            HostToMotion htm = new HostToMotion
            {
                PacketLength = 128u,
                MessageID = eMessageID.msgid_connect_request,
            };

            _autoUdpClient.SendData(StructExt.StructToBytes(htm));
        }
        private void AutoUdpClient_DataReceived(object? sender, ReceivedInfo receiveBytes)
        {
            // Only datagrams exactly the marshalled size of MotionToHost update the state; other
            // datagrams still advance the ramp and raise Tick.
            if (receiveBytes.Data.Length == Marshal.SizeOf<MotionToHost>(default))
            {
                var mth = StructExt.BytesToStructV2<MotionToHost>(receiveBytes.Data);
                StatusWord = mth.StatusWord;
                ErrorCode = mth.ErrorCode;
                // Stroke is a fixed buffer, so reading it needs an unsafe context; element 0 is
                // taken as the turntable angle.
                unsafe { Angle = mth.Stroke[0]; }
                // Uses the Angle just assigned from this frame.
                UpdateAngularVelocity(mth.SequenceCount, Angle);
                // Only the torque magnitude is kept.
                Torque = Math.Abs(mth.Driver1_torque);
                DriverErrorCode = mth.Driver1_errorCode;
                OnPropertyChanged(nameof(ReceiveCount));
            }
            // The ramp is paced by datagram arrival; without incoming frames, neither the ramp nor
            // the arrival check makes progress.
            AdvanceRamp();
            Tick?.Invoke(this, EventArgs.Empty);
        }
        private void AutoUdpClient_ErrorChanged(object? sender, string e)
        {
            if (!string.IsNullOrWhiteSpace(e))
                Log.Error("Turntable connection failed: {Error}", e);
        }

        double _targetValue;
        public double TargetValue
        {
            get => _targetValue;
            // Holds the last clamped value passed to TransmitValue. It is set before the
            // connection check, so it changes even when nothing is sent.
            private set { if (_targetValue == value) return; _targetValue = value; OnPropertyChanged(nameof(TargetValue)); }
        }

        /// <summary>
        /// Reused across position sends; fields that TransmitValue does not assign keep their
        /// earlier contents.
        /// </summary>
        HostToMotion _htm ;

        /// <summary>
        /// Drops any running ramp, cancelling its task, and then sends the value immediately.
        /// </summary>
        public void SendValue(float value)
        {
            CancelPendingRamp();
            TransmitValue(value);
        }

        private void TransmitValue(float value)
        {
            var limits = Limits;
            if (limits == null) return;                            // 参数未就绪时不发送
            // The value passes through limits.Clamp before it is stored in TargetValue and sent.
            value = limits.Clamp(value);
            TargetValue = value;
            // Checks the underlying client directly, so the test connection override does not
            // affect sending.
            if (_autoUdpClient.IsConnected)
            {
                _htm.PacketLength = 128u;
                _htm.MessageID = eMessageID.DOF_CommandData;
                _htm.CommandWord = eCommandWord.COMMAND_Run;
                _htm.Roll = value;
                var bs = StructExt.StructToBytes(_htm);
                _autoUdpClient?.SendData(bs);
            }
        }
        public void PowerUp() => SendCommand(eCommandWord.COMMAND_PowerUp);
        public void PowerOff() => SendCommand(eCommandWord.COMMAND_Off);
        /// <summary>
        /// Cancels any ramp first, so power-off during a ramp also ends its task. The command
        /// carries TargetValue as Roll, the last target sent.
        /// </summary>
        private void SendCommand(eCommandWord command)
        {
            CancelPendingRamp();
            if (_autoUdpClient.IsConnected)
            {
                var htm = new HostToMotion
                {
                    PacketLength = 128u,
                    MessageID = eMessageID.DOF_CommandData,
                    CommandWord = command,
                    Roll = (float)TargetValue,
                };
                _autoUdpClient.SendData(StructExt.StructToBytes(htm));
            }
        }

        /// <summary>指定角速度转到给定位置；角速度非正时等同于 <see cref="SendValue(float)"/>（立即发出）。
        /// 开始即取消正在进行的斜坡。</summary>
        public Task SendValue(float value, float angularVelocity)
        {
            // The early path cancels any ramp through SendValue(float) and sends at once,
            // returning a completed task.
            if (angularVelocity <= 0) { SendValue(value); return Task.CompletedTask; }
            CancelPendingRamp();
            var limits = Limits;
            // An already-cancelled token yields a task that is cancelled at once.
            if (limits == null) return Task.FromCanceled(new CancellationToken(true));   // 参数未就绪时即刻以取消结束
            value = limits.Clamp(value);
            // Continuations run asynchronously, so awaiters are not run inline on the receive
            // thread when AdvanceRamp completes the task.
            var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _rampArrivalTcs = tcs;
            // The ramp starts from the measured angle, not from the last commanded value.
            _rampCurrentValue = Angle;
            _rampLastTickUtc = DateTime.UtcNow;
            _rampTargetValue = value;
            // Kept separately from the ramp target because the ramp target is cleared once the
            // commanded value reaches it, while the task completes only when the measured angle
            // gets close. For example, at 10 deg/s with frames 0.01 s apart, each step is 0.1 deg,
            // so a ramp from 0 to 3 takes about 30 frames.
            _rampArrivalValue = value;
            _rampVelocity = angularVelocity;
            return tcs.Task;
        }

        /// <summary>取消正在进行的斜坡（目标放弃路径）；未到位的等待者以取消结束。</summary>
        private void CancelPendingRamp()
        {
            // Clears both targets so AdvanceRamp stops sending and no longer checks for arrival.
            _rampTargetValue = null;
            _rampArrivalValue = null;
            var tcs = _rampArrivalTcs;
            _rampArrivalTcs = null;
            // TrySetCanceled returns without effect if the task has already finished.
            tcs?.TrySetCanceled();
        }

        /// <summary>位置帧到达时推进斜坡，dt 取两次推进之间的实际时间差。</summary>
        private void AdvanceRamp()
        {
            if (_rampTargetValue is float target)
            {
                var now = DateTime.UtcNow;
                // Wall-clock time since the previous advance; the first step is measured from the
                // moment the ramp was started.
                var dt = (float)(now - _rampLastTickUtc).TotalSeconds;
                _rampLastTickUtc = now;
                // A negative interval, for example after a clock adjustment, counts as zero, so
                // the ramp never steps backward.
                var step = _rampVelocity * float.Max(dt, 0);
                var delta = target - _rampCurrentValue;
                // When the remaining distance fits within one step, the value snaps to the target
                // and the ramp stops sending.
                if (float.Abs(delta) <= step)
                {
                    _rampCurrentValue = target;
                    _rampTargetValue = null;
                }
                else
                {
                    // CopySign moves the step toward the target from either side.
                    _rampCurrentValue += float.CopySign(step, delta);
                }
                // Sent through TransmitValue, so each step is clamped again and is dropped if the
                // limits have since been cleared.
                TransmitValue(_rampCurrentValue);
            }
            // Checked on every frame once the ramp finishes; if the angle never comes within 0.5
            // deg, the task stays pending until a later cancel.
            if (_rampTargetValue == null && _rampArrivalValue is float arrivalTarget
                && float.Abs(Angle - arrivalTarget) <= RampArrivalTolerance)
            {
                _rampArrivalValue = null;
                var tcs = _rampArrivalTcs;
                _rampArrivalTcs = null;
                tcs?.TrySetResult();
            }
        }
        private const float RampArrivalTolerance = .5f;     // 到位判定容差 [deg]
        private float _rampCurrentValue;
        private float _rampVelocity;
        private DateTime _rampLastTickUtc;
        private float? _rampTargetValue;
        private float? _rampArrivalValue;
        private TaskCompletionSource? _rampArrivalTcs;

        /// <summary>
        /// The ramp is cancelled before disconnecting, so its task ends as cancelled rather than
        /// waiting for frames that will not arrive.
        /// </summary>
        public void Disconnect()
        {
            CancelPendingRamp();
            _autoUdpClient.Disconnect();
        }
        /// <summary>
        /// 读取转台最大角速度与最大角加速度。
        /// </summary>
        /// <param name="tftpPort">TFTP 通信端口</param>
        /// <returns>angularVelocity（deg/s）, angularAcceleration（deg/s²）</returns>
        /// <exception cref="InvalidOperationException"></exception>
        public (float angularVelocity, float angularAcceleration) ReadAngularLimits(int tftpPort)
        {
            // Requires a live connection. It reads with the caller's port instead of TftpPort,
            // bypasses the worker, updates no properties, and lets reader exceptions reach the
            // caller.
            if (!IsConnected) throw new InvalidOperationException("Turntable is not connected.");

            // _reader !!!!!!! 使用RemoteIP代替Host类，否则获取到的参数无效
            var _reader = new TFTPBaseParasReader(tftpPort);
            var paras = _reader.ReadDeviceConfigs(RemoteIP);
            return (paras.MaxAngVel, paras.MaxAngAcc);
        }
    }
}
