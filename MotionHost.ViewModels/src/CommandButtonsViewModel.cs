/*
 * Exposes Prism commands that drive a MotionBase supplied once through the constructor: run,
 * neutral, descend, emergency stop, and a motor-power toggle. Each command is created lazily and
 * cached. Its CanExecute reads MotionBase state, and ObservesProperty/ObservesCanExecute make
 * Prism re-query it when the listed MotionBase properties change. Run, neutral, descend and the
 * power toggle are gated on the unit not waiting for motor power, which only ServoToggleCommand
 * can apply. Two bindable flags report whether the run and descend hotkeys were registered.
 */
using MotionHost.Core;
using MotionHost.Core.Enums;
using Prism.Commands;

namespace MotionHost.ViewModels;

public class CommandButtonsViewModel : ViewModelBase
{
    public MotionBase MotionBase { get; }
    public CommandButtonsViewModel(MotionBase motionBase)
    {
        MotionBase = motionBase;
    }

    /// <summary>
    /// True when the connected unit supports toggling motor power and motor power is
    /// currently off, so RUN/NEUTRAL/DESCEND stay disabled until <see cref="ServoToggle"/>
    /// applies power.
    /// </summary>
    private bool IsAwaitingPowerUp
    {
        get
        {
            var motion = MotionBase;
            // Property pattern: false when MotionBase is null or either flag is false, so units
            // without the toggle are never held back here.
            return motion is { SupportsServoToggle: true, IsServoOff: true };
        }
    }

    DelegateCommand? _runCommand;
    public DelegateCommand RunCommand =>
        _runCommand ?? (_runCommand = new DelegateCommand(Run, () => MotionBase is
        {
            IsConnected: true,
            IsSelfChecking: false,
            IsMotionBlocked: false,
        }
        && !IsAwaitingPowerUp)
        .ObservesProperty(() => MotionBase.IsConnected)
        .ObservesProperty(() => MotionBase.IsSelfChecking)
        .ObservesProperty(() => MotionBase.IsMotionBlocked)
        .ObservesProperty(() => MotionBase.SupportsServoToggle)
        .ObservesProperty(() => MotionBase.StatusWord));
    /// <summary>
    /// 运动
    /// </summary>
    private void Run()
    {
        // The returned value is discarded, so the command neither waits on nor inspects the
        // outcome.
        _ = MotionBase.Run();
    }

    DelegateCommand? _neutralCommand;
    public DelegateCommand NeutralCommand =>
        _neutralCommand ?? (_neutralCommand = new DelegateCommand(Neutral, () => MotionBase is
        {
            IsConnected: true,
            IsSelfChecking: false,
            IsMotionBlocked: false,
        }
        && !IsAwaitingPowerUp)
        .ObservesProperty(() => MotionBase.IsConnected)
        .ObservesProperty(() => MotionBase.IsSelfChecking)
        .ObservesProperty(() => MotionBase.IsMotionBlocked)
        .ObservesProperty(() => MotionBase.SupportsServoToggle)
        .ObservesProperty(() => MotionBase.StatusWord));
    private void Neutral()
    {
        _ = MotionBase.Neutral();
    }

    DelegateCommand? _descendCommand;
    public DelegateCommand DescendCommand =>
        _descendCommand ?? (_descendCommand = new DelegateCommand(Descend, () => MotionBase is
        {
            IsConnected: true,
            IsSelfChecking: false,
        }
        && !IsAwaitingPowerUp)
        .ObservesProperty(() => MotionBase.IsConnected)
        .ObservesProperty(() => MotionBase.IsSelfChecking)
        .ObservesProperty(() => MotionBase.SupportsServoToggle)
        .ObservesProperty(() => MotionBase.StatusWord));
    private void Descend()
    {
        _ = MotionBase.Descend();
    }

    private bool _DescendHotkeyRegistered;
    /// <summary>
    /// Raises a change only when the value differs; nothing in this class sets it.
    /// </summary>
    public bool DescendHotkeyRegistered
    {
        get => _DescendHotkeyRegistered;
        set
        {
            if (_DescendHotkeyRegistered == value) return;
            _DescendHotkeyRegistered = value;
            OnPropertyChanged(nameof(DescendHotkeyRegistered));
        }
    }
    private bool _RunHotkeyRegistered;//运动热键是否注册成功
    public bool RunHotkeyRegistered
    {
        get => _RunHotkeyRegistered;
        set
        {
            if (_RunHotkeyRegistered == value) return;
            _RunHotkeyRegistered = value;
            OnPropertyChanged(nameof(RunHotkeyRegistered));
        }
    }


    DelegateCommand? _emergCommand;
    public DelegateCommand EmergCommand =>
        _emergCommand ?? (_emergCommand = new DelegateCommand(Emerg).ObservesCanExecute(() => MotionBase.IsConnected));
    /// <summary>
    /// 急停
    /// </summary>
    private void Emerg()
    {
        MotionBase.Emergency();
    }

    DelegateCommand? _servoToggleCommand;
    /// <summary>
    /// Toggles motor power: applies it when off ("Power Up"), removes it when on
    /// ("Power OFF"). Only enabled on units that support toggling motor power.
    /// </summary>
    public DelegateCommand ServoToggleCommand =>
        _servoToggleCommand ?? (_servoToggleCommand = new DelegateCommand(ServoToggle, () => MotionBase is { SupportsServoToggle: true, IsSelfChecking: false }
            && (MotionBase.StatusWord is eState.STATE_OFF or eState.STATE_PoweredUp
                || MotionBase is { IsStatusWordValid: false, IsMotionBlocked: false }))
        .ObservesProperty(() => MotionBase.SupportsServoToggle)
        .ObservesProperty(() => MotionBase.IsSelfChecking)
        .ObservesProperty(() => MotionBase.IsMotionBlocked)
        .ObservesProperty(() => MotionBase.StatusWord));

    /// <summary>
    /// Applies (Power Up) or removes (Power OFF) motor power.
    /// </summary>
    private void ServoToggle()
    {
        // The direction is decided from IsServoOff at the moment of invocation, not when
        // CanExecute was last evaluated.
        if (MotionBase.IsServoOff)
            _ = MotionBase.PowerUp();
        else
            _ = MotionBase.PowerOff();
    }
}
