/*
 * Exposes the state of an EmulatorBase and a TurntableEmulator to bound UI by polling both every
 * 20 ms and copying their status, command, message and position values into change-notifying
 * properties. The constructor reads the axis and turntable limits from settings once and assigns
 * both emulators. Only after that does it start the timer, since Timer_Elapsed dereferences both
 * emulators on every tick. Every property setter raises PropertyChanged only when the value
 * differs, so a tick that finds nothing new sends no notifications. IsUDPMode decides whether the
 * six axis values are taken from the emulator, while TurntableEnabled, IsUDPMode and DI1/DI2 write
 * back into the emulators.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Timers;
using Emulator.Parameters.Dofs;
using MotionHost.Core;
using MotionHost.Core.Enums;

namespace Emulator;

public class MainWindowViewModel : INotifyPropertyChanged
{
    private string im;
    private float io;
    private float ip;
    private float iq;
    private float ir;
    private float it;
    private float iu;
    private float iv;
    private string ja;

    public EmulatorBase EmulatorBase { get; }
    public TurntableEmulator TurntableEmulator { get; }

    /// <summary>
    /// No SynchronizingObject is set on this timer, so Elapsed runs on a thread-pool thread and the
    /// PropertyChanged events raised from the refresh come from that thread, not the UI thread.
    /// </summary>
    private readonly System.Timers.Timer _timer;

    private string ii = "";
    private string ij = "";
    private string ik = "";
    private string il = "";
    private string iw = "";
    private string ix = "";
    private string iy = "";
    private string iz = "";

    private float jb;
    private float jc;
    private float jd;
    private float je;
    private float jf;
    private float jg;
    private float jh;
    private float ji;
    private float jj;
    private float jk;
    private float jl;
    private float jm;
    private bool jn;
    private float jo;
    private float jp;
    private float jq;

    public event EventHandler UDPDataReceived;

    private bool _turntableEnabled;
    /// <summary>
    /// Starts true, so axis positions are copied from EmulatorBase from the first tick; the
    /// emulators' CanSendMsg is only touched when this value toggles.
    /// </summary>
    private bool _isUdpMode = true;

    public MainWindowViewModel(EmulatorBase emulatorBase, TurntableEmulator turntable)
    {
        // Roll, yaw, sway and heave get ranges symmetric about zero from their Max setting alone,
        // while pitch and surge read separate Min settings; for example MaxRoll 20 gives MinRoll
        // -20 and MaxRoll 20.
        MaxRoll = GeneralParasSettings.Default.MaxRoll;
        MinRoll = -GeneralParasSettings.Default.MaxRoll;
        MaxPitch = GeneralParasSettings.Default.MaxPitch;
        MinPitch = GeneralParasSettings.Default.MinPitch;
        MaxYaw = GeneralParasSettings.Default.MaxYaw;
        MinYaw = -GeneralParasSettings.Default.MaxYaw;
        MaxSurge = GeneralParasSettings.Default.MaxSurge;
        MinSurge = GeneralParasSettings.Default.MinSurge;
        MaxSway = GeneralParasSettings.Default.MaxSway;
        MinSway = -GeneralParasSettings.Default.MaxSway;
        MaxHeave = GeneralParasSettings.Default.MaxHeave;
        MinHeave = -GeneralParasSettings.Default.MaxHeave;
        EmulatorBase = emulatorBase;
        TurntableEmulator = turntable;
        _turntableEnabled = turntable.IsRunning;
        // The turntable range is the tighter of the configured angle limits and the hardware
        // stroke: MaxRoll 30, MinRoll -40 and Stroke 25 give MaxTurntable 25 and MinTurntable -25.
        MaxTurntable = Math.Min(Parameters.Turntable.TurntableGeneralParasSettings.Default.MaxRoll,
            Parameters.Turntable.TurntableHardwareSettings.Default.Stroke);
        MinTurntable = Math.Max(Parameters.Turntable.TurntableGeneralParasSettings.Default.MinRoll,
            -Parameters.Turntable.TurntableHardwareSettings.Default.Stroke);
        // Started last, after both emulators are stored, because the first Elapsed can fire 20 ms
        // later and reads both of them.
        _timer = new System.Timers.Timer(20);
        _timer.Elapsed += Timer_Elapsed;
        _timer.Start();
    }
    public string StatusWord
    {
        get => ii;
        set
        {
            // Ordinal comparison makes the no-change check exact and culture-independent; the same
            // guard pattern repeats for every string property below.
            if (string.Equals(ii, value, StringComparison.Ordinal)) return;
            ii = value;
            OnPropertyChanged();
        }
    }

    public string SubState
    {
        get => ij;
        set
        {
            if (string.Equals(ij, value, StringComparison.Ordinal)) return;
            ij = value;
            OnPropertyChanged();
        }
    }

    public string CommandWord
    {
        get => ik;
        set
        {
            if (string.Equals(ik, value, StringComparison.Ordinal)) return;
            ik = value;
            OnPropertyChanged();
        }
    }

    public string MsgID
    {
        get => il;
        set
        {
            if (string.Equals(il, value, StringComparison.Ordinal)) return;
            il = value;
            OnPropertyChanged();
        }
    }

    public string UnsupportedMessage
    {
        get => im;
        set
        {
            if (string.Equals(im, value, StringComparison.Ordinal)) return;
            im = value;
            OnPropertyChanged();
        }
    }

    public float Roll
    {
        get => io;
        set
        {
            // Plain float equality: an identical sample from the emulator is skipped, but NaN
            // never equals itself, so a NaN value notifies on every set.
            if (io == value) return;
            io = value;
            OnPropertyChanged();
        }
    }

    public float Pitch
    {
        get => ip;
        set
        {
            if (ip == value) return;
            ip = value;
            OnPropertyChanged();
        }
    }

    public float Yaw
    {
        get => iq;
        set
        {
            if (iq == value) return;
            iq = value;
            OnPropertyChanged();
        }
    }

    public float Surge
    {
        get => ir;
        set
        {
            if (ir == value) return;
            ir = value;
            OnPropertyChanged();
        }
    }

    public float Sway
    {
        get => it;
        set
        {
            if (it == value) return;
            it = value;
            OnPropertyChanged();
        }
    }

    public float Heave
    {
        get => iu;
        set
        {
            if (iu == value) return;
            iu = value;
            OnPropertyChanged();
        }
    }

    public float TurntableAngle
    {
        get => iv;
        set
        {
            if (iv == value) return;
            iv = value;
            OnPropertyChanged();
        }
    }

    public string TurntableStatus
    {
        get => iw;
        set
        {
            if (string.Equals(iw, value, StringComparison.Ordinal)) return;
            iw = value;
            OnPropertyChanged();
        }
    }

    public string TurntableStatusWord
    {
        get => ix;
        set
        {
            if (string.Equals(ix, value, StringComparison.Ordinal)) return;
            ix = value;
            OnPropertyChanged();
        }
    }

    public string TurntableSubState
    {
        get => iy;
        set
        {
            if (string.Equals(iy, value, StringComparison.Ordinal)) return;
            iy = value;
            OnPropertyChanged();
        }
    }

    public string TurntableCommandWord
    {
        get => iz;
        set
        {
            if (string.Equals(iz, value, StringComparison.Ordinal)) return;
            iz = value;
            OnPropertyChanged();
        }
    }

    public string TurntableError
    {
        get => ja;
        set
        {
            if (string.Equals(ja, value, StringComparison.Ordinal)) return;
            ja = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Maps each listed command to a localisation resource key and returns its translated text; any
    /// value not in the switch falls back to the enum member name from ToString.
    /// </summary>
    private static string CommandWordText(eCommandWord command)
    {
        string key = command switch
        {
            eCommandWord.CommandWordNull => "LangResCommandNull",
            eCommandWord.COMMAND_Neutral => "LangResCmdNeutral",
            eCommandWord.COMMAND_Run => "LangResCmdRun",
            eCommandWord.COMMAND_Descend => "LangResCmdDescend",
            eCommandWord.COMMAND_Off => "LangResCmdDisable",
            eCommandWord.CommandWordHold => "LangResCommandHold",
            eCommandWord.CommandWordFilePlay => "LangResCommandFilePlay",
            eCommandWord.COMMAND_PowerUp => "LangResCmdEnable",
            eCommandWord.COMMAND_ClearError => "LangResCommandFaultReset",
            eCommandWord.COMMAND_Emergency => "LangResCmdEmergency",
            eCommandWord.COMMAND_ActuatorFollowUp => "LangResCommandActuatorFollowUp",
            eCommandWord.CommandWordZeroing => "LangResCommandZeroing",
            eCommandWord.CommandWordHomeRecord => "LangResCommandHomeRecord",
            eCommandWord.COMMAND_Maintain => "LangResCommandMaintain",
            _ => null,
        };

        return key != null ? LanguageChanger.Text(key) : command.ToString();
    }

    /// <summary>
    /// Runs every 20 ms and pushes values from both emulators through the property setters, which
    /// drop unchanged ones. An exception is logged and ends only the current tick; the timer keeps
    /// running, so the next tick tries again.
    /// </summary>
    private void Timer_Elapsed(object sender, ElapsedEventArgs e)
    {
        try
        {
            StatusWord = StatusWordConverter.StatusWordToString(EmulatorBase.StatusWord);
            SubState = StatusWordConverter.MotionStateToString(EmulatorBase.SubState);
            CommandWord = CommandWordText(EmulatorBase.CommandWord);
            MsgID = EmulatorBase.MsgID.ToString();
            UnsupportedMessage = EmulatorBase.UnsupportedMessage;
            TurntableAngle = TurntableEmulator.Angle;
            // Raw enum names joined with a slash, kept separate from the converted strings in
            // TurntableStatusWord and TurntableSubState.
            TurntableStatus = $"{TurntableEmulator.StatusWord} / {TurntableEmulator.SubState}";
            TurntableStatusWord = StatusWordConverter.StatusWordToString(TurntableEmulator.StatusWord);
            TurntableSubState = StatusWordConverter.MotionStateToString(TurntableEmulator.SubState);
            TurntableCommandWord = CommandWordText(TurntableEmulator.CommandWord);
            // The turntable's LastError takes precedence; its UnsupportedMessage is shown only
            // while LastError is null.
            TurntableError = TurntableEmulator.LastError ?? TurntableEmulator.UnsupportedMessage;
            // Outside UDP mode the axis properties are not overwritten, so values set on them
            // through their setters stay as they are.
            if(IsUDPMode)
            {
                // Pos is read by index in the order roll, pitch, yaw, surge, sway, heave.
                Roll = EmulatorBase.Pos[0];
                Pitch = EmulatorBase.Pos[1];
                Yaw = EmulatorBase.Pos[2];
                Surge = EmulatorBase.Pos[3];
                Sway = EmulatorBase.Pos[4];
                Heave = EmulatorBase.Pos[5];
                // Raised on every tick in UDP mode, whether or not any axis value actually
                // changed.
                UDPDataReceived?.Invoke(this, EventArgs.Empty);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Emulator UI refresh failed");
        }
    }

    public float MaxPitch
    {
        get => jb;
        set
        {
            if (jb == value) return;
            jb = value;
            OnPropertyChanged();
        }
    }

    public float MinPitch
    {
        get => jc;
        set
        {
            if (jc == value) return;
            jc = value;
            OnPropertyChanged();
        }
    }

    public float MaxRoll
    {
        get => jd;
        set
        {
            if (jd == value) return;
            jd = value;
            OnPropertyChanged();
        }
    }

    public float MinRoll
    {
        get => je;
        set
        {
            if (je == value) return;
            je = value;
            OnPropertyChanged();
        }
    }

    public float MaxYaw
    {
        get => jf;
        set
        {
            if (jf == value) return;
            jf = value;
            OnPropertyChanged();
        }
    }

    public float MinYaw
    {
        get => jg;
        set
        {
            if (jg == value) return;
            jg = value;
            OnPropertyChanged();
        }
    }

    public float MaxSway
    {
        get => jh;
        set
        {
            if (jh == value) return;
            jh = value;
            OnPropertyChanged();
        }
    }

    public float MinSway
    {
        get => ji;
        set
        {
            if (ji == value) return;
            ji = value;
            OnPropertyChanged();
        }
    }

    public float MaxSurge
    {
        get => jj;
        set
        {
            if (jj == value) return;
            jj = value;
            OnPropertyChanged();
        }
    }

    public float MinSurge
    {
        get => jk;
        set
        {
            if (jk == value) return;
            jk = value;
            OnPropertyChanged();
        }
    }

    public float MaxHeave
    {
        get => jl;
        set
        {
            if (jl == value) return;
            jl = value;
            OnPropertyChanged();
        }
    }

    public float MinHeave
    {
        get => jm;
        set
        {
            if (jm == value) return;
            jm = value;
            OnPropertyChanged();
        }
    }

    public bool IsTurntableVisible
    {
        get => jn;
        set
        {
            if (jn == value) return;
            jn = value;
            OnPropertyChanged();
        }
    }
    
    public float Turntable
    {
        get => jo;
        set
        {
            if (jo == value) return;
            jo = value;
            OnPropertyChanged();
        }
    }

    public float MaxTurntable
    {
        get => jp;
        set
        {
            if (jp == value) return;
            jp = value;
            OnPropertyChanged();
        }
    }

    public float MinTurntable
    {
        get => jq;
        set
        {
            if (jq == value) return;
            jq = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Starts or stops the turntable emulator, then takes the stored flag from IsRunning rather
    /// than from value, so the property reports whether the emulator is running after the call. The
    /// requested value is written to the turntable settings and saved, and TurntableStatus is
    /// announced as well so bindings re-read it.
    /// </summary>
    public bool TurntableEnabled
    {
        get => _turntableEnabled;
        set
        {
            if (_turntableEnabled == value) return;
            if(value)
            {
                TurntableEmulator.Start();
            }
            else
            {
                TurntableEmulator.Stop();
            }
            _turntableEnabled = TurntableEmulator.IsRunning;
            Parameters.Turntable.TurntableIPAddressSettings.Default.Enabled = value;
            Parameters.Turntable.TurntableIPAddressSettings.Default.Save();
            OnPropertyChanged(nameof(TurntableEnabled));
            OnPropertyChanged(nameof(TurntableStatus));
        }
    }

    /// <summary>
    /// A change also sets CanSendMsg on both emulators to the new mode, and it decides whether
    /// Timer_Elapsed copies the axis positions.
    /// </summary>
    public bool IsUDPMode
    {
        get => _isUdpMode;
        set
        {
            if (_isUdpMode == value) return;
            _isUdpMode = value;
            OnPropertyChanged(nameof(IsUDPMode));
            EmulatorBase.CanSendMsg = _isUdpMode;
            TurntableEmulator.CanSendMsg = _isUdpMode;
        }
    }

    public bool DI1
    {
        get => GetDI(0);
        set
        {
            // Compares against the current bit first, so writing the same state neither touches
            // DigitalInputs nor raises PropertyChanged.
            if (DI1 == value) return;
            SetDI(0, value);
            OnPropertyChanged();
        }
    }

    public bool DI2
    {
        get => GetDI(1);
        set
        {
            if (DI2 == value) return;
            SetDI(1, value);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Tests one bit of the emulator's input byte; with DigitalInputs 0b10, bit 1 gives true and
    /// bit 0 gives false.
    /// </summary>
    private bool GetDI(int bit)
    {
        return (EmulatorBase.DigitalInputs & (1 << bit)) != 0;
    }

    /// <summary>
    /// Read-modify-write of the whole byte, with the int results of the bit operations cast back to
    /// byte. Starting from 0b01, setting bit 1 gives 0b11, and then clearing bit 0 gives 0b10.
    /// </summary>
    private void SetDI(int bit, bool on)
    {
        EmulatorBase.DigitalInputs = on
            ? (byte)(EmulatorBase.DigitalInputs | (1 << bit))
            : (byte)(EmulatorBase.DigitalInputs & ~(1 << bit));
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// CallerMemberName supplies the calling property's name, so setters call this without
    /// arguments.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Generic form of the setter pattern used above, comparing with the type's default equality
    /// comparer; returns true only when it stored a new value and raised PropertyChanged.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
