/*
 * Adapts MidiService and its MtcClock to IPlaybackPositionSource. IsEnabled and IsAvailable are
 * read live from the service, and any service property change raises both. It also forces IsActive
 * off once the service is disabled. Clock Snap events are raised again with this object as the
 * sender.
 */
using System.ComponentModel;
using MotionHost.Script;
using Serilog;

namespace MotionHost.Modules.Mtc.ViewModels
{
    /// <summary>
    /// MotionScript consumer of MTC. IsEnabled mirrors MidiService.IsEnabled;
    /// GetTargetSeconds extrapolates from MtcClock (monotonic smooth interpolation).
    /// </summary>
    public class MtcPositionSource : IPlaybackPositionSource, INotifyPropertyChanged
    {
        private readonly MidiService _service;
        private bool _isActive;

        public event PropertyChangedEventHandler PropertyChanged;
        public event System.EventHandler Snap;

        public MtcPositionSource(MidiService service)
        {
            _service = service;
            _service.PropertyChanged += OnServicePropertyChanged;
            // Passes the clock's Snap on with this object as the sender. The subscription lasts as
            // long as the service and clock do.
            _service.Clock.Snap += (s, e) => Snap?.Invoke(this, e);
        }

        public bool IsActive
        {
            get => _isActive;
            set
            {
                // Setting true while the service is disabled stores false. A notification is
                // raised on every set, even when the value does not change.
                var forced = value && IsEnabled;
                _isActive = forced;
                Log.Information("[MTC] PositionSource IsActive → {Value}", _isActive);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsActive)));
            }
        }

        public bool IsEnabled => _service.IsEnabled;

        /// <summary>
        /// True only when the service is enabled, the device is connected and frames arrived within
        /// the clock's stale window.
        /// </summary>
        public bool IsAvailable => _service.IsEnabled && _service.IsConnected && _service.Clock.IsReceiving;

        /// <summary>
        /// Returns the clock value even when not available: the held anchor when stale, or 0 after
        /// a reset.
        /// </summary>
        public double GetTargetSeconds() => _service.Clock.CurrentSeconds;

        private void OnServicePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Raised for every service property name, not only IsEnabled or IsConnected.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsAvailable)));
            if (!IsEnabled && _isActive)
            {
                Log.Information("[MTC] IsEnabled lost — auto force IsActive=false");
                _isActive = false;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsActive)));
            }
        }
    }
}
