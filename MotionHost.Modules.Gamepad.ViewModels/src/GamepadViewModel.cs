/*
 * Drives a motion base from a gamepad. Button, trigger and stick events update bindable pressed
 * and position properties, while each M2HReceived notification from the base polls the pad and,
 * during an active session, turns stick, trigger and D-pad readings into per-axis increments of a
 * six-value target pose. That pose is clamped to the base's Min/Max limits, smoothed by a low-pass
 * filter and sent with Move, whose returned id is kept to detect another source taking over. Start
 * issues Run if needed and seeds the filter from the actual DOF values; Stop clears the filter and
 * ends the session, which property changes, MotionOutputMustStop and navigating away also trigger.
 */
using System;
using Gamepad;
using MotionHost.Core;
using MotionHost.Core.DataStruct;
using MotionHost.Core.Enums;
using MotionHost.Core.Filters;
using Prism.Commands;
using Prism.Navigation.Regions;
using Constants = Gamepad.Constants;

namespace MotionHost.Modules.Gamepad.ViewModels;

public class GamepadViewModel : ViewModelBase, IRegionAware
{
    private bool _isConnected;

    /// <summary>
    /// Получает значение, указывающее, подключен ли контроллер.
    /// </summary>
    [DoNotLog]
    public bool IsConnected
    {
        get => _isConnected;
        private set
        {
            if (_isConnected == value) return;
            _isConnected = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The pad's connection only feeds IsConnected for binding; StartCommand, StopCommand and the
    /// Start button check the motion base's connection instead.
    /// </summary>
    private void Gamepad_Connected(object sender, EventArgs e)
    {
        IsConnected = true;
    }

    private void Gamepad_Disconnected(object sender, EventArgs e)
    {
        IsConnected = false;
    }

    private bool _isWorking;

    [DoNotLog]
    public bool IsWorking
    {
        get => _isWorking;
        // Besides its own notification, the setter raises notifications named after StartCommand
        // and StopCommand; both commands also observe IsWorking, so their CanExecute is
        // re-evaluated on every transition.
        set
        {
            if (_isWorking == value) return;
            _isWorking = value;
            // StartCommand
            OnPropertyChanged(nameof(StartCommand));
            // StopCommand
            OnPropertyChanged(nameof(StopCommand));
            OnPropertyChanged();
            // Ending a session resets the stored command id to 0, so a new session does not carry
            // over the previous session's Move id.
            if (!_isWorking) _commandId = 0;
        }
    }

    /// <summary>
    /// Получает команду, запускающую движение.
    /// </summary>
    public DelegateCommand StartCommand => _startCommand ??= new DelegateCommand(Start, () =>
            !IsWorking && MotionBase is { IsConnected: true, IsSelfChecking: false, IsFrozen: false })
        .ObservesProperty(() => IsWorking)
        .ObservesProperty(() => MotionBase.IsConnected)
        .ObservesProperty(() => MotionBase.IsSelfChecking)
        .ObservesProperty(() => MotionBase.IsFrozen);

    /// <summary>
    /// Created lazily on first access and then reused, so the ObservesProperty subscriptions are
    /// attached once.
    /// </summary>
    private DelegateCommand _startCommand;

    /// <summary>
    /// Unfiltered target pose accumulated each frame, indexed roll, pitch, yaw, surge, sway, heave
    /// to match the Min/Max limits it is clamped against in MotionBase_M2HReceived.
    /// </summary>
    private float[] _basePose = new float[6];

    /// <summary>
    /// Multiplier for every axis velocity; the A and Y buttons move it in steps of 0.5 within 0.5
    /// to 10.
    /// </summary>
    private float _speed = 1;

    /// <summary>
    /// Получает или задаёт скорость.
    /// </summary>
    public float Speed
    {
        get => _speed;
        set
        {
            if (_speed == value) return;
            _speed = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Filtered copy of _basePose written by _filter.Apply each frame; these are the values
    /// actually passed to MotionBase.Move.
    /// </summary>
    private float[] _basePoseLp2 = new float[6];
    private readonly Butterworth6AxisLowPassFilter _filter = new(0.5, 100);

    /// <summary>
    /// Получает движение.
    /// </summary>
    public MotionBase MotionBase { get; }

    /// <summary>
    /// Получает геймпад.
    /// </summary>
    public global::Gamepad.Gamepad Gamepad { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="GamepadViewModel" /> class.
    /// </summary>
    /// <param name="motionBase">Движение.</param>
    public GamepadViewModel(MotionBase motionBase)
    {
        MotionBase = motionBase;
        Gamepad = new global::Gamepad.Gamepad(0);
        // Button, trigger and stick handlers only update the bindable state properties; motion
        // itself is computed when the base raises M2HReceived.
        Gamepad.ButtonDown += Gamepad_ButtonDown;
        Gamepad.ButtonUp += Gamepad_ButtonUp;
        Gamepad.TriggerStatusChanged += Gamepad_TriggerStatusChanged;
        Gamepad.ThumbStickPositionChanged += Gamepad_ThumbStickPositionChanged;
        Gamepad.Connected += Gamepad_Connected;
        Gamepad.Disconnected += Gamepad_Disconnected;
        Gamepad.Start(10);
        motionBase.M2HReceived += MotionBase_M2HReceived;
        // An external demand to stop output ends the gamepad session the same way the Stop command
        // does.
        motionBase.MotionOutputMustStop += (_, _) => Stop();
        motionBase.PropertyChanged += MotionBase_PropertyChanged;
        motionBase.StatusWordChanged += MotionBase_StatusWordChanged;
    }

    /// <summary>
    /// Begins or resumes a session: refreshes the base pose if the base is already running, issues
    /// Run otherwise, and on a fresh session seeds the filter with the actual DOF values via
    /// SetInitialValues.
    /// </summary>
    private void Start()
    {
        SaveCurrentPose();
        // Run's returned id is stored so the IsLastCommandMine check in MotionBase_M2HReceived
        // compares against it before the first Move.
        if (MotionBase.StatusWord != eState.STATE_Running)
        {
            _commandId = MotionBase.Run();
        }

        // When already working, as in the Back-button restart, the filter keeps its state and
        // IsWorking stays set; only the pose refresh and Run apply.
        if (!IsWorking)
        {
            var lastPose = new float[6];
            for (var i = 0; i < lastPose.Length; i++)
            {
                lastPose[i] = MotionBase.DOFs[i].ActualValue;
            }
            _filter.SetInitialValues(lastPose);
            IsWorking = true;
        }
    }

    /// <summary>
    /// Copies actual DOF values into _basePose only while the base is STATE_Running; otherwise the
    /// previous target is kept, and MotionBase_StatusWordChanged retries on the next status change
    /// during a session.
    /// </summary>
    private void SaveCurrentPose()
    {
        if (MotionBase.StatusWord == eState.STATE_Running)
        {
            for (var i = 0; i < _basePose.Length; i++)
            {
                _basePose[i] = MotionBase.DOFs[i].ActualValue;
            }
        }
    }

    /// <summary>
    /// Получает команду, останавливающую движение.
    /// </summary>
    public DelegateCommand StopCommand => _stopCommand ??= new DelegateCommand(Stop, () => IsWorking && MotionBase is { IsConnected: true, IsSelfChecking: false, IsFrozen: false })
        .ObservesProperty(() => IsWorking)
        .ObservesProperty(() => MotionBase.IsConnected)
        .ObservesProperty(() => MotionBase.IsSelfChecking)
        .ObservesProperty(() => MotionBase.IsFrozen);

    private DelegateCommand _stopCommand;

    /// <summary>
    /// Ends the session locally: clears the filter and drops IsWorking, which stops
    /// MotionBase_M2HReceived from sending further Move commands; nothing is sent to the base here.
    /// </summary>
    private void Stop()
    {
        _filter.Clear();
        IsWorking = false;
    }

    /// <summary>
    /// Pressed flags for display only; MotionBase_M2HReceived reads D-pad and stick state straight
    /// from Gamepad.CurrentState rather than from these fields.
    /// </summary>
    private bool _isButtonDigitalPadUpPressed;

    private bool _isButtonDigitalPadDownPressed;

    private bool _isButtonDigitalPadLeftPressed;

    private bool _isButtonDigitalPadRightPressed;

    private bool _isButtonStartPressed;

    private bool _isButtonBackPressed;

    private bool _isButtonLeftThumbPressed;

    private bool _isButtonRightThumbPressed;

    private bool _isButtonLeftShoulderPressed;

    private bool _isButtonRightShoulderPressed;

    private bool _isButtonAPressed;

    private bool _isButtonBPressed;

    private bool _isButtonXPressed;

    private bool _isButtonYPressed;

    private bool _isButtonZeroPressed;

    private bool _isLeftTriggerPressed;

    private bool _isRightTriggerPressed;

    [DoNotLog]
    public bool IsButtonDigitalPadUpPressed
    {
        get => _isButtonDigitalPadUpPressed;
        private set
        {
            if (_isButtonDigitalPadUpPressed == value) return;
            _isButtonDigitalPadUpPressed = value;
            OnPropertyChanged();
        }
    }

    [DoNotLog]
    public bool IsButtonDigitalPadDownPressed
    {
        get => _isButtonDigitalPadDownPressed;
        private set
        {
            if (_isButtonDigitalPadDownPressed == value) return;
            _isButtonDigitalPadDownPressed = value;
            OnPropertyChanged();
        }
    }

    [DoNotLog]
    public bool IsButtonDigitalPadLeftPressed
    {
        get => _isButtonDigitalPadLeftPressed;
        private set
        {
            if (_isButtonDigitalPadLeftPressed == value) return;
            _isButtonDigitalPadLeftPressed = value;
            OnPropertyChanged();
        }
    }

    [DoNotLog]
    public bool IsButtonDigitalPadRightPressed
    {
        get => _isButtonDigitalPadRightPressed;
        private set
        {
            if (_isButtonDigitalPadRightPressed == value) return;
            _isButtonDigitalPadRightPressed = value;
            OnPropertyChanged();
        }
    }

    [DoNotLog]
    public bool IsButtonStartPressed
    {
        get => _isButtonStartPressed;
        private set
        {
            if (_isButtonStartPressed == value) return;
            _isButtonStartPressed = value;
            OnPropertyChanged();
        }
    }

    [DoNotLog]
    public bool IsButtonBackPressed
    {
        get => _isButtonBackPressed;
        private set
        {
            if (_isButtonBackPressed == value) return;
            _isButtonBackPressed = value;
            OnPropertyChanged();
        }
    }

    [DoNotLog]
    public bool IsButtonLeftThumbPressed
    {
        get => _isButtonLeftThumbPressed;
        private set
        {
            if (_isButtonLeftThumbPressed == value) return;
            _isButtonLeftThumbPressed = value;
            OnPropertyChanged();
        }
    }

    [DoNotLog]
    public bool IsButtonRightThumbPressed
    {
        get => _isButtonRightThumbPressed;
        private set
        {
            if (_isButtonRightThumbPressed == value) return;
            _isButtonRightThumbPressed = value;
            OnPropertyChanged();
        }
    }

    [DoNotLog]
    public bool IsButtonLeftShoulderPressed
    {
        get => _isButtonLeftShoulderPressed;
        private set
        {
            if (_isButtonLeftShoulderPressed == value) return;
            _isButtonLeftShoulderPressed = value;
            OnPropertyChanged();
        }
    }

    [DoNotLog]
    public bool IsButtonRightShoulderPressed
    {
        get => _isButtonRightShoulderPressed;
        private set
        {
            if (_isButtonRightShoulderPressed == value) return;
            _isButtonRightShoulderPressed = value;
            OnPropertyChanged();
        }
    }

    [DoNotLog]
    public bool IsButtonAPressed
    {
        get => _isButtonAPressed;
        private set
        {
            if(_isButtonAPressed == value) return;
            _isButtonAPressed = value;
            OnPropertyChanged();
        }
    }

    [DoNotLog]
    public bool IsButtonBPressed
    {
        get => _isButtonBPressed;
        private set
        {
            if (_isButtonBPressed == value) return;
            _isButtonBPressed = value;
            OnPropertyChanged();
        }
    }

    [DoNotLog]
    public bool IsButtonXPressed
    {
        get => _isButtonXPressed;
        private set
        {
            if (_isButtonXPressed == value) return;
            _isButtonXPressed = value;
            OnPropertyChanged();
        }
    }

    [DoNotLog]
    public bool IsButtonYPressed
    {
        get => _isButtonYPressed;
        private set
        {
            if (_isButtonYPressed == value) return;
            _isButtonYPressed = value;
            OnPropertyChanged();
        }
    }

    [DoNotLog]
    public bool IsButtonZeroPressed
    {
        get => _isButtonZeroPressed;
        private set
        {
            if (_isButtonZeroPressed == value) return;
            _isButtonZeroPressed = value;
            OnPropertyChanged();
        }
    }

    [DoNotLog]
    public bool IsLeftTriggerPressed
    {
        get => _isLeftTriggerPressed;
        private set
        {
            if (_isLeftTriggerPressed == value) return;
            _isLeftTriggerPressed = value;
            OnPropertyChanged();
        }
    }

    [DoNotLog]
    public bool IsRightTriggerPressed
    {
        get => _isRightTriggerPressed;
        private set
        {
            if (_isRightTriggerPressed == value) return;
            _isRightTriggerPressed = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Stick positions for display, scaled by Gamepad_ThumbStickPositionChanged to about -15..15
    /// with Y inverted.
    /// </summary>
    private double _lStickX;

    [DoNotLog]
    public double LStickX
    {
        get => _lStickX;
        private set
        {
            if (_lStickX == value) return;
            _lStickX = value;
            OnPropertyChanged();
        }
    }

    private double _lStickY;

    [DoNotLog]
    public double LStickY
    {
        get => _lStickY;
        private set
        {
            if (_lStickY == value) return;
            _lStickY = value;
            OnPropertyChanged();
        }
    }

    private double _rStickX;

    [DoNotLog]
    public double RStickX
    {
        get => _rStickX;
        private set
        {
            if (_rStickX == value) return;
            _rStickX = value;
            OnPropertyChanged();
        }
    }

    private double _rStickY;

    [DoNotLog]
    public double RStickY
    {
        get => _rStickY;
        private set
        {
            if (_rStickY == value) return;
            _rStickY = value;
            OnPropertyChanged();
        }
    }
    /// <summary>
    /// Per-frame axis velocities computed in MotionBase_M2HReceived; they keep the last computed
    /// values between frames and raise no change notifications.
    /// </summary>
    public float VRoll;
    public float VPitch;

    public float VYaw;

    public float VSurge;

    public float VSway;

    public float VHeave;

    /// <summary>
    /// Sets the pressed flag for the button and performs its action; any flag not listed throws
    /// ArgumentOutOfRangeException from the event handler.
    /// </summary>
    private void Gamepad_ButtonDown(object sender, GamepadButtonEventArgs e)
    {
        switch (e.Button)
        {
            case Constants.ButtonFlags.DPadUp:
                IsButtonDigitalPadUpPressed = true;
                break;
            case Constants.ButtonFlags.DPadDown:
                IsButtonDigitalPadDownPressed = true;
                break;
            case Constants.ButtonFlags.DPadLeft:
                IsButtonDigitalPadLeftPressed = true;
                break;
            case Constants.ButtonFlags.DPadRight:
                IsButtonDigitalPadRightPressed = true;
                break;
            case Constants.ButtonFlags.Start:
                IsButtonStartPressed = true;
                // Start toggles the session, but only when the base is connected, not
                // self-checking and not frozen, the same condition the commands use.
                if (MotionBase is { IsConnected: true, IsSelfChecking: false, IsFrozen: false })
                {
                    if (IsWorking)
                        Stop();
                    else
                        Start();
                }

                break;
            case Constants.ButtonFlags.Back:
                IsButtonBackPressed = true;
                // Back while working sends the base to neutral and, once that task completes,
                // whether or not it succeeded, calls Start again, which re-reads the pose and
                // re-issues Run if the base is not running.
                if (IsWorking)
                {
                    MotionBase.NeutralAndWait().ContinueWith(_ =>
                    {
                        Start();
                    });
                }

                break;
            case Constants.ButtonFlags.LeftThumb:
                IsButtonLeftThumbPressed = true;
                break;
            case Constants.ButtonFlags.RightThumb:
                IsButtonRightThumbPressed = true;
                break;
            case Constants.ButtonFlags.LeftShoulder:
                IsButtonLeftShoulderPressed = true;
                break;
            case Constants.ButtonFlags.RightShoulder:
                IsButtonRightShoulderPressed = true;
                break;
            case Constants.ButtonFlags.A:
                IsButtonAPressed = true;
                // Lowers Speed by 0.5 only while it is above 0.5, so 1 becomes 0.5 and a further
                // press leaves it at 0.5.
                if (Speed > 0.5f)
                    Speed -= 0.5f;
                break;
            case Constants.ButtonFlags.B:
                IsButtonBPressed = true;
                break;
            case Constants.ButtonFlags.X:
                IsButtonXPressed = true;
                break;
            case Constants.ButtonFlags.Y:
                IsButtonYPressed = true;
                // Raises Speed by 0.5 only while it is below 10, so 9.5 becomes 10 and then stays
                // there.
                if (Speed < 10)
                    Speed += 0.5f;
                break;
            case Constants.ButtonFlags.Zero:
                IsButtonZeroPressed = true;
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Clears the matching pressed flag; release has no other effect, and an unlisted flag throws
    /// as on press.
    /// </summary>
    private void Gamepad_ButtonUp(object sender, GamepadButtonEventArgs e)
    {
        switch (e.Button)
        {
            case Constants.ButtonFlags.DPadUp:
                IsButtonDigitalPadUpPressed = false;
                break;
            case Constants.ButtonFlags.DPadDown:
                IsButtonDigitalPadDownPressed = false;
                break;
            case Constants.ButtonFlags.DPadLeft:
                IsButtonDigitalPadLeftPressed = false;
                break;
            case Constants.ButtonFlags.DPadRight:
                IsButtonDigitalPadRightPressed = false;
                break;
            case Constants.ButtonFlags.Start:
                IsButtonStartPressed = false;
                break;
            case Constants.ButtonFlags.Back:
                IsButtonBackPressed = false;
                break;
            case Constants.ButtonFlags.LeftThumb:
                IsButtonLeftThumbPressed = false;
                break;
            case Constants.ButtonFlags.RightThumb:
                IsButtonRightThumbPressed = false;
                break;
            case Constants.ButtonFlags.LeftShoulder:
                IsButtonLeftShoulderPressed = false;
                break;
            case Constants.ButtonFlags.RightShoulder:
                IsButtonRightShoulderPressed = false;
                break;
            case Constants.ButtonFlags.A:
                IsButtonAPressed = false;
                break;
            case Constants.ButtonFlags.B:
                IsButtonBPressed = false;
                break;
            case Constants.ButtonFlags.X:
                IsButtonXPressed = false;
                break;
            case Constants.ButtonFlags.Y:
                IsButtonYPressed = false;
                break;
            case Constants.ButtonFlags.Zero:
                IsButtonZeroPressed = false;
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Index 1 is treated as the left trigger and 2 as the right; any non-zero value counts as
    /// pressed and other indexes are ignored.
    /// </summary>
    private void Gamepad_TriggerStatusChanged(object sender, GamepadTriggerValueChangedEventArgs e)
    {
        if (e.TriggerIndex == 1)
            IsLeftTriggerPressed = e.Value != 0;
        if (e.TriggerIndex == 2)
            IsRightTriggerPressed = e.Value != 0;
    }

    /// <summary>
    /// Scales raw positions from ±32767 to ±15 and flips Y, so a raw Y of 32767 gives -15 and a raw
    /// X of 16384 gives about 7.5.
    /// </summary>
    private void Gamepad_ThumbStickPositionChanged(object sender, ThumbStickPositionChangedEventArgs e)
    {
        if (e.TriggerIndex == 1)
        {
            LStickX = e.Pos.X / 32767.0 * 15;
            LStickY = -e.Pos.Y / 32767.0 * 15;
        }
        if (e.TriggerIndex == 2)
        {
            RStickX = e.Pos.X / 32767.0 * 15;
            RStickY = -e.Pos.Y / 32767.0 * 15;
        }
    }

    /// <summary>
    /// Событие возникает при изменении данных геймпада.
    /// </summary>
    public event EventHandler PadDataChanged;

    private MonitorData _monitorData;

    /// <summary>
    /// Only an active session reacts; property changes while idle are ignored.
    /// </summary>
    private void MotionBase_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (IsWorking)
        {
            // Leaving COMMAND_Run, or losing the connection, ends the session.
            if (e.PropertyName == "ControlWord" && MotionBase.ControlWord != eCommandWord.COMMAND_Run) Stop();
            if(e.PropertyName == "IsConnected" && !MotionBase.IsConnected) Stop();
        }
    }

    /// <summary>
    /// Id of the last Run or Move issued here, checked with IsLastCommandMine; volatile because it
    /// is written from the motion-base event handlers and from the Back-button continuation.
    /// </summary>
    private volatile uint _commandId;

    /// <summary>
    /// Refreshes _basePose when the status changes mid-session, which picks up the actual pose once
    /// the base enters STATE_Running after Start issued Run.
    /// </summary>
    private void MotionBase_StatusWordChanged(object sender, MotionBase.StatusWordChangedEventArgs e)
    {
        if (IsWorking)
        {
            SaveCurrentPose();
        }
    }

    /// <summary>
    /// Per-frame driver: polls the pad and notifies listeners on every call, then, only while
    /// working and running, computes axis velocities, adds them to _basePose, clamps, filters and
    /// sends Move.
    /// </summary>
    private void MotionBase_M2HReceived(object sender, EventArgs e)
    {
        Gamepad.PollGamepadState();
        PadDataChanged?.Invoke(this, EventArgs.Empty);
        // The poll and PadDataChanged above happen even when no session is active, so displays
        // stay current.
        if (!IsWorking || MotionBase.StatusWord != eState.STATE_Running) return;
        // If the base reports that its last command is not this one, the session ends here by
        // clearing IsWorking directly; the filter is not cleared on this path.
        if (!MotionBase.IsLastCommandMine(_commandId))
        {
            IsWorking = false;
            return;
        }
        var test = Gamepad.CurrentState.Data.LeftThumbStickPosition;
        // Left stick drives roll (X) and pitch (Y) with a dead zone of 3000 raw units; X = 16384
        // at Speed 1 gives VRoll ≈ 0.5, and roll then grows by a tenth of that per frame.
        VRoll = Math.Abs((int)test.X) < 3000 ? 0 : test.X / 32767f * Speed;
        VPitch = Math.Abs((int)test.Y) < 3000 ? 0 : test.Y / 32767f * Speed;

        var thumbLeft = Gamepad.CurrentState.Data.LeftTriggerPressure;
        var thumbRight = Gamepad.CurrentState.Data.RightTriggerPressure;
        // Yaw needs exactly one trigger: both or neither give 0, left gives a positive rate and
        // right a negative one, so left at 255 with Speed 2 gives VYaw = 2.
        if (thumbLeft != 0 && thumbRight != 0 || thumbLeft == 0 && thumbRight == 0)
            VYaw = 0;
        else if (thumbLeft > 0)
            VYaw = thumbLeft / (float)byte.MaxValue * Speed;
        else if (thumbRight > 0)
            VYaw = thumbRight / -(float)byte.MaxValue * Speed;
        var test1 = Gamepad.CurrentState.Data.RightThumbStickPosition;
        {
            // Right stick drives sway (X, inverted) and surge (Y) with a smaller dead zone of
            // 2000; D-pad up or down sets heave to +Speed or -Speed.
            VSway = Math.Abs((int)test1.X) < 2000 ? 0 : -test1.X / 32767f * Speed * 1.0f;
            VSurge = Math.Abs((int)test1.Y) < 2000 ? 0 : test1.Y / 32767f * Speed * 1.0f;
            if (Gamepad.CurrentState.Data.IsDPadUpPressed)
                VHeave = Speed * 1f;
            else if (Gamepad.CurrentState.Data.IsDPadDownPressed)
                VHeave = Speed * -1f;
            else
                VHeave = 0;
        }
        // Rotations are added at a tenth of their velocity and translations at full value, so at
        // Speed 1 a full left-stick deflection moves roll 0.1 per frame while a full right-stick
        // push moves surge 1.
        _basePose[0] += VRoll / 10;
        _basePose[1] += VPitch / 10;
        _basePose[2] += VYaw / 10;
        _basePose[3] += VSurge;
        _basePose[4] += VSway;
        _basePose[5] += VHeave;
        // Each axis is clamped to the base's limits, so holding an input at the edge keeps the
        // target at the limit instead of letting it grow further.
        if (_basePose[0] > MotionBase.MaxRoll)
        {
            _basePose[0] = MotionBase.MaxRoll;
        }
        else
        {
            if (_basePose[0] < MotionBase.MinRoll) _basePose[0] = MotionBase.MinRoll;
        }
        if (_basePose[1] > MotionBase.MaxPitch)
        {
            _basePose[1] = MotionBase.MaxPitch;
        }
        else
        {
            if (_basePose[1] < MotionBase.MinPitch) _basePose[1] = MotionBase.MinPitch;
        }
        if (_basePose[2] > MotionBase.MaxYaw)
        {
            _basePose[2] = MotionBase.MaxYaw;
        }
        else
        {
            if (_basePose[2] < MotionBase.MinYaw) _basePose[2] = MotionBase.MinYaw;
        }
        if (_basePose[3] > MotionBase.MaxSurge)
        {
            _basePose[3] = MotionBase.MaxSurge;
        }
        else
        {
            if (_basePose[3] < MotionBase.MinSurge) _basePose[3] = MotionBase.MinSurge;
        }
        if (_basePose[4] > MotionBase.MaxSway)
        {
            _basePose[4] = MotionBase.MaxSway;
        }
        else
        {
            if (_basePose[4] < MotionBase.MinSway) _basePose[4] = MotionBase.MinSway;
        }
        if (_basePose[5] > MotionBase.MaxHeave)
        {
            _basePose[5] = MotionBase.MaxHeave;
        }
        else
        {
            if (_basePose[5] < MotionBase.MinHeave) _basePose[5] = MotionBase.MinHeave;
        }
        // The filter smooths the clamped target into _basePoseLp2; the raw _basePose keeps
        // accumulating unfiltered.
        _filter.Apply(_basePose, ref _basePoseLp2);
        // Storing Move's id lets the next frame's IsLastCommandMine check detect another source
        // taking over.
        _commandId = MotionBase.Move(_basePoseLp2[0], _basePoseLp2[1], _basePoseLp2[2], _basePoseLp2[3], _basePoseLp2[4], _basePoseLp2[5]);
    }

    #region IRegionAware

    private IRegionNavigationJournal _journal;

    /// <summary>
    /// Вызывается для определения может ли этот экземпляр обработать переход.
    /// </summary>
    /// <param name="navigationContext">Контекст навигации</param>
    /// <returns>
    ///   <see langword="true" /> если экземпляр может обработать ноавигацию; иначе, <see langword="false" />.
    /// </returns>
    public bool IsNavigationTarget(NavigationContext navigationContext)
    {
        // Returning true makes Prism reuse this same instance, with its event subscriptions, for
        // every navigation to the view.
        return true;
    }

    /// <summary>
    /// Вызывается при переходе.
    /// </summary>
    /// <param name="navigationContext"></param>
    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        // Keeps the navigation journal of the region that navigated here.
        _journal = navigationContext.NavigationService.Journal;
    }

    /// <summary>
    /// Вызывается, когда навигация покидает этот экземпляр.
    /// </summary>
    /// <param name="navigationContext"></param>
    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
        // Leaving the view ends any session, so the pad sends no further Move commands while the
        // view is not shown.
        Stop();
    }

    #endregion

}
