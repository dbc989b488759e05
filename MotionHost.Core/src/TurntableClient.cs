/*
 * Drives a turntable over UDP and mirrors its feedback as bindable properties. Setting IsEnable
 * true calls Connect, which needs all four endpoint values, and when the socket opens a
 * connect-request packet is sent. Each received datagram of exactly MotionToHost's size updates
 * status, error codes, angle and torque; every datagram, of any size, then advances a pending ramp
 * and raises Tick. Commands go out as HostToMotion run packets with the target in Roll, and the
 * two-argument SendValue steps that target toward a goal on each received packet, completing its
 * task once the reported angle is within tolerance.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using MotionHost.Core.DataStruct;
using MotionHost.Core.Enums;
using Serilog;
using ValteNo.CommonModule;

namespace MotionHost.Core {
    public class TurntableClient : ViewModelBase {
        private static TurntableClient _default;

        /// <summary>
        /// Created on first access; the constructor is public, so other instances can also exist.
        /// </summary>
        public static TurntableClient Default => _default ??= new TurntableClient();
        public event EventHandler Tick;
        /// <summary>
        /// Raised only when Connect's setup throws, for example on a malformed address; errors
        /// reported later by the UDP client are only logged.
        /// </summary>
        public event EventHandler<Exception> ConnectionFailed;
        readonly AutoUdpClient _autoUdpClient = new();

        public TurntableClient() {
            _autoUdpClient.DataReceived += AutoUdpClient_DataReceived;
            _autoUdpClient.ErrorChanged += AutoUdpClient_ErrorChanged;
            _autoUdpClient.IsConnectedChanged += AutoUdpClient_IsConnectedChanged;
            _autoUdpClient.IsConnectingChanged += AutoUdpClient_IsConnectingChanged;
            _autoUdpClient.Opened += AutoUdpClient_Opened;
        }

        void AutoUdpClient_IsConnectedChanged(object sender, EventArgs e) => OnPropertyChanged(nameof(IsConnected));

        void AutoUdpClient_IsConnectingChanged(object sender, EventArgs e) => OnPropertyChanged(nameof(IsConnecting));

        public bool IsConnected => _autoUdpClient.IsConnected;
        public bool IsConnecting => _autoUdpClient.IsConnecting;

        /// <summary>
        /// Shows the converted name followed by the status word's numeric value in parentheses.
        /// </summary>
        public string StatusStr => $"{StatusWordConverter.StatusWordToString(StatusWord)}({(ushort)StatusWord})";

        eState _statusWord;
        public eState StatusWord {
            get => _statusWord;
            set {
                if (_statusWord == value) return;
                _statusWord = value;
                OnPropertyChanged(nameof(StatusStr));
                OnPropertyChanged(nameof(StatusWord));
            }
        }

        public bool AnyErrorCode => ErrorCode != 0;
        uint _errorCode;
        public uint ErrorCode {
            get => _errorCode;
            private set {
                if (_errorCode == value) return;
                _errorCode = value;
                OnPropertyChanged(nameof(AnyErrorCode));
                OnPropertyChanged(nameof(ErrorCode));
            }
        }

        float _angle;
        public float Angle {
            get => _angle;
            private set {
                if (_angle == value) return;
                _angle = value;
                OnPropertyChanged(nameof(Angle));
            }
        }

        float _torque;
        public float Torque {
            get => _torque;
            private set {
                if (_torque == value) return;
                _torque = value;
                OnPropertyChanged(nameof(Torque));
            }
        }

        /// <summary>
        /// Read straight from the UDP client; its change notice is raised only when a full-size
        /// packet is parsed.
        /// </summary>
        public ulong ReceiveCount => _autoUdpClient.ReceiveCount;

        uint _driverErrorCode;

        public uint DriverErrorCode {
            get => _driverErrorCode;
            private set {
                if (_driverErrorCode == value) return;
                _driverErrorCode = value;
                OnPropertyChanged(nameof(DriverErrorCode));
            }
        }


        bool _isEnable;

        public bool IsEnable {
            get => _isEnable;
            set {
                if (_isEnable == value) return;
                _isEnable = value;
                OnPropertyChanged(nameof(IsEnable));
                // Setting the same value again does nothing, so no reconnect happens.
                if (_isEnable) {
                    Connect();
                }
                else {
                    Disconnect();
                }
            }
        }

        string _localIP = "";


        /// <summary>
        /// Endpoint changes do not reconnect; they take effect on the next Connect.
        /// </summary>
        public string LocalIP {
            get => _localIP;
            set {
                if (string.Equals(_localIP, value, StringComparison.Ordinal)) return;
                _localIP = value;
                OnPropertyChanged(nameof(LocalIP));
            }
        }

        int _localPort;


        public int LocalPort {
            get => _localPort;
            set {
                if (_localPort == value) return;
                _localPort = value;
                OnPropertyChanged(nameof(LocalPort));
            }
        }

        string _remoteIP = "";


        public string RemoteIP {
            get => _remoteIP;
            set {
                if (string.Equals(_remoteIP, value, StringComparison.Ordinal)) return;
                _remoteIP = value;
                OnPropertyChanged(nameof(RemoteIP));
            }
        }

        int _remotePort;


        public int RemotePort {
            get => _remotePort;
            set {
                if (_remotePort == value) return;
                _remotePort = value;
                OnPropertyChanged(nameof(RemotePort));
            }
        }

        public void Connect() {
            // A missing endpoint is logged and skipped without raising ConnectionFailed, and
            // IsEnable stays as set.
            if (string.IsNullOrWhiteSpace(LocalIP) || LocalPort == 0 || string.IsNullOrWhiteSpace(RemoteIP) || RemotePort == 0) {
                Log.Warning("TurntableClient.Connect skipped: LocalIP={LocalIP}, LocalPort={LocalPort}, RemoteIP={RemoteIP}, RemotePort={RemotePort}", LocalIP, LocalPort, RemoteIP, RemotePort);
                return;
            }

            try {
                // IPAddress.Parse throws on text that is not an address, which lands in the catch
                // below.
                _autoUdpClient.LocalIp = IPAddress.Parse(LocalIP);
                _autoUdpClient.LocalPort = LocalPort;
                _autoUdpClient.RemoteIp = IPAddress.Parse(RemoteIP);
                _autoUdpClient.RemotePort = RemotePort;
                _autoUdpClient.StartTryingConnect();
            }
            catch (Exception e) {
                // Disconnect also cancels any pending ramp before the failure is reported;
                // IsEnable is not changed.
                Disconnect();
                ConnectionFailed?.Invoke(this, e);
            }
        }

        private void AutoUdpClient_Opened(object sender, EventArgs e) {
            _autoUdpClient.SendData(new HostToMotion { PacketLength = 128, MessageID = eMessageID.msgid_connect_request }.StructToBytes());
        }

        void AutoUdpClient_DataReceived(object sender, ReceivedInfo receiveBytes) {
            // Datagrams of any other size leave state unchanged but still drive the ramp and Tick
            // below.
            if (receiveBytes.Data.Length == Marshal.SizeOf<MotionToHost>()) {
                var s = receiveBytes.Data.BytesToStructV2<MotionToHost>();
                StatusWord = s.StatusWord;
                ErrorCode = s.ErrorCode;
                // FixedElementField is the first element of the fixed-size Stroke buffer; torque
                // is kept as its absolute value.
                Angle = s.Stroke.FixedElementField;
                Torque = Math.Abs(s.Driver1_torque);
                DriverErrorCode = s.Driver1_errorCode;
                OnPropertyChanged(nameof(ReceiveCount));
            }

            // Ramp pacing comes from incoming packets, not a timer, so without feedback a ramp
            // stops advancing and its task stays pending until cancelled.
            AdvanceRamp();
            Tick?.Invoke(this, EventArgs.Empty);
        }

        private void AutoUdpClient_ErrorChanged(object sender, string e) {
            if (!string.IsNullOrWhiteSpace(e)) {
                Log.Error("Turntable connection failed: {Error}", e);
            }
        }

        private double _targetValue;

        public double TargetValue {
            get => _targetValue;
            private set {
                if (_targetValue == value) return;
                _targetValue = value;
                OnPropertyChanged(nameof(TargetValue));
            }
        }

        /// <summary>
        /// Reused for every command; each send sets only these four fields and the rest keep their
        /// earlier values.
        /// </summary>
        HostToMotion _htm;

        public void SendValue(float value) {
            // A direct value overrides any ramp in progress and cancels its task.
            CancelPendingRamp();
            TransmitValue(value);
        }

        void TransmitValue(float value) {
            // Updated even when not connected, so it shows the last requested value whether or not
            // it was sent.
            TargetValue = value;
            if (_autoUdpClient.IsConnected) {
                _htm.PacketLength = 128;
                _htm.MessageID = eMessageID.DOF_CommandData;
                _htm.CommandWord = eCommandWord.COMMAND_Run;
                _htm.Roll = value;
                var bytes = _htm.StructToBytes();
                _autoUdpClient?.SendData(bytes);
            }
        }


        /// <summary>
        /// Distance between the reported Angle and the goal that counts as arrived.
        /// </summary>
        const float RampArrivalTolerance = 0.5f;
        /// <summary>
        /// _rampTargetValue is set while commands are still stepping; _rampArrivalValue stays set
        /// until the reported angle reaches the goal.
        /// </summary>
        float? _rampTargetValue;
        float? _rampArrivalValue;
        float _rampCurrentValue;
        float _rampVelocity;
        DateTime _rampLastTickUtc;
        TaskCompletionSource _rampArrivalTcs;

        public Task SendValue(float value, float angularVelocity) {
            // Zero or negative velocity sends the goal at once and returns a completed task
            // without waiting for arrival.
            if (angularVelocity <= 0) {
                SendValue(value);
                return Task.CompletedTask;
            }

            // A ramp already running is replaced and its task is cancelled.
            CancelPendingRamp();

            // Continuations run asynchronously, so code awaiting arrival does not run inside the
            // receive handler that completes it.
            var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _rampArrivalTcs = tcs;
            // Stepping starts from the last reported angle, not the last commanded value.
            _rampCurrentValue = Angle;
            _rampLastTickUtc = DateTime.UtcNow;
            _rampTargetValue = value;
            _rampArrivalValue = value;
            _rampVelocity = angularVelocity;
            return tcs.Task;
        }

        void CancelPendingRamp() {
            _rampTargetValue = null;
            _rampArrivalValue = null;
            var tcs = _rampArrivalTcs;
            _rampArrivalTcs = null;
            tcs?.TrySetCanceled();
        }

        void AdvanceRamp() {
            if (_rampTargetValue is float target) {
                var nowUtc = DateTime.UtcNow;
                // Example: 10 per second with packets every 0.01 s gives a step of 0.1, so going
                // from 0 to 1 takes ten packets; a negative dt is treated as zero.
                var dt = (float)(nowUtc - _rampLastTickUtc).TotalSeconds;
                _rampLastTickUtc = nowUtc;

                var maxStep = _rampVelocity * MathF.Max(dt, 0);
                var delta = target - _rampCurrentValue;
                if (MathF.Abs(delta) <= maxStep) {
                    // The last step lands exactly on the target and clears _rampTargetValue, so
                    // later packets only check arrival.
                    _rampCurrentValue = target;
                    _rampTargetValue = null; // 命令已送达目标;到位由 _rampArrivalValue 单独判定
                }
                else {
                    _rampCurrentValue += MathF.CopySign(maxStep, delta);
                }

                TransmitValue(_rampCurrentValue);
            }

            if (_rampTargetValue == null && _rampArrivalValue is float arrival) {
                // Example: goal 90 completes at a reported 89.6 but keeps waiting at 89.4; there
                // is no timeout.
                if (MathF.Abs(Angle - arrival) <= RampArrivalTolerance) {
                    _rampArrivalValue = null;
                    var tcs = _rampArrivalTcs;
                    _rampArrivalTcs = null;
                    tcs?.TrySetResult();
                }
            }
        }

        public void Disconnect() {
            // Cancelling first lets anyone awaiting a ramp see cancellation before the socket
            // closes.
            CancelPendingRamp();
            _autoUdpClient.Disconnect();
        }
    }
}
