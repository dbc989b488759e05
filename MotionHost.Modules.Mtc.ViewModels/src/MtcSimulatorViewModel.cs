/*
 * Drives SimulatedPositionSource from the view. Its properties read the source directly, and each
 * command calls the source and then raises notifications for the properties it changed, because
 * changes made on the source elsewhere are not observed here. The master switch is staged in
 * IsEnabledAsSourceTemp, which starts from MtcSimulatorSettings. Only ApplyCommand writes it back
 * and saves it.
 */
using System;
using MotionHost.Core;
using Prism.Commands;

namespace MotionHost.Modules.Mtc.ViewModels
{
    /// <summary>
    /// Control surface for the dev-only playback simulator. Wraps SimulatedPositionSource's
    /// play/pause/direction/speed/seek. Seek is an explicit call rather than live scrubbing
    /// (would flood playback handlers with seeks at input device scan rate).
    /// </summary>
    public class MtcSimulatorViewModel : ViewModelBase
    {
        private readonly SimulatedPositionSource _source;

        public MtcSimulatorViewModel(SimulatedPositionSource source)
        {
            _source = source;
            IsEnabledAsSourceTemp = MtcSimulatorSettings.Default.IsEnabledAsSource;
        }

        /// <summary>
        /// These read the source directly. This class raises change notifications for them only
        /// from its own commands, and never for CurrentSeconds or CurrentTimeText.
        /// </summary>
        public bool IsRunning => _source.IsRunning;
        public bool IsForward => _source.IsForward;
        public bool IsReverse => !_source.IsForward;
        public double SpeedMultiplier => _source.SpeedMultiplier;
        public double CurrentSeconds => _source.CurrentSeconds;

        public string CurrentTimeText
        {
            get
            {
                var sec = CurrentSeconds;
                bool isNeg = sec < 0;
                // Formats the absolute value and adds the sign in front. For example, -75.5 s
                // becomes "-00:01:15.50".
                var ts = TimeSpan.FromSeconds(Math.Abs(sec)).ToString(@"hh\:mm\:ss\.ff");
                return isNeg ? "-" + ts : ts;
            }
        }

        /// <summary>Explicit seek, to avoid flooding on every drag tick.</summary>
        public void Seek(double seconds) => _source.Seek(seconds);

        #region Commands

        private DelegateCommand _playCommand;
        /// <summary>
        /// Each command is created on first access and reused after that.
        /// </summary>
        public DelegateCommand PlayCommand => _playCommand ??= new DelegateCommand(() =>
        {
            _source.Play();
            OnPropertyChanged(nameof(IsRunning));
        });

        private DelegateCommand _pauseCommand;
        public DelegateCommand PauseCommand => _pauseCommand ??= new DelegateCommand(() =>
        {
            _source.Pause();
            OnPropertyChanged(nameof(IsRunning));
        });

        private DelegateCommand _forwardCommand;
        public DelegateCommand ForwardCommand => _forwardCommand ??= new DelegateCommand(() =>
        {
            // IsReverse is derived from IsForward, so both notifications are raised.
            _source.IsForward = true;
            OnPropertyChanged(nameof(IsForward));
            OnPropertyChanged(nameof(IsReverse));
        });

        private DelegateCommand _reverseCommand;
        public DelegateCommand ReverseCommand => _reverseCommand ??= new DelegateCommand(() =>
        {
            _source.IsForward = false;
            OnPropertyChanged(nameof(IsForward));
            OnPropertyChanged(nameof(IsReverse));
        });

        private DelegateCommand _doubleSpeedCommand;
        public DelegateCommand DoubleSpeedCommand => _doubleSpeedCommand ??= new DelegateCommand(() => SetSpeed(2.0));

        private DelegateCommand _normalSpeedCommand;
        public DelegateCommand NormalSpeedCommand => _normalSpeedCommand ??= new DelegateCommand(() => SetSpeed(1.0));

        private DelegateCommand _halfSpeedCommand;
        public DelegateCommand HalfSpeedCommand => _halfSpeedCommand ??= new DelegateCommand(() => SetSpeed(0.5));

        /// <summary>
        /// Shared by the three speed commands, which set a multiplier of 2.0, 1.0 or 0.5.
        /// </summary>
        private void SetSpeed(double multiplier)
        {
            _source.SpeedMultiplier = multiplier;
            OnPropertyChanged(nameof(SpeedMultiplier));
        }

        #endregion

        #region Master switch (temp/commit, like MtcSettingsViewModel)

        private bool _isEnabledAsSourceTemp;

        /// <summary>
        /// Toggling this flips the actually-consumed position source from MtcPositionSource to
        /// SimulatedPositionSource — MtcModule's singleton factory reads this flag when the position
        /// source is first resolved, so a change generally only takes effect after an app restart.
        /// </summary>
        public bool IsEnabledAsSourceTemp
        {
            get => _isEnabledAsSourceTemp;
            set
            {
                if (_isEnabledAsSourceTemp == value) return;
                _isEnabledAsSourceTemp = value;
                OnPropertyChanged(nameof(ApplyCommand));
                OnPropertyChanged(nameof(IsEnabledAsSourceTemp));
            }
        }

        private DelegateCommand _applyCommand;
        public DelegateCommand ApplyCommand => _applyCommand ??= new DelegateCommand(Apply);

        private void Apply()
        {
            // Writes and saves only the simulator settings. The position source that is already
            // resolved is not touched here.
            MtcSimulatorSettings.Default.IsEnabledAsSource = IsEnabledAsSourceTemp;
            MtcSimulatorSettings.Default.Save();
        }

        #endregion
    }
}
