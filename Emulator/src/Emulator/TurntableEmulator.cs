/*
 * Emulates a single-axis roll turntable over UDP. A background receive loop decodes 128-byte host
 * frames into the latest command fields, and a 10 ms timer runs one step of the power and run
 * state machine, advances the roll position and sends a status frame back. Start binds the socket
 * to the configured base address, connects it to the host and starts a TFTP parameter server that
 * reads the current state. It then starts the timer and the receive task; Stop tears these down
 * under the same lock. The two threads share the last command fields, while the position and
 * motion parameters are updated by the tick.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Emulator.DataStruct;
using Emulator.Parameters;
using Emulator.Parameters.Turntable;
using MotionHost.Core.DataStruct;
using MotionHost.Core.Enums;
using ValteNo.CommonModule;
using HostToMotion = MotionHost.Core.DataStruct.HostToMotion;
using MotionToHost = MotionHost.Core.DataStruct.MotionToHost;

namespace Emulator;

/// <summary>
/// This class implements the static turntable communication protocol:
/// bytes received from the host are used to drive motion.
/// Only single-axis roll control is implemented.
/// </summary>
public partial class TurntableEmulator : IDisposable
{
    #region fields

    /// <summary>
    /// Also used as the arrival tolerance when checking whether a position has reached zero or a
    /// PTP target.
    /// </summary>
    private const float Interval = 0.01f; //Expected main control period.
    private const float PoweringUpDuration = 0.1f; //Time in the powering-up state.
    /// <summary>
    /// Moves shorter than this jump straight to the target instead of following a trapezoidal
    /// profile.
    /// </summary>
    private const float TrajectoryMinDistance = 0.1f; //Minimum distance for an interpolation.

    private UdpClient? _udpClient;
    private Task? _receiveTask;
    private ParametersTftpServer? _tftpServer;
    /// <summary>
    /// Serialises Start and Stop.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// 10 ms period, matching Interval; AutoReset makes it fire repeatedly until it is stopped.
    /// </summary>
    private readonly System.Timers.Timer _timer = new(10);
    /// <summary>
    /// Receive overwrites this with the sender's endpoint of each datagram.
    /// </summary>
    private IPEndPoint _remote = new(IPAddress.Any, 0);

    /// <summary>
    /// Read by the receive task and the timer thread while Start and Stop write it.
    /// </summary>
    private volatile bool _running;

    /// <summary>
    /// Seconds since the last reset point. It is zeroed on power-up and when a return to neutral
    /// starts, and advanced by Interval on each tick.
    /// </summary>
    private float _time;
    private float _toNeutralStart;
    /// <summary>
    /// Copy of the last status frame sent.
    /// </summary>
    private MotionToHost _m2h;

    //last received host command
    private volatile float H2MRoll;
    /// <summary>
    /// Depending on the message, Var1 is the PTP velocity or the sine frequency, and Var2 is the
    /// sine phase.
    /// </summary>
    private volatile float Var1;
    private volatile float Var2;
    private volatile ushort SubCmd;

    //only roll motion is supported
    private readonly float[] _pos = new float[6];

    //Driving-motion parameters.
    private ptpParaStruct _ptpPara = new ptpParaStruct();
    private sinParaStruct _sinPara = new sinParaStruct();

    #endregion

    #region constructor

    public TurntableEmulator()
    {
        _timer.Elapsed += OnTimedEvent;
        _timer.AutoReset = true;
        _timer.Enabled = false;

        // A negative configured serial number becomes 0 instead of wrapping in the uint cast.
        SerialNumber = (uint)Math.Max(0, TurntableGeneralParasSettings.Default.SN);
    }

    #endregion

    /// <summary>
    /// When false, the state machine keeps running but no status frames are sent.
    /// </summary>
    public bool CanSendMsg { get; set; } = true;

    public uint SerialNumber { get; }

    public eState StatusWord { get; private set; }

    public eSubState SubState { get; private set; }

    public eCommandWord CommandWord { get; private set; }

    public string MessageIDStr => MsgID.ToString();

    public eMessageID MsgID { get; private set; }

    public eMotionMode MotionMode { get; private set; }

    /// <summary>
    /// roll angle (rad)
    /// </summary>
    public float Angle => _pos[0];

    public bool IsRunning => _running;

    /// <summary>
    /// Diagnostic message about the last command this emulator does not simulate.
    /// </summary>
    public string? UnsupportedMessage { get; private set; }

    public string? LastError { get; private set; }

    private static TurntableGeneralParasSettings Paras => TurntableGeneralParasSettings.Default;

    private static TurntableHardwareSettings Hardware => TurntableHardwareSettings.Default;

    /// <summary>
    /// Configured mechanical limits of the roll axis.
    /// </summary>
    private float MaxAngle => MathF.Min(Paras.MaxRoll, Hardware.Stroke);

    /// <summary>
    /// Together with MaxAngle, the usable range is the configured roll limits narrowed to ±Stroke;
    /// e.g. MinRoll -0.5 with Stroke 0.3 gives -0.3.
    /// </summary>
    private float MinAngle => MathF.Max(Paras.MinRoll, -Hardware.Stroke);

    /// <summary>
    /// Abs lets these limits be configured with either sign.
    /// </summary>
    private float MaxAngularVel => MathF.Abs(Paras.MaxAngVel);

    private float MaxAngularAcc => MathF.Abs(Paras.MaxAngAcc);

    private float ResetVelocity => MathF.Abs(Paras.AngularSpeedofReset);

    private float ClampAngle(float angle) => Math.Clamp(angle, MinAngle, MaxAngle);

    #region public methods

    /// <summary>
    /// A second call while running returns at once. Any failure records LastError, logs it, and
    /// tears down whatever was already created through StopInternal.
    /// </summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_running)
                return;

            try
            {
                var ip = TurntableIPAddressSettings.Default;
                var localIp = IPAddress.Parse(ip.BaseIp);
                var udpClient = new UdpClient(new IPEndPoint(localIp, ip.BasePort));
                _udpClient = udpClient;

                const uint IOC_IN = 0x80000000;
                const uint IOC_VENDOR = 0x18000000;
                const uint SIO_UDP_CONNRESET = IOC_IN | IOC_VENDOR | 12;

                //UDP Connect to the host and turn off port unreachable ICMP abort on Windows.
                if (OperatingSystem.IsWindows())
                    udpClient.Client.IOControl(unchecked((int)SIO_UDP_CONNRESET), [Convert.ToByte(false)], null);
                // With a connected UDP socket, Send needs no endpoint and only datagrams from the
                // host address and port are received.
                udpClient.Connect(IPAddress.Parse(ip.HostIp), ip.HostPort);

                // PlatformState lets the TFTP server read the current state word whenever it needs
                // it.
                _tftpServer = new ParametersTftpServer(localIp, ip.TftpPort,
                    TurntableIPAddressSettings.ParameterDirectory, ip.HostIp)
                {
                    PlatformState = () => StatusWord
                };

                // _running must be true before the timer and the receive task start, because both
                // return at once while it is false.
                _running = true;
                LastError = null;

                _timer.Start();
                _receiveTask = Task.Run(ReceiveLoop);
            }
            catch (Exception ex)
            {
                LastError = $"{DateTime.Now:HH:mm:ss} {ex.Message}";
                Serilog.Log.Error(ex, "Turntable emulator start failed");
                StopInternal();
            }
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            StopInternal();
        }
    }

    /// <summary>
    /// Called with _gate held. Clearing _running first lets the receive loop exit at its next poll,
    /// at most 200 ms later, and the wait is capped at 2 s. Disposing the socket afterwards ends a
    /// loop that is still running through ObjectDisposedException.
    /// </summary>
    private void StopInternal()
    {
        _running = false;
        _timer.Stop();

        var receiveTask = _receiveTask;
        _receiveTask = null;

        try
        {
            receiveTask?.Wait(2000);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Turntable receive task ended with error");
        }

        try
        {
            _udpClient?.Dispose();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Turntable UDP dispose failed");
        }

        _udpClient = null;

        try
        {
            _tftpServer?.Dispose();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Turntable TFTP dispose failed");
        }

        _tftpServer = null;
    }

    public void Dispose()
    {
        Stop();
    }

    #endregion

    #region receive

    /// <summary>
    /// Polls in 200 ms slices (Poll takes microseconds), so _running and the socket field are
    /// checked again regularly. Only frames of exactly 128 bytes are decoded; others are dropped.
    /// </summary>
    private void ReceiveLoop()
    {
        while (true)
        {
            var udp = _udpClient;
            if (udp == null || !_running)
                return;

            try
            {
                if (!udp.Client.Poll(200000, SelectMode.SelectRead))
                    continue;

                var data = udp.Receive(ref _remote);
                if (data.Length != 128)
                    continue;

                // Only the fields the emulator uses are kept, and each new frame overwrites the
                // previous values.
                var h2m = ValteNo.CommonModule.StructExt.BytesToStructV2<HostToMotion>(data);
                MsgID = h2m.MessageID;
                CommandWord = h2m.CommandWord;
                SubCmd = h2m.SubCmd;
                H2MRoll = h2m.Roll;
                Var1 = h2m.Var11;
                Var2 = h2m.Var21;
            }
            catch (ObjectDisposedException)
            {
                // StopInternal disposed the socket.
                break;
            }
            catch (SocketException ex)
            {
                // A socket error after shutdown ends the loop; while running it is logged at debug
                // level and receiving continues.
                if (!_running)
                    break;

                Serilog.Log.Debug(ex, "Turntable receive failed");
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Turntable receive failed");
            }
        }
    }

    #endregion

    #region tick

    /// <summary>
    /// 1 while a tick is running; Interlocked.Exchange makes an overlapping timer callback skip
    /// instead of running concurrently.
    /// </summary>
    private int _ticking;
    /// <summary>
    /// Incremented before each send, so the first frame carries 1.
    /// </summary>
    private uint _sequenceCount;

    /// <summary>
    /// One 10 ms tick: one step of the state machine and of the motion the last command asked
    /// for, then the status frame to the host.
    /// </summary>
    private void OnTimedEvent(object? sender, System.Timers.ElapsedEventArgs e)
    {
        if (!_running || Interlocked.Exchange(ref _ticking, 1) != 0) return;
        try
        {
            // _time advances on every tick; the PoweringUp timeout and the neutral trajectory both
            // read it.
            _time += Interval;
            StatusWord = StateMachine(CommandWord);
            CheckUnsupported();
            if (CanSendMsg) SendStatus();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Turntable tick failed");
        }
        finally
        {
            Volatile.Write(ref _ticking, 0);
        }
    }

    /// <summary>
    /// The angle goes out as the first stroke and as the demanded roll.
    /// </summary>
    private unsafe void SendStatus()
    {
        var m2h = new MotionToHost
        {
            SequenceCount = ++_sequenceCount,
            SerialNumber = SerialNumber,
            StatusWord = StatusWord,
            MotionState = SubState,
            Roll = _pos[0],
        };
        m2h.Stroke[0] = _pos[0];
        _m2h = m2h;
        // Sends the struct's bytes over the connected socket; the send is skipped when the socket
        // is already gone.
        _udpClient?.Send(m2h.StructToBytesSpan());
    }

    #endregion

    #region state machine

    //Commands whose behavior this emulator has not yet implemented.
    private static readonly eCommandWord[] UnsupportedCommands =
    [
        eCommandWord.BackToOrigin,
        eCommandWord.ActualPosition,
        eCommandWord.ResetArm
    ];

    /// <summary>
    /// These message IDs are flagged only while the state is Running.
    /// </summary>
    private static readonly eMessageID[] UnsupportedRunningMsgIDs =
    [
        eMessageID.OnlyCompZ,
        eMessageID.xyw,
        eMessageID.xyz,
        eMessageID.xyzw,
        eMessageID.xyzpsi
    ];

    /// <summary>
    /// The last report string; a warning is logged only when it changes, so a command that keeps
    /// arriving is logged once.
    /// </summary>
    private string? _currentUnsupported;

    /// <summary>
    /// Checks run in priority order: unsupported command word first, then an unknown message ID,
    /// then a running-only message ID. The report includes the state, so the same input in a new
    /// state is reported again; e.g. ResetArm received in PoweredUp gives "ResetArm (in
    /// STATE_PoweredUp)".
    /// </summary>
    private void CheckUnsupported()
    {
        string? input = null;

        if (UnsupportedCommands.Contains(CommandWord))
            input = CommandWord.ToString();
        else if (MsgID == eMessageID.Unknow)
            input = MsgID.ToString();
        else if (StatusWord == eState.STATE_Running && UnsupportedRunningMsgIDs.Contains(MsgID))
            input = MsgID.ToString();

        var report = input == null ? null : input + " (in " + StatusWord + ")";
        if (report != null && report != _currentUnsupported)
        {
            UnsupportedMessage = $"{DateTime.Now:HH:mm:ss} Not simulated: {report}";
            Serilog.Log.Warning("Turntable: not simulated: {Input}", report);
        }

        _currentUnsupported = report;
    }

    /// <summary>
    /// Takes the current StatusWord and the last command and returns the next state, which the tick
    /// stores. In PoweredUp, Neutral, ActualPosition or KEEP_POWER goes straight to Origin when the
    /// angle is within Interval of zero; otherwise a move to neutral starts.
    /// </summary>
    private eState StateMachine(eCommandWord command)
    {
        var state = StatusWord;
        switch (state)
        {
            case eState.STATE_OFF:
            {
                SubState = eSubState.IDLE;
                MotionMode = eMotionMode.None;
                if (command == eCommandWord.COMMAND_PowerUp)
                {
                    state = eState.STATE_PoweringUp;
                    // Restarts the clock so PoweringUp lasts PoweringUpDuration; with 0.01 s
                    // ticks, PoweredUp is reached about ten ticks later.
                    _time = 0;
                }

                break;
            }
            case eState.STATE_PoweringUp:
            {
                if (_time >= PoweringUpDuration)
                    state = eState.STATE_PoweredUp;
                break;
            }
            case eState.STATE_PoweredUp:
            {
                if (command == eCommandWord.COMMAND_Run)
                {
                    state = eState.STATE_Running;
                    MotionMode = eMotionMode.None;
                }
                else if (command is eCommandWord.COMMAND_Neutral or eCommandWord.ActualPosition
                                 or eCommandWord.KEEP_POWER)
                {
                    if (MathF.Abs(_pos[0]) < Interval)
                        state = eState.STATE_Origin;
                    else
                    {
                        StartToNeutral();
                        state = eState.STATE_MovingToNeutral;
                    }
                }
                else if (command == eCommandWord.COMMAND_Off)
                {
                    state = eState.STATE_OFF;
                }

                break;
            }
            case eState.STATE_Origin:
            {
                if (command is eCommandWord.COMMAND_Neutral or eCommandWord.COMMAND_Run)
                    state = eState.STATE_Neutral;
                else if (command == eCommandWord.COMMAND_Off)
                    state = eState.STATE_OFF;

                break;
            }
            case eState.STATE_Neutral:
            {
                MotionMode = eMotionMode.None;
                SubState = eSubState.IDLE;
                if (command == eCommandWord.COMMAND_Run)
                    state = eState.STATE_Running;
                else if (command == eCommandWord.ActualPosition)
                    state = eState.STATE_Origin;
                else if (command == eCommandWord.COMMAND_Off)
                    state = eState.STATE_OFF;

                break;
            }
            case eState.STATE_Running:
            {
                // Motion for this tick runs before the command is checked, so a Neutral or Off
                // command still gets one motion step first, and neutral starts from the moved
                // angle.
                state = Action_Running();
                if (command is eCommandWord.COMMAND_Neutral or eCommandWord.ActualPosition)
                {
                    StartToNeutral();
                    state = eState.STATE_MovingToNeutral;
                }
                else if (command == eCommandWord.COMMAND_Off)
                {
                    state = eState.STATE_OFF;
                    MotionMode = eMotionMode.None;
                    SubState = eSubState.IDLE;
                }

                break;
            }
            case eState.STATE_MovingToNeutral:
            {
                // No command is checked while moving; the state changes only when neutral is
                // reached.
                state = Action_ToNeutral();
                break;
            }
            case eState.STATE_Zeroing:
            case eState.STATE_Fault:
                //beyond what this emulator implements
                break;
        }

        return state;
    }

    /// <summary>
    /// Stores the start angle and zeros _time; Action_ToNeutral uses them as the trajectory origin
    /// and clock.
    /// </summary>
    private void StartToNeutral()
    {
        _toNeutralStart = _pos[0];
        _time = 0;
    }

    /// <summary>
    /// The angle is recomputed each tick from the start angle and the elapsed _time, using the
    /// trapezoidal profile at ResetVelocity and MaxAngularAcc. Once it is within Interval of zero
    /// it snaps to 0 and the state becomes Neutral.
    /// </summary>
    private eState Action_ToNeutral()
    {
        var state = eState.STATE_MovingToNeutral;
        var delta = -_toNeutralStart;
        _pos[0] = MathF.Abs(delta) < TrajectoryMinDistance
            ? 0
            : EmulatorBase.trapezoidal_motion(_time, MaxAngularAcc, ResetVelocity, _toNeutralStart, 0);

        if (MathF.Abs(_pos[0]) < Interval)
        {
            _pos[0] = 0;
            state = eState.STATE_Neutral;
        }

        return state;
    }

    /// <summary>
    /// Drives the requested motion.
    /// </summary>
    private eState Action_Running()
    {
        // In mode None, the message ID of the current frame picks the mode, and that mode starts
        // acting on the following tick. The method always returns Running.
        switch (MotionMode)
        {
            case eMotionMode.None:
            {
                SubState = eSubState.IDLE;
                switch (MsgID)
                {
                    case eMessageID.DOF_CommandData:
                        MotionMode = eMotionMode.OnlyRoll;
                        break;
                    case eMessageID.PTP:
                        MotionMode = eMotionMode.Ptp;
                        // PTP starts in REACHED, so it waits for a rising edge of sub-command bit
                        // 0 before moving.
                        _ptpPara.state = eSubState.PTP_REACHED;
                        break;
                    case eMessageID.Sine:
                        MotionMode = eMotionMode.Sine;
                        // Sine state 0 waits for sub-command 1.
                        _sinPara.state = 0;
                        break;
                }

                break;
            }
            case eMotionMode.OnlyRoll: //OnlyRoll
            {
                SubState = eSubState.DOF;
                Action_DOF();
                break;
            }
            case eMotionMode.Ptp: //ptp
            {
                SubState = Action_Ptp(SubCmd);
                break;
            }
            case eMotionMode.Sine: //sin
            {
                SubState = eSubState.SINE;
                Action_Sine(SubCmd);
                break;
            }
        }

        return eState.STATE_Running;
    }

    /// <summary>
    /// Only position instructions are supported.
    /// </summary>
    private void Action_DOF()
    {
        // Follows the host roll directly, clamped to the limits, but only while the current frame
        // is a DOF command with Run.
        if (MsgID == eMessageID.DOF_CommandData && CommandWord == eCommandWord.COMMAND_Run)
            _pos[0] = ClampAngle(H2MRoll);
    }

    /// <summary>
    /// Bit 7 of subCmd forces STOPPED, which holds the current angle. A move starts on a 0→1 edge
    /// of bit 0 compared with the previous frame's subCmd. It takes its target from the clamped
    /// host roll and its velocity from Var1 clamped to ±MaxAngularVel; e.g. lastSubCmd 0 followed
    /// by subCmd 1 starts a move, while keeping 1 does not restart it.
    /// </summary>
    private eSubState Action_Ptp(ushort subCmd)
    {
        if (MsgID == eMessageID.PTP && CommandWord == eCommandWord.COMMAND_Run)
        {
            if ((subCmd & 128) == 128) //Immediate interrupt: hold the current coordinate.
                _ptpPara.state = eSubState.PTP_STOPPED;

            switch (_ptpPara.state)
            {
                case eSubState.PTP_MOVING:
                {
                    // Time is computed before the increment, so the first moving tick evaluates
                    // the profile at t = 0.
                    var time = _ptpPara.stepCount * Interval;
                    _ptpPara.stepCount++;
                    var delta = _ptpPara.targetPoint[0] - _ptpPara.startPoint[0];
                    _pos[0] = MathF.Abs(delta) < TrajectoryMinDistance
                        ? _ptpPara.targetPoint[0]
                        : EmulatorBase.trapezoidal_motion(time, _ptpPara.stepAcc[0], _ptpPara.stepVel[0],
                            _ptpPara.startPoint[0], _ptpPara.targetPoint[0]);

                    if (MathF.Abs(_pos[0] - _ptpPara.targetPoint[0]) < Interval)
                    {
                        _pos[0] = _ptpPara.targetPoint[0];
                        _ptpPara.state = eSubState.PTP_REACHED;
                    }

                    break;
                }
                case eSubState.PTP_REACHED or eSubState.PTP_STOPPED
                    when (_ptpPara.lastSubCmd & 1) == 0 && (subCmd & 1) == 1:
                {
                    _ptpPara.stepVel[0] = Math.Clamp(Var1, -MaxAngularVel, MaxAngularVel);
                    _ptpPara.stepAcc[0] = MaxAngularAcc;
                    _ptpPara.startPoint[0] = _pos[0];
                    _ptpPara.targetPoint[0] = ClampAngle(H2MRoll);
                    _ptpPara.stepCount = 0;

                    _ptpPara.state = eSubState.PTP_MOVING;
                    break;
                }
            }

            // Updated only while a PTP Run frame is handled, so the edge test compares against the
            // last such frame.
            _ptpPara.lastSubCmd = subCmd;
        }

        return _ptpPara.state;
    }

    /// <summary>
    /// State 0 waits for subCmd 1 and latches amplitude (clamped host roll), frequency (Var1) and
    /// phase (Var2). State 1 runs the sine until subCmd becomes 0. State 2 fades out over 5 s, then
    /// returns to state 0 with the angle at 0.
    /// </summary>
    private void Action_Sine(ushort subCmd)
    {
        if (MsgID != eMessageID.Sine || CommandWord != eCommandWord.COMMAND_Run) return;

        // dt is read before the counter increments. On the starting tick the counter is reset to
        // 0, so the first output tick in state 1 uses dt = 0.
        var dt = _sinPara.sinCount * Interval;
        var stopTime = 0.0f;

        _sinPara.sinCount++;

        switch (_sinPara.state)
        {
            case 0:
            {
                if (subCmd == 1)
                {
                    _sinPara.sinCount = 0;
                    _sinPara.amp[0] = ClampAngle(H2MRoll);
                    _sinPara.fre[0] = Var1;
                    _sinPara.pha[0] = Var2;

                    _sinPara.state = 1;
                }

                break;
            }
            case 1:
            {
                _pos[0] = SineTraj(_sinPara.amp[0], _sinPara.fre[0], _sinPara.pha[0], dt, stopTime);
                if (subCmd == 0)
                {
                    _sinPara.stopCount = 0;
                    _sinPara.state = 2;
                }

                break;
            }
            case 2:
            {
                // stopTime reaches 5 s after about 500 ticks, where the amplitude factor has
                // fallen to zero.
                stopTime = _sinPara.stopCount * Interval;
                _sinPara.stopCount++;
                _pos[0] = SineTraj(_sinPara.amp[0], _sinPara.fre[0], _sinPara.pha[0], dt, stopTime);
                if (stopTime >= 5.0f)
                {
                    _pos[0] = 0;
                    _sinPara.state = 0;
                }

                break;
            }
        }
    }

    /// <summary>
    /// Amplitude ramps up linearly over the first 5 s and down over 5 s after stopping; fre is in
    /// cycles per second and pha in radians, given the 2π factor. E.g. amp 0.2 at time 2.5 with
    /// stopTime 0 gives a peak of 0.2 × 0.5 = 0.1, and with stopTime 2.5 as well it gives 0.05.
    /// </summary>
    private static float SineTraj(float amp, float fre, float pha, float time, float stopTime)
    {
        const float iniStopTime = 5.0f;

        if (time <= iniStopTime)
            amp *= time / iniStopTime;

        if (stopTime <= iniStopTime)
            amp *= (1.0f - stopTime / iniStopTime);
        else
            amp = 0;

        return amp * MathF.Sin(2 * float.Pi * fre * time + pha);
    }

    #endregion
}
