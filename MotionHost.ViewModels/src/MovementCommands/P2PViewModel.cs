/*
 * Holds six target positions and six velocities that a view edits, checks them against the motion
 * base's limits and sends them as one point-to-point move. Indices 0 to 2 are checked as roll,
 * pitch and yaw against the angular limits and MaxAngVel, and indices 3 to 5 as surge, sway and
 * heave against the linear limits and MaxLinearVel. Starting runs Validate, copies the values into
 * one reused CommandParameters, sends the platform to neutral first when it is not ready, and then
 * calls PtpStart. Both commands are enabled only while the base is connected, not self-checking
 * and not frozen, and start also needs StartAvailability.
 */
using System.Threading.Tasks;
using MessageBox.Shared;
using MotionHost.Core;
using MotionHost.Core.Enums;
using Prism.Commands;
using System;

namespace MotionHost.ViewModels.MovementCommands;

public class P2PViewModel : ViewModelBase
{
    /// <summary>
    /// Targets by index in the order Validate checks them: 0 roll, 1 pitch, 2 yaw, 3 surge, 4 sway,
    /// 5 heave.
    /// </summary>
    private float _pos0;
    private float _pos1;
    private float _pos2;
    private float _pos3;
    private float _pos4;
    private float _pos5;

    /// <summary>
    /// These velocities stay in use only when the base is not connected at construction. Otherwise
    /// the constructor replaces them.
    /// </summary>
    private float _vel0 = 1;
    private float _vel1 = 1;
    private float _vel2 = 1;
    private float _vel3 = 50;
    private float _vel4 = 50;
    private float _vel5 = 50;

    /// <summary>
    /// One instance is reused by every start. Its Pos and Vel arrays are overwritten in index order
    /// just before each PtpStart.
    /// </summary>
    private readonly CommandParameters _commandParameters = new();
    /// <summary>
    /// Both commands are created lazily by their properties, so their ObservesProperty hooks are
    /// attached only once.
    /// </summary>
    private AsyncDelegateCommand? _ptpStartCommand;
    private DelegateCommand? _ptpStopCommand;

    public MotionBase MotionBase { get; }

    public P2PViewModel(MotionBase motionBase)
    {
        MotionBase = motionBase;
        // IsAvailable on this object is part of the start command's can-execute check.
        StartAvailability = new MotionStartAvailability(motionBase, MotionStartTarget.Neutral);
        // Velocities become a tenth of the base's maxima only if it is connected at construction.
        // For example, MaxAngVel 20 gives 2 for Vel0 to Vel2, and MaxLinearVel 300 gives 30 for
        // Vel3 to Vel5.
        if (MotionBase.IsConnected)
        {
            Vel0 = MotionBase.MaxAngVel * 0.1f;
            Vel1 = MotionBase.MaxAngVel * 0.1f;
            Vel2 = MotionBase.MaxAngVel * 0.1f;

            Vel3 = MotionBase.MaxLinearVel * 0.1f;
            Vel4 = MotionBase.MaxLinearVel * 0.1f;
            Vel5 = MotionBase.MaxLinearVel * 0.1f;
        }
    }

    /// <summary>
    /// This setter and the ones below return early on an equal value, so bindings get no
    /// PropertyChanged for a write that changes nothing. No range check happens here; Validate
    /// applies the limits only when start is pressed.
    /// </summary>
    public float Pos0
    {
        get => _pos0;
        set
        {
            if (_pos0 == value)
            {
                return;
            }

            _pos0 = value;
            OnPropertyChanged();
        }
    }

    public float Pos1
    {
        get => _pos1;
        set
        {
            if (_pos1 == value)
            {
                return;
            }

            _pos1 = value;
            OnPropertyChanged();
        }
    }

    public float Pos2
    {
        get => _pos2;
        set
        {
            if (_pos2 == value)
            {
                return;
            }

            _pos2 = value;
            OnPropertyChanged();
        }
    }

    public float Pos3
    {
        get => _pos3;
        set
        {
            if (_pos3 == value)
            {
                return;
            }

            _pos3 = value;
            OnPropertyChanged();
        }
    }

    public float Pos4
    {
        get => _pos4;
        set
        {
            if (_pos4 == value)
            {
                return;
            }

            _pos4 = value;
            OnPropertyChanged();
        }
    }

    public float Pos5
    {
        get => _pos5;
        set
        {
            if (_pos5 == value)
            {
                return;
            }

            _pos5 = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Validate compares Vel0 to Vel2 with MaxAngVel and Vel3 to Vel5 with MaxLinearVel, both with
    /// a lower bound of 0.
    /// </summary>
    public float Vel0
    {
        get => _vel0;
        set
        {
            if (_vel0 == value)
            {
                return;
            }

            _vel0 = value;
            OnPropertyChanged();
        }
    }

    public float Vel1
    {
        get => _vel1;
        set
        {
            if (_vel1 == value)
            {
                return;
            }

            _vel1 = value;
            OnPropertyChanged();
        }
    }

    public float Vel2
    {
        get => _vel2;
        set
        {
            if (_vel2 == value)
            {
                return;
            }

            _vel2 = value;
            OnPropertyChanged();
        }
    }

    public float Vel3
    {
        get => _vel3;
        set
        {
            if (_vel3 == value)
            {
                return;
            }

            _vel3 = value;
            OnPropertyChanged();
        }
    }

    public float Vel4
    {
        get => _vel4;
        set
        {
            if (_vel4 == value)
            {
                return;
            }

            _vel4 = value;
            OnPropertyChanged();
        }
    }

    public float Vel5
    {
        get => _vel5;
        set
        {
            if (_vel5 == value)
            {
                return;
            }

            _vel5 = value;
            OnPropertyChanged();
        }
    }

    public MotionStartAvailability StartAvailability { get; }

    /// <summary>
    /// ObservesProperty re-runs the can-execute lambda whenever one of the four observed properties
    /// raises a change. This lets the button follow connection, self-check, freeze and start
    /// availability without manual RaiseCanExecuteChanged calls.
    /// </summary>
    public AsyncDelegateCommand PtpStartCommand => _ptpStartCommand ??= new AsyncDelegateCommand(PtpStartAsync, () =>
        MotionBase is { IsConnected: true, IsSelfChecking: false, IsFrozen: false } && StartAvailability.IsAvailable)
        .ObservesProperty(() => MotionBase.IsConnected)
        .ObservesProperty(() => MotionBase.IsSelfChecking)
        .ObservesProperty(() => MotionBase.IsFrozen)
        .ObservesProperty(() => StartAvailability.IsAvailable);

    /// <summary>
    /// Decides whether PtpStartAsync may send the move at once or must call NeutralAndWait first.
    /// </summary>
    private bool IsReadyForPtp
    {
        get
        {
            if (MotionBase.StatusWord == eState.STATE_Neutral)
            {
                return true;
            }

            // Running counts as ready only while no motion mode is engaged (substate IDLE); any
            // other substate forces a neutral move first.
            return MotionBase.StatusWord == eState.STATE_Running
                && MotionBase.MotionState is eSubState.IDLE;
        }
    }

    /// <summary>
    /// Execute handler of PtpStartCommand. It works in a fixed order: validate, copy the values,
    /// reach neutral if needed, then send.
    /// </summary>
    private async Task PtpStartAsync()
    {
        string validationResult = Validate();
        // An empty string from Validate means every value is in range. Any other text is shown to
        // the operator and nothing is sent.
        if (!string.IsNullOrWhiteSpace(validationResult))
        {
            MessageBoxViewModel vm = new()
            {
                Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResInvalidOperation") as string,
                Message = validationResult
            };
            // The single OK button closes this same box. The method has already decided to return,
            // so no move follows.
            vm.ButtonBehaviors.Add(new ButtonBehavior()
            {
                ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResOK") as string,
                IsDefault = true,
                ClickAction = () => MessageBoxManager.Default.CloseMessageBox(vm),
            });
            MessageBoxManager.Default.ShowMessageBox(vm);
            return;
        }

        _commandParameters.Pos[0] = Pos0;
        _commandParameters.Pos[1] = Pos1;
        _commandParameters.Pos[2] = Pos2;
        _commandParameters.Pos[3] = Pos3;
        _commandParameters.Pos[4] = Pos4;
        _commandParameters.Pos[5] = Pos5;

        _commandParameters.Vel[0] = Vel0;
        _commandParameters.Vel[1] = Vel1;
        _commandParameters.Vel[2] = Vel2;
        _commandParameters.Vel[3] = Vel3;
        _commandParameters.Vel[4] = Vel4;
        _commandParameters.Vel[5] = Vel5;

        // Readiness is checked only after the parameters are copied, so a neutral move started
        // below never changes which targets are sent. Outside Neutral, or Running with substate
        // IDLE, the platform is first sent to neutral.
        if (!IsReadyForPtp)
        {
            await MotionBase.NeutralAndWait();
            // NeutralAndWait may finish without reaching Neutral; in that case the move is dropped
            // without a message, and the operator has to press start again.
            if (MotionBase.StatusWord != eState.STATE_Neutral)
            {
                return;
            }
        }

        // This line is reached only when the base was already ready, or when the neutral move
        // ended in STATE_Neutral.
        MotionBase.PtpStart(_commandParameters);
    }

    /// <summary>
    /// Checks all six positions and then all six velocities in a fixed order, and returns the
    /// message for the first value out of range, so only one problem is reported at a time. Bounds
    /// are inclusive, so a pitch equal to MaxPitch passes. Example: Pos1 = 30 with MaxPitch 25
    /// returns the pitch tip filled with MinPitch and 25, and the later checks are not run.
    /// </summary>
    private string Validate()
    {
        string? valueName = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResTargetPosition") as string;
        if (Pos0 < MotionBase.MinRoll || Pos0 > MotionBase.MaxRoll)
        {
            return GetTip(CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResRoll") as string, valueName, MotionBase.MinRoll, MotionBase.MaxRoll);
        }

        if (Pos1 < MotionBase.MinPitch || Pos1 > MotionBase.MaxPitch)
        {
            return GetTip(CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResPitch") as string, valueName, MotionBase.MinPitch, MotionBase.MaxPitch);
        }

        if (Pos2 < MotionBase.MinYaw || Pos2 > MotionBase.MaxYaw)
        {
            return GetTip(CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResYaw") as string, valueName, MotionBase.MinYaw, MotionBase.MaxYaw);
        }

        if (Pos3 < MotionBase.MinSurge || Pos3 > MotionBase.MaxSurge)
        {
            return GetTip(CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResSurge") as string, valueName, MotionBase.MinSurge, MotionBase.MaxSurge);
        }

        if (Pos4 < MotionBase.MinSway || Pos4 > MotionBase.MaxSway)
        {
            return GetTip(CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResSway") as string, valueName, MotionBase.MinSway, MotionBase.MaxSway);
        }

        if (Pos5 < MotionBase.MinHeave || Pos5 > MotionBase.MaxHeave)
        {
            return GetTip(CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResHeave") as string, valueName, MotionBase.MinHeave, MotionBase.MaxHeave);
        }
        // The axis labels from the position checks are reused here, now paired with the velocity
        // label. The lower bound is 0, so a zero velocity passes.
        valueName = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResVelocity") as string;
        if (Vel0 < 0 || Vel0 > MotionBase.MaxAngVel)
        {
            return GetTip(CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResRoll") as string, valueName, 0, MotionBase.MaxAngVel);
        }

        if (Vel1 < 0 || Vel1 > MotionBase.MaxAngVel)
        {
            return GetTip(CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResPitch") as string, valueName, 0, MotionBase.MaxAngVel);
        }

        if (Vel2 < 0 || Vel2 > MotionBase.MaxAngVel)
        {
            return GetTip(CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResYaw") as string, valueName, 0, MotionBase.MaxAngVel);
        }

        if (Vel3 < 0 || Vel3 > MotionBase.MaxLinearVel)
        {
            return GetTip(CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResSurge") as string, valueName, 0, MotionBase.MaxLinearVel);
        }

        if (Vel4 < 0 || Vel4 > MotionBase.MaxLinearVel)
        {
            return GetTip(CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResSway") as string, valueName, 0, MotionBase.MaxLinearVel);
        }

        if (Vel5 < 0 || Vel5 > MotionBase.MaxLinearVel)
        {
            return GetTip(CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResHeave") as string, valueName, 0, MotionBase.MaxLinearVel);
        }

        return string.Empty;
    }

    /// <summary>
    /// Fills the localized LangResValueRangeTip template. {0} becomes the value kind (target
    /// position or velocity), {1} the axis name, and {2} and {3} the bounds. The bounds are
    /// formatted with the invariant culture, so -12.5 prints as -12.5 under every locale.
    /// </summary>
    private static string GetTip(string propertyName, string valueName, float minValue, float maxValue)
    {
        return (CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResValueRangeTip") as string)
            .Replace("{1}", propertyName)
            .Replace("{0}", valueName)
            .Replace("{2}", minValue.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Replace("{3}", maxValue.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Unlike start, stop does not depend on StartAvailability. It stays enabled whenever the base
    /// is connected, not self-checking and not frozen.
    /// </summary>
    public DelegateCommand PtpStopCommand => _ptpStopCommand ??= new DelegateCommand(PtpStop, () =>
        MotionBase is { IsConnected: true, IsSelfChecking: false, IsFrozen: false })
        .ObservesProperty(() => MotionBase.IsConnected)
        .ObservesProperty(() => MotionBase.IsSelfChecking)
        .ObservesProperty(() => MotionBase.IsFrozen);

    /// <summary>
    /// Forwards straight to the base, with no validation and no state check.
    /// </summary>
    private void PtpStop()
    {
        MotionBase.PtpStop();
    }
}
