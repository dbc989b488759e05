/*
 * Runs the controller's built-in six-axis sine motion and can stop it after a countdown. Amp, Freq
 * and Phase hold per-axis values for binding; changes to Amp or Freq, or a language change, run
 * RecomputeStats to refresh Stats. SineStartAsync validates amplitudes against the platform limits
 * and frequencies against limits derived from maximum velocity and acceleration, showing a message
 * box for the first violation. It then reaches Neutral if needed, copies the values into
 * _commandParameters and calls SineStart. While running, OnFrameUpdate counts down the
 * Hours/Minutes/Seconds duration and calls SineStop at zero; a StatusWord other than Running
 * clears the run flags.
 */
using MessageBox.Shared;

using MotionHost.ViewModels.CrossPlatform;
using MotionHost.Core;
using MotionHost.Core.Enums;
using MotionHost.ViewModels.MovementCommands;

using Prism.Commands;
using Prism.Events;

using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;

using ValteNo.CommonModule;

namespace MotionHost.ViewModels.MovementCommands;

/// <summary>
/// 正弦运动
/// </summary>
public partial class SineViewModel : ViewModelBase
{
    /// <summary>
    /// 运动控制ViewModel
    /// </summary>
    public MotionBase MotionBase { get; }

    /// <summary>
    /// SineStop clears this flag, and a pending start checks it after its neutral wait, so a stop
    /// during preparation cancels the start.
    /// </summary>
    private bool _isPreparing;
    /// <summary>
    /// 正在自动到位（发命令前的 NeutralAndWait 阶段）
    /// </summary>
    public bool IsPreparing
    {
        get { return _isPreparing; }
        private set
        {
            if (_isPreparing == value)
                return;
            _isPreparing = value;
            OnPropertyChanged(nameof(IsPreparing));
        }
    }

    private bool _isRunning;
    /// <summary>
    /// 正在运行
    /// </summary>
    public bool IsRunning
    {
        get { return _isRunning; }
        private set
        {
            if (_isRunning == value)
                return;
            _isRunning = value;
            OnPropertyChanged(nameof(IsRunning));
        }
    }

    private static string L(string key)
        => CurrentPlatform.GetResource?.Invoke(key) as string ?? key;

    /// <summary>
    /// Axis order is roll, pitch, yaw, surge, sway, heave. Validate and the copy into
    /// _commandParameters use the same order.
    /// </summary>
    public ObservableCollection<float> Amp { get; } = new ObservableCollection<float>()
    {
        0.0f, // 横滚
        0.0f, // 俯仰
        0.0f, // 偏航
        0.0f, // 纵荡
        0.0f, // 横荡
        0.0f, // 升沉
    };
    /// <summary>
    /// Each axis defaults to 0.2. Validate only checks these against limits when the axis amplitude
    /// is non-zero.
    /// </summary>
    public ObservableCollection<float> Freq { get; } = new ObservableCollection<float>()
    {
        0.2f, // 横滚
        0.2f, // 俯仰
        0.2f, // 偏航
        0.2f, // 纵荡
        0.2f, // 横荡
        0.2f, // 升沉
    };
    public ObservableCollection<float> Phase { get; } = new ObservableCollection<float>()
    {
        0.0f, // 横滚
        0.0f, // 俯仰
        0.0f, // 偏航
        0.0f, // 纵荡
        0.0f, // 横荡
        0.0f, // 升沉
    };

    /// <summary>
    /// Starts with six null entries until RecomputeStats fills them.
    /// </summary>
    public ObservableCollection<string> Stats { get; } = new ObservableCollection<string>(new string[6]);

    public SineViewModel(MotionBase motionBase, IEventAggregator eventAggregator)
    {
        MotionBase = motionBase;
        MotionBase.PropertyChanged += MotionBase_PropertyChanged;
        // The per-frame callback drives the countdown.
        CurrentPlatform.OnFrameUpdate += OnFrameUpdate;
        StartAvailability = new MotionStartAvailability(motionBase, MotionStartTarget.Neutral);

        // Replacing an element raises CollectionChanged, so editing one axis refreshes Stats.
        // Phase edits do not trigger this.
        Amp.CollectionChanged += (_, _) => RecomputeStats();
        Freq.CollectionChanged += (_, _) => RecomputeStats();
        eventAggregator.GetEvent<LanguageChangedEvent>().Subscribe(_ => RecomputeStats());
        RecomputeStats();
    }

    private void MotionBase_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // When the run finishes, StatusWord leaves LoadRunning;
        // this is used to detect that the run has ended.
        if (e.PropertyName == nameof(MotionBase.StatusWord))
        {
            // Acts only while IsRunning is set. Any status other than STATE_Running ends both the
            // running and preparing states.
            if (IsRunning && MotionBase.StatusWord != eState.STATE_Running)
            {
                IsRunning = false;
                IsPreparing = false;
            }
        }
    }

    public MotionStartAvailability StartAvailability { get; }

    private AsyncDelegateCommand? _sineStartCommand;

    public AsyncDelegateCommand SineStartCommand
    {
        get
        {
            // Unlike the stop command, this one does not check IsRunning, so it can be invoked
            // while a run is active.
            return _sineStartCommand ??= new AsyncDelegateCommand(SineStartAsync, () =>
            {
                var motion = MotionBase;
                return motion is { IsConnected: true, IsSelfChecking: false, IsFrozen: false }
                    && StartAvailability.IsAvailable;
            })
                .ObservesProperty(() => MotionBase.IsConnected)
                .ObservesProperty(() => MotionBase.IsSelfChecking)
                .ObservesProperty(() => MotionBase.IsFrozen)
                .ObservesProperty(() => StartAvailability.IsAvailable);
        }
    }

    /// <summary>
    /// One instance is reused and overwritten on every start.
    /// </summary>
    private readonly CommandParameters _commandParameters = new CommandParameters();

    private async Task SineStartAsync()
    {
        // An empty string means every check passed.
        var tip = Validate();
        if (!string.IsNullOrWhiteSpace(tip))
        {
            var messageBoxVM = new MessageBoxViewModel()
            {
                Title = CurrentPlatform.GetResource?.Invoke("LangResInvalidOperation") as string,
                Message = tip
            };
            messageBoxVM.ButtonBehaviors.Add(new ButtonBehavior
            {
                ButtonContent = CurrentPlatform.GetResource?.Invoke("LangResOK") as string,
                IsDefault = true,
                ClickAction = () => MessageBoxManager.Default.CloseMessageBox(messageBoxVM)
            });
            // The dialog is not awaited; the start is abandoned immediately, and the dialog closes
            // itself through its OK action.
            MessageBoxManager.Default.ShowMessageBox(messageBoxVM).Forget();
            return;
        }

        // 启动前须处于 ServoOn 状态，否则先回零位并等待。
        if (MotionBase.StatusWord != eState.STATE_Neutral)
        {
            IsPreparing = true;
            await MotionBase.NeutralAndWait();
            // IsPreparing is false here if SineStop ran during the wait.
            if (!IsPreparing || MotionBase.StatusWord != eState.STATE_Neutral)
            {
                // 等待期间可能已被停止，或未到 ServoOn，则不启动。
                IsPreparing = false;
                return;
            }
        }

        // Snapshots the bound values, so edits made during the run do not change the parameters
        // already sent.
        _commandParameters.Amp[0] = Amp[0];
        _commandParameters.Amp[1] = Amp[1];
        _commandParameters.Amp[2] = Amp[2];
        _commandParameters.Amp[3] = Amp[3];
        _commandParameters.Amp[4] = Amp[4];
        _commandParameters.Amp[5] = Amp[5];

        _commandParameters.Freq[0] = Freq[0];
        _commandParameters.Freq[1] = Freq[1];
        _commandParameters.Freq[2] = Freq[2];
        _commandParameters.Freq[3] = Freq[3];
        _commandParameters.Freq[4] = Freq[4];
        _commandParameters.Freq[5] = Freq[5];

        _commandParameters.Phase[0] = Phase[0];
        _commandParameters.Phase[1] = Phase[1];
        _commandParameters.Phase[2] = Phase[2];
        _commandParameters.Phase[3] = Phase[3];
        _commandParameters.Phase[4] = Phase[4];
        _commandParameters.Phase[5] = Phase[5];

        MotionBase.SineStart(_commandParameters);

        if (IsCountdownEnabled)
        {
            // Built as days 0, then hours, minutes and seconds. A zero length turns the countdown
            // off instead of stopping at once.
            var timeLength = new TimeSpan(0, Hours, Minutes, Seconds);
            if (timeLength == TimeSpan.Zero)
            {
                IsCountdownEnabled = false;
                _timeLength = null;
                _startTime = null;
                _stopwatch.Stop();
                _countdownStarted = false;
            }
            else
            {
                // For example, 1 h 2 m 3 s is stored as 01:02:03, and the countdown is measured
                // from now.
                _timeLength = timeLength;
                _startTime = DateTime.Now;
                _stopwatch.Restart();
                _countdownStarted = true;
            }
        }

        // Set after SineStart, so the StatusWord handler and OnFrameUpdate only act once a run has
        // been issued.
        IsRunning = true;
    }

    private string Validate()
    {
        var strDispLoc = CurrentPlatform.GetResource?.Invoke("LangResAmplitude") as string;
        // Checks amplitudes against each axis's min and max, in axis order; the first violation is
        // the only one reported.
        if (Amp[0] < MotionBase.MinRoll || Amp[0] > MotionBase.MaxRoll)
            return GetTip(CurrentPlatform.GetResource?.Invoke("LangResRoll") as string, strDispLoc, MotionBase.MinRoll, MotionBase.MaxRoll);
        if (Amp[1] < MotionBase.MinPitch || Amp[1] > MotionBase.MaxPitch)
            return GetTip(CurrentPlatform.GetResource?.Invoke("LangResPitch") as string, strDispLoc, MotionBase.MinPitch, MotionBase.MaxPitch);
        if (Amp[2] < MotionBase.MinYaw || Amp[2] > MotionBase.MaxYaw)
            return GetTip(CurrentPlatform.GetResource?.Invoke("LangResYaw") as string, strDispLoc, MotionBase.MinYaw, MotionBase.MaxYaw);
        if (Amp[3] < MotionBase.MinSurge || Amp[3] > MotionBase.MaxSurge)
            return GetTip(CurrentPlatform.GetResource?.Invoke("LangResSurge") as string, strDispLoc, MotionBase.MinSurge, MotionBase.MaxSurge);
        if (Amp[4] < MotionBase.MinSway || Amp[4] > MotionBase.MaxSway)
            return GetTip(CurrentPlatform.GetResource?.Invoke("LangResSway") as string, strDispLoc, MotionBase.MinSway, MotionBase.MaxSway);
        if (Amp[5] < MotionBase.MinHeave || Amp[5] > MotionBase.MaxHeave)
            return GetTip(CurrentPlatform.GetResource?.Invoke("LangResHeave") as string, strDispLoc, MotionBase.MinHeave, MotionBase.MaxHeave);

        var strFreq = CurrentPlatform.GetResource?.Invoke("LangResFrequency") as string;
        if (Amp[0] != 0.0f)
        {
            // The limit is the lower of two bounds for A·sin(2πft): velocity 2πfA ≤ MaxAngVel, and
            // acceleration (2πf)²A ≤ MaxAngAcc. For example, A=10, MaxAngAcc=40 and MaxAngVel=20
            // give min(sqrt(4)*10, 20)/(2π)/10 ≈ 0.318. A zero amplitude skips the check, which
            // would otherwise divide by zero.
            var freqLimit = Math.Min(MathF.Sqrt(MotionBase.MaxAngAcc / MathF.Abs(Amp[0])) * MathF.Abs(Amp[0]), MotionBase.MaxAngVel) / (2.0f * MathF.PI) / MathF.Abs(Amp[0]);
            if (Freq[0] < 0.0f || Freq[0] > freqLimit)
                return GetTip(CurrentPlatform.GetResource?.Invoke("LangResRoll") as string, strFreq, 0.0f, freqLimit);
        }
        if (Amp[1] != 0.0f)
        {
            var freqLimit = Math.Min(MathF.Sqrt(MotionBase.MaxAngAcc / MathF.Abs(Amp[1])) * MathF.Abs(Amp[1]), MotionBase.MaxAngVel) / (2.0f * MathF.PI) / MathF.Abs(Amp[1]);
            if (Freq[1] < 0.0f || Freq[1] > freqLimit)
                return GetTip(CurrentPlatform.GetResource?.Invoke("LangResPitch") as string, strFreq, 0.0f, freqLimit);
        }
        if (Amp[2] != 0.0f)
        {
            var freqLimit = Math.Min(MathF.Sqrt(MotionBase.MaxAngAcc / MathF.Abs(Amp[2])) * MathF.Abs(Amp[2]), MotionBase.MaxAngVel) / (2.0f * MathF.PI) / MathF.Abs(Amp[2]);
            if (Freq[2] < 0.0f || Freq[2] > freqLimit)
                return GetTip(CurrentPlatform.GetResource?.Invoke("LangResYaw") as string, strFreq, 0.0f, freqLimit);
        }
        // The translational axes use the same formula with the linear velocity and acceleration
        // limits.
        if (Amp[3] != 0.0f)
        {
            var freqLimit = Math.Min(MathF.Sqrt(MotionBase.MaxLinearAcc / MathF.Abs(Amp[3])) * MathF.Abs(Amp[3]), MotionBase.MaxLinearVel) / (2.0f * MathF.PI) / MathF.Abs(Amp[3]);
            if (Freq[3] < 0.0f || Freq[3] > freqLimit)
                return GetTip(CurrentPlatform.GetResource?.Invoke("LangResSurge") as string, strFreq, 0.0f, freqLimit);
        }
        if (Amp[4] != 0.0f)
        {
            var freqLimit = Math.Min(MathF.Sqrt(MotionBase.MaxLinearAcc / MathF.Abs(Amp[4])) * MathF.Abs(Amp[4]), MotionBase.MaxLinearVel) / (2.0f * MathF.PI) / MathF.Abs(Amp[4]);
            if (Freq[4] < 0.0f || Freq[4] > freqLimit)
                return GetTip(CurrentPlatform.GetResource?.Invoke("LangResSway") as string, strFreq, 0.0f, freqLimit);
        }
        // Heave is also skipped when its frequency is exactly 0. A negative heave frequency is
        // still non-zero, so it is still rejected.
        if (Amp[5] != 0.0f && Freq[5] != 0.0f)
        {
            var freqLimit = Math.Min(MathF.Sqrt(MotionBase.MaxLinearAcc / MathF.Abs(Amp[5])) * MathF.Abs(Amp[5]), MotionBase.MaxLinearVel) / (2.0f * MathF.PI) / MathF.Abs(Amp[5]);
            if (Freq[5] < 0.0f || Freq[5] > freqLimit)
                return GetTip(CurrentPlatform.GetResource?.Invoke("LangResHeave") as string, strFreq, 0.0f, freqLimit);
        }
        return string.Empty;
    }

    /// <summary>
    /// Fills the localized template by plain text replacement: {0} is the quantity, {1} the axis,
    /// and {2} and {3} are the bounds with two decimals in invariant culture. For example, -15
    /// becomes "-15.00".
    /// </summary>
    private static string GetTip(string? propertyName, string? valueName, float minValue, float maxValue)
    {
        return (CurrentPlatform.GetResource?.Invoke("LangResValueRangeTip") as string)
            .Replace("{1}", propertyName)
            .Replace("{0}", valueName)
            .Replace("{2}", minValue.ToString("F2", CultureInfo.InvariantCulture))
            .Replace("{3}", maxValue.ToString("F2", CultureInfo.InvariantCulture));
    }

    private bool _isCountdownEnabled = false;
    public bool IsCountdownEnabled
    {
        get { return _isCountdownEnabled; }
        set
        {
            if (_isCountdownEnabled == value)
                return;

            _isCountdownEnabled = value;
            OnPropertyChanged(nameof(IsCountdownEnabled));

            // Enabling captures the current Hours/Minutes/Seconds as the length, and sets elapsed
            // to that full length until the first frame update recomputes it.
            if (value)
            {
                _startTime = DateTime.Now;
                _timeLength = new TimeSpan(0, Hours, Minutes, Seconds);
                _elapsed = _timeLength.Value;
            }
        }
    }

    private int _hours;
    public int Hours
    {
        get { return _hours; }
        set
        {
            if (_hours == value)
                return;

            _hours = value;
            OnPropertyChanged(nameof(Hours));
        }
    }

    private int _minutes;
    public int Minutes
    {
        get { return _minutes; }
        set
        {
            if (_minutes == value)
                return;

            _minutes = value;
            OnPropertyChanged(nameof(Minutes));
        }
    }

    private int _seconds;
    public int Seconds
    {
        get { return _seconds; }
        set
        {
            if (_seconds == value)
                return;

            _seconds = value;
            OnPropertyChanged(nameof(Seconds));
        }
    }

    /// <summary>
    /// Does nothing unless the countdown is enabled, a run is active and the controller reports
    /// Running.
    /// </summary>
    private void OnFrameUpdate()
    {
        if (IsCountdownEnabled && IsRunning)
        {
            if (MotionBase.StatusWord == eState.STATE_Running)
            {
                // Elapsed time is wall-clock time measured from _startTime.
                if (_startTime.HasValue) _elapsed = DateTime.Now - _startTime.Value;
                if (_countdownStarted)
                {
                    _countdownStarted = false;
                }
                if (_timeLength.HasValue)
                {
                    _timeLeft = _timeLength.Value - _elapsed;
                    // Writes the remaining time back into the bound inputs, so they show the
                    // countdown. For example, 10 s set and 3.4 s elapsed gives 6.6 s, shown as
                    // Seconds 6.
                    Hours = _timeLeft.Hours;
                    Minutes = _timeLeft.Minutes;
                    Seconds = _timeLeft.Seconds;
                    // A frame that lands past the end still stops the run, because of the ≤
                    // comparison.
                    if (_timeLeft <= TimeSpan.Zero)
                    {
                        SineStop();
                    }
                }
            }
        }
    }

    private TimeSpan? _timeLength;
    private DateTime? _startTime;
    private TimeSpan _timeLeft;
    private TimeSpan _elapsed;
    private readonly Stopwatch _stopwatch = new Stopwatch();
    private bool _countdownStarted = false;

    private DelegateCommand? _sineStopCommand;

    public DelegateCommand SineStopCommand
    {
        get
        {
            // No IsRunning check, so stop is available whenever the platform is connected and idle
            // enough, including during preparation.
            return _sineStopCommand ??= new DelegateCommand(SineStop, () =>
            {
                var motion = MotionBase;
                return motion is { IsConnected: true, IsSelfChecking: false, IsFrozen: false };
            })
                .ObservesProperty(() => MotionBase.IsConnected)
                .ObservesProperty(() => MotionBase.IsSelfChecking)
                .ObservesProperty(() => MotionBase.IsFrozen);
        }
    }

    /// <summary>
    /// Clearing the start time and length halts the countdown. Clearing IsPreparing cancels any
    /// start that is still waiting for Neutral.
    /// </summary>
    private void SineStop()
    {
        _startTime = null;
        _timeLength = null;
        IsPreparing = false;
        IsRunning = false;
        MotionBase.SineStop();
    }

}
