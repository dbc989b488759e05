/*
 * Owns one MIDI input device and turns its time code into an MtcClock position for the rest of the
 * module. The constructor reads the enabled flag and device name from MtcSettings, lists the
 * devices, opens the chosen one and starts a one-second watchdog timer. Each tick updates the
 * clock's stale check, lists the devices again, reports IsReceiving changes, and closes or reopens
 * the device as it leaves or returns. IsEnabled and SelectedDeviceName only stage values: Apply
 * saves them and reopens the device. Change notifications go through the platform UI dispatcher
 * when one is set, since the timer and device callbacks run off the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Melanchall.DryWetMidi.Multimedia;
using MotionHost.ViewModels;
using Serilog;

namespace MotionHost.Modules.Mtc.ViewModels
{
    /// <summary>
    /// Process-wide singleton responsible for the MIDI input device lifecycle and the MTC clock.
    /// Properties: <see cref="IsEnabled"/>, <see cref="SelectedDeviceName"/> (commands), <see cref="Clock"/>,
    ///   <see cref="AvailableDeviceNames"/>, <see cref="IsConnected"/>, <see cref="IsReceiving"/> (observed by views).
    /// </summary>
    public class MidiService : INotifyPropertyChanged
    {
        private static MidiService _default;

        /// <summary>
        /// The instance is built on the first read of Default, and the constructor opens the device
        /// and starts the watchdog, so that first read has side effects.
        /// </summary>
        public static MidiService Default
        {
            get { return _default ?? (_default = new MidiService()); }
        }

        /// <summary>
        /// Starts empty so that the first listing that finds any device counts as a change and is
        /// published.
        /// </summary>
        private IReadOnlyList<string> _availableDeviceNames = Array.Empty<string>();
        // 看门狗：负责按需打开/关闭设备，以及设备热插拔后的自动重连。
        private readonly System.Threading.Timer _watchdog;
        /// <summary>
        /// Null whenever no device is open; CloseDevice, the watchdog and the failure path all use
        /// null to mean closed.
        /// </summary>
        private InputDevice _device;
        private bool _isEnabled;
        private string _selectedDeviceName;
        private bool _isConnected;
        /// <summary>
        /// The IsReceiving value last announced, so WatchdogTick raises a notification only when it
        /// flips.
        /// </summary>
        private bool _lastIsReceiving;
        // 节流 logging 时间戳（避免 1Hz 看门狗 + 25Hz 帧日志过量）
        private long _lastRawLogMs;
        /// <summary>
        /// These counters run from construction and are never reset; the heartbeat log reports them
        /// as totals.
        /// </summary>
        private int  _rawEventCount;
        private long _lastMtcLogMs;
        private int  _mtcEventCount;
        private long _lastWatchdogLogMs;

        public MidiService()
        {
            var sw = Stopwatch.StartNew();
            Clock = new MtcClock();

            // Reading MtcSettings.Default loads the settings file on first access.
            _isEnabled = MtcSettings.Default.IsEnabled;
            _selectedDeviceName = MtcSettings.Default.SelectedDeviceName;
            Log.Information("[MIDI] MidiService ctor — IsEnabled={IsEnabled} SelectedDeviceName={Name}", _isEnabled, _selectedDeviceName ?? "(null)");

            var enumSw = Stopwatch.StartNew();
            RefreshAvailableDevices();
            StartupTimer.Note($"MidiService: RefreshAvailableDevices (原生 MIDI 枚举) 耗时 {enumSw.ElapsedMilliseconds}ms");

            // Runs before the timer exists, so the device is already open (or has failed) before
            // the first tick one second later.
            ApplyInternal();

            // 1Hz 看门狗：维护设备生命周期 + 同步 MtcClock 的 Stale 状态。
            _watchdog = new System.Threading.Timer(_ => WatchdogTick(), null,
                dueTime: TimeSpan.FromSeconds(1), period: TimeSpan.FromSeconds(1));

            StartupTimer.Note($"MidiService ctor 总耗时 {sw.ElapsedMilliseconds}ms");
        }

        public MtcClock Clock { get; }

        public IReadOnlyList<string> AvailableDeviceNames
        {
            get { return _availableDeviceNames; }
            // Equals compares list references, but RefreshAvailableDevices only assigns after
            // SequenceEqual finds a real difference.
            private set { if (Equals(_availableDeviceNames, value)) return; _availableDeviceNames = value; RaisePropertyChanged(); }
        }

        /// <summary>Masters the settings dialog OK button. Not a commit-as-you-go setter.</summary>
        public bool IsEnabled
        {
            get { return _isEnabled; }
            // Only stores the value; no device is opened or closed until Apply runs.
            set { if (_isEnabled == value) return; _isEnabled = value; RaisePropertyChanged(); }
        }

        public string SelectedDeviceName
        {
            get { return _selectedDeviceName; }
            set { if (_selectedDeviceName == value) return; _selectedDeviceName = value; RaisePropertyChanged(); }
        }

        public bool IsConnected
        {
            get { return _isConnected; }
            private set { if (_isConnected == value) return; _isConnected = value; RaisePropertyChanged(); }
        }

        /// <summary>True when MIDI TC packets are flowing (clock → IsReceiving).</summary>
        public bool IsReceiving
        {
            // Has no backing field: it reads the clock live, and WatchdogTick raises its change
            // notification.
            get { return Clock.IsReceiving; }
        }

        /// <summary>Persist current settings, then apply (open/close device).</summary>
        public void Apply()
        {
            // Settings are saved before the reopen, and TryOpenDevice swallows failures, so the
            // choice is kept even when the device cannot be opened.
            MtcSettings.Default.IsEnabled = _isEnabled;
            MtcSettings.Default.SelectedDeviceName = _selectedDeviceName;
            MtcSettings.Default.Save();
            ApplyInternal();
        }

        private void ApplyInternal()
        {
            Log.Information("[MIDI] ApplyInternal — IsEnabled={IsEnabled} SelectedDeviceName={Name}", _isEnabled, _selectedDeviceName ?? "(null)");
            // Closing comes first, so Apply with an unchanged device still reopens it, and
            // disabling closes whatever was open.
            CloseDevice();
            // A name that is null, empty or only whitespace counts as no device selected.
            if (!_isEnabled || string.IsNullOrWhiteSpace(_selectedDeviceName)) { Log.Information("[MIDI] ApplyInternal skipped (disabled or no device name)"); return; }
            TryOpenDevice(_selectedDeviceName);
        }

        private void TryOpenDevice(string name)
        {
            InputDevice dev = null;
            try
            {
                Log.Information("[MIDI] TryOpenDevice — name={Name}", name);
                dev = InputDevice.GetByName(name);
                Log.Information("[MIDI] InputDevice.GetByName OK — Name={DeviceName} IsEnabled={IsEnabled} RaiseMtc={RaiseMtc}",
                    dev.Name, dev.IsEnabled, dev.RaiseMidiTimeCodeReceived);
                dev.EventReceived += OnDeviceEventReceived;
                dev.MidiTimeCodeReceived += OnMidiTimeCodeReceived;
                dev.ErrorOccurred += OnDeviceError;
                // Makes the library assemble incoming time code into MidiTimeCodeReceived events,
                // which feed Clock.Ingest.
                dev.RaiseMidiTimeCodeReceived = true;
                if (!dev.IsEnabled)
                {
                    Log.Warning("[MIDI] IsEnabled was false — setting to true.");
                    dev.IsEnabled = true;
                }
                dev.StartEventsListening();
                // The device is stored only after listening starts, so a throw partway through
                // leaves _device null. The catch below hands the abandoned instance to CloseDevice,
                // which detaches the handlers and disposes it.
                _device = dev;
                IsConnected = true;
                Log.Information("[MIDI] StartEventsListening — IsListeningForEvents={Listening} IsEnabled={IsEnabled}",
                    dev.IsListeningForEvents, dev.IsEnabled);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[MIDI] TryOpenDevice failed — name={Name}", name);
                // A non-null dev means the lookup worked but a later step threw. It is put into
                // _device because CloseDevice only acts on that field.
                if (dev != null)
                {
                    _device = dev;
                    CloseDevice();
                }
                IsConnected = false;
                _device = null;
            }
        }

        /// <summary>
        /// Errors are only logged. The device stays open and _device stays set, so the watchdog
        /// does not reopen it.
        /// </summary>
        private void OnDeviceError(object sender, ErrorOccurredEventArgs e) =>
            Log.Warning(e.Exception, "[MIDI] device ErrorOccurred");

        public void Shutdown()
        {
            Log.Information("[MIDI] Shutdown — 停看门狗并关闭设备");
            // Disposing the timer first stops further ticks from reopening the device after
            // CloseDevice.
            try { _watchdog.Dispose(); }
            catch (Exception ex) { Log.Warning(ex, "[MIDI] watchdog dispose exception (swallowed)"); }
            CloseDevice();
        }

        private void CloseDevice()
        {
            // Returns at once when nothing is open, so repeated calls do nothing.
            if (_device == null) return;
            Log.Information("[MIDI] CloseDevice — name={Name}", _device.Name);
            try
            {
                // The handlers are removed before Dispose so that no more events reach this
                // service or the clock.
                _device.MidiTimeCodeReceived -= OnMidiTimeCodeReceived;
                _device.EventReceived -= OnDeviceEventReceived;
                _device.ErrorOccurred -= OnDeviceError;
                _device.Dispose();
            }
            catch (Exception ex) { Log.Warning(ex, "[MIDI] CloseDevice exception (swallowed)"); }
            // Cleared even when detaching or disposing threw, so the watchdog can try a fresh open
            // later.
            _device = null;
            // Clears the clock's anchor, so CurrentSeconds reads 0 until the next frame arrives.
            Clock.Reset();
            IsConnected = false;
        }

        private void OnDeviceEventReceived(object sender, MidiEventReceivedEventArgs e)
        {
            _rawEventCount++;
            var now = Environment.TickCount64;
            // Logs at most once a second. For example, with the last log at 1000 ms, an event at
            // 1500 ms only raises the count, and one at 2000 ms logs it.
            if (now - _lastRawLogMs < 1000) return;
            _lastRawLogMs = now;
            Log.Information("[MIDI] raw EventReceived — count={Count} lastEvent={EventType}", _rawEventCount, e.Event.EventType);
        }

        private void OnMidiTimeCodeReceived(object sender, MidiTimeCodeReceivedEventArgs e)
        {
            _mtcEventCount++;
            // Every frame goes to the clock. Only the log line below is throttled.
            Clock.Ingest(e.Hours, e.Minutes, e.Seconds, e.Frames, e.Format);
            var now = Environment.TickCount64;
            if (now - _lastMtcLogMs < 1000) return;
            _lastMtcLogMs = now;
            Log.Information("[MIDI] MidiTimeCodeReceived #{Count} — {H:00}:{M:00}:{S:00}:{F:00} format={Fmt}",
                _mtcEventCount, e.Hours, e.Minutes, e.Seconds, e.Frames, e.Format);
        }

        private void WatchdogTick()
        {
            // Tick runs first so that the stale flag is current before IsReceiving is compared
            // below.
            Clock.Tick();
            // 1Hz 轮询一次设备目录。逻辑放在一个 1Hz 的定时任务里，
            // 原生 MIDI 枚举在这个级别下开销可忽略。
            RefreshAvailableDevices();
            var now = Clock.IsReceiving;
            // For example, frames stop, the clock goes stale and now turns false. The change is
            // raised once, and later ticks with the same value raise nothing.
            if (now != _lastIsReceiving)
            {
                _lastIsReceiving = now;
                RaisePropertyChanged(nameof(IsReceiving));
            }

            // 心跳日志（10s 一次）：每秒到底在发生什么？
            var nowMs = Environment.TickCount64;
            // A heartbeat every 10,000 ms, which is about every tenth tick.
            if (nowMs - _lastWatchdogLogMs >= 10_000)
            {
                _lastWatchdogLogMs = nowMs;
                Log.Information("[MIDI] watchdog heartbeat — IsEnabled={IsEnabled} IsConnected={Conn} IsReceiving={Recv} mtcCount={MtcCount} rawCount={RawCount} devices={DevCount}",
                    _isEnabled, _isConnected, Clock.IsReceiving, _mtcEventCount, _rawEventCount, AvailableDeviceNames.Count);
            }

            // 设备按需打开/关闭，外加热插拔重连
            if (!_isEnabled || string.IsNullOrWhiteSpace(_selectedDeviceName)) return;
            // An exact, case-sensitive string match against the list this tick just built.
            bool present = AvailableDeviceNames.Contains(_selectedDeviceName);
            if (!present)
            {
                // The device left the list while open: it is closed, and it stays closed until the
                // name shows up again.
                if (_device != null)
                {
                    Log.Warning("[MIDI] watchdog — selected device disappeared, closing. Name={Name}", _selectedDeviceName);
                    CloseDevice();
                }
                return;
            }
            // The name is listed but nothing is open. This covers a replugged device and an
            // earlier failed open, which is retried on every tick while the name stays listed.
            if (_device == null)
            {
                // 设备回来了 —— 自动恢复。
                Log.Information("[MIDI] watchdog — device re-appeared, reconnecting. Name={Name}", _selectedDeviceName);
                TryOpenDevice(_selectedDeviceName);
            }
        }

        private void RefreshAvailableDevices()
        {
            IReadOnlyList<string> names;
            // If listing fails, the result is an empty list, so the watchdog treats the selected
            // device as gone and closes it on this tick.
            try { names = InputDevice.GetAll().Select(d => d.Name).ToArray(); }
            catch (Exception ex)
            { Log.Warning(ex, "[MIDI] InputDevice.GetAll() failed"); names = Array.Empty<string>(); }
            // SequenceEqual depends on order, so the same names in a different order still count
            // as a change.
            if (names.SequenceEqual(AvailableDeviceNames)) return;
            Log.Information("[MIDI] device list changed — old=[{Old}] new=[{New}]",
                string.Join(", ", AvailableDeviceNames), string.Join(", ", names));
            AvailableDeviceNames = names;
            RaisePropertyChanged(nameof(AvailableDeviceNames));
        }

        /// <summary>
        /// Public entry used by the settings view's refresh command. It updates the list only and
        /// opens nothing.
        /// </summary>
        public void RefreshDevices() => RefreshAvailableDevices();

        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged([CallerMemberName] string name = null)
        {
            // The handler is copied to a local so that it cannot become null between the check and
            // the call.
            var h = PropertyChanged; if (h is null) return;
            var args = new PropertyChangedEventArgs(name);
            var d = MotionHost.ViewModels.CrossPlatform.CurrentPlatform.UIDispatcherInvoke;
            // Without a dispatcher, handlers run at once on the calling thread, which may be the
            // timer thread.
            if (d != null) d(() => h(this, args)); else h(this, args);
        }
    }
}
