using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Threading;
using System.Timers;
using MotionHost.Core.DataStruct;
using MotionHost.Core.Enums;
using MotionHost.Core.kinematic;
using ValteNo.CommonModule;

namespace Emulator
{
    /// <summary>
    /// Building block of six-DOF Emulator
    /// </summary>
    public partial class EmulatorBase
    {
        /// <summary>
        /// Supplies SettledPos, the heave value the platform rests at when powered off, settled or
        /// dropped.
        /// </summary>
        private readonly StructureData _structureData;

        #region properties
        /// <summary>
        /// Serial number
        /// </summary>
        public uint SN { get; set; }
        /// <summary>
        /// Platform pose
        /// </summary>
        public float[] Pos { get; set; }
        /// <summary>
        /// Platform status
        /// </summary>
        public eState StatusWord { get; set; }
        /// <summary>
        /// Platform command
        /// </summary>
        public eCommandWord CommandWord { get; set; }
        /// <summary>
        /// Digital inputs bitmask (bit1 freeze)
        /// </summary>
        public byte DigitalInputs { get; set; }
        /// <summary>
        /// Sub-state
        /// </summary>
        public eSubState SubState { get; set; }
        /// <summary>
        /// Running sub-mode: None / Translation / Ptp / Sine
        /// </summary>
        public eMotionMode MotionMode { get; set; }
        public ushort SubCmd { get; set; }
        public eMessageID MsgID { get; set; }
        #endregion properties

        #region readonly
        /// <summary>
        /// Per-axis limits in Roll, Pitch, Yaw, Surge, Sway, Heave order; every host target, sine
        /// amplitude and PTP target is clamped to these.
        /// </summary>
        private float[] maxPos = [20, 20, 20, 300, 300, 250];
        /// <summary>
        /// PTP speed limits in the same axis order; a host speed of 500 on Surge is clamped to 400.
        /// </summary>
        private float[] maxVel = [20, 20, 20, 400, 400, 300];
        public bool FreezeSignal { get; private set; } = true;
        /// <summary>
        /// false: motion execution is forbidden
        /// </summary>
        public bool MotionPermit { get; private set; } = true;

        /// <summary>
        /// Starts equal to FreezeSignal so the first update sees no edge and does not latch the
        /// interlock at startup.
        /// </summary>
        private bool _lastFreezeSignal = true;
        #endregion
        

        #region memebers
        /// <summary>
        /// Bit 0x02 set means freeze is active, so a bitmask of 0 leaves the platform free to move.
        /// </summary>
        private const byte FreezeInputBit = 0x02; private const byte SimulatedDigitalInputMask = 0x03;
        /// <summary>
        /// Warning bit 18: motion stopped on request.
        /// </summary>
        private const uint WarningMotionFrozen = 0x0004_0000;
        /// <summary>
        /// Warning bit 6: the playback file could not be opened.
        /// </summary>
        private const uint WarningOpenFileFailed = 0x0000_0040;
        public HostToMotion H2M = new();
        /// <summary>
        /// Freeze interlock: once motion held off by the freeze signal, the host must send a new
        /// motion-start command before execution resumes.
        /// </summary>
        private bool _rearmLatched;
        private eCommandWord _latchedCommand;
        /// <summary>Set once the host returns CommandWord to a non-start command after latching.</summary>
        private bool _commandReturned;
        /// <summary>Set by the receive thread for a PTP frame with bit 0 clear, taken by the next start.</summary>
        private volatile bool _ptpBit0Cleared;
        /// <summary>False when the platform is not powered, true when power is on</summary>
        public bool CanSendMsg { get; set; } = true;
        public MotionToHost M2H;
        #endregion

        #region fields
        /// <summary>
        /// One tick of the 10 ms timer in seconds; step counters multiply by it, so 250 steps give
        /// 2.5 s.
        /// </summary>
        private const float interval = 0.01f;
        /// <summary>
        /// Seconds spent in the current timed state; every state entry that needs a clean clock
        /// resets it to 0.
        /// </summary>
        private float time;
        private float[] h2m_DOF = new float[6];
        private float[] h2m_Var1 = new float[6];
        private float[] h2m_Var2 = new float[6];
        private float[] h2m_Var3 = new float[6];
        /// <summary>
        /// Leg lengths at the neutral (zero) pose, from which the actuator jog and the actuator sine
        /// count their offsets.
        /// </summary>
        private readonly float[] _neutralLegs = new float[6];
        private readonly float[] _legCmd = new float[6];
        private readonly float[] _legOffsets = new float[6];
        /// <summary>
        /// Actuator sine amplitudes are clamped to half the stroke, the room on either side of the
        /// neutral legs.
        /// </summary>
        private readonly float[] _legAmpLimit = new float[6];
        private readonly StewartKinematicV2.FkWorkspace _fkWorkspace = new();
        /// <summary>
        /// Poses of the playback file, one per tick, and the next one to play.
        /// </summary>
        private System.Collections.Generic.List<float[]> _playbackRows = [];
        private int _playbackRow;
        private eSubState _playbackState;
        private uint _playbackStartId;
        #endregion

        #region structure data
        /// <summary>
        /// Time in PoweringUp before Setup is reached.
        /// </summary>
        private const float PoweringUpDuration = 0.7f;   // seconds
        /// <summary>
        /// Time in Zeroing before Settled is reached.
        /// </summary>
        private const float ZeroingDuration = 1.0f;      // seconds
        /// <summary>
        /// Axes that move less than this jump straight to the target, so the trapezoid profile
        /// never divides by a near-zero span.
        /// </summary>
        private const float TrajectoryMinDistance = 0.1f;

        private DataStruct.ptpParaStruct PtpPara = new();
        private DataStruct.sinParaStruct SinPara = new();
        private DataStruct.ToNeutralStruct ToNeutralPara = new();
        #endregion

        #region udp
        /// <summary>
        /// Period of 10 ms, which must match interval or the trajectories run at the wrong speed.
        /// </summary>
        private readonly System.Timers.Timer _timer = new(10);
        private UdpClient? _udpClient;
        /// <summary>
        /// Receive overwrites this with the sender of each control frame.
        /// </summary>
        private IPEndPoint _remoteIpEndPoint = new(IPAddress.Any, 0);
        private UdpClient? _udpSettingClient;
        private const int SettingPort = 10520;
        private static readonly TimeSpan RestartDuration = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Written by the setting receive task and read on the timer thread, so it is volatile.
        /// </summary>
        private volatile bool _restartRequested;
        /// <summary>
        /// While UtcNow is before this, IsRestarting is true and no status frames are sent.
        /// </summary>
        private DateTime _restartUntil = DateTime.MinValue;
        #endregion

        /// <param name="structureData"></param>
        public EmulatorBase(StructureData structureData)
        {
            _structureData = structureData;
            // Starts at rest: all angles and offsets are zero and heave is the settled height.
            Pos = [0, 0, 0, 0, 0, structureData.SettledPos];
            StatusWord = eState.STATE_OFF;
            StewartKinematicV2.IK(structureData, new MathNet.Numerics.LinearAlgebra.Single.DenseVector(6), _neutralLegs, _jacobian);
            Array.Fill(_legAmpLimit, structureData.MaxStroke / 2);
            try
            {
                // A failed bind is only logged; the timer still runs, so the state machine works
                // with no network.
                StartUdp();
                StartSettingUdp();
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "Emulator UDP start failed");
            }
            // The timer starts even when UDP failed, so the emulator keeps stepping its states.
            _timer.Elapsed += OnTimedEvent;
            _timer.AutoReset = true;
            _timer.Enabled = true;
        }

        #region function
        private void StartUdp()
        {
            var localEP = new IPEndPoint(IPAddress.Parse(Parameters.Dofs.IPAddressSettings.Default.BaseIp), Parameters.Dofs.IPAddressSettings.Default.BasePort);
            _udpClient = new UdpClient(localEP);

            // Turns off reporting of ICMP port-unreachable on UDP; without it Receive throws after
            // a send to a host that is not listening.
            const int SIO_HOST_CONNECTION_RESET = unchecked((int)0x9800000C);
            if (OperatingSystem.IsWindows())
                _udpClient.Client.IOControl(SIO_HOST_CONNECTION_RESET, new byte[] { Convert.ToByte(false) }, null);
            // Connect fixes the default destination for outgoing status frames.
            _udpClient.Connect(Parameters.Dofs.IPAddressSettings.Default.HostIp, Parameters.Dofs.IPAddressSettings.Default.HostPort);

            // Blocking receive loop on a pool thread. It never ends, and a failed receive is
            // logged and retried.
            Task.Run(() =>
            {
                while (true)
                {
                    if (_udpClient is not null)
                    {
                        try
                        {
                            byte[] bytes = _udpClient.Receive(ref _remoteIpEndPoint);

                            // Only 128-byte frames are decoded; frames of any other size are
                            // dropped silently.
                            if (bytes.Length == 128)
                            {
                                // These fields are written on the receive thread and read by the
                                // timer tick without a lock, so a tick can see a frame that is
                                // only half copied.
                                H2M = StructExt.BytesToStructV2<HostToMotion>(bytes);
                                MsgID = H2M.MessageID;
                                CommandWord = H2M.CommandWord;
                                SubCmd = H2M.SubCmd;
                                
                                // Packs the six axes in the same order as maxPos, so index i
                                // matches the axis limit i.
                                h2m_DOF[0] = H2M.Roll;
                                h2m_DOF[1] = H2M.Pitch;
                                h2m_DOF[2] = H2M.Yaw;
                                h2m_DOF[3] = H2M.Surge;
                                h2m_DOF[4] = H2M.Sway;
                                h2m_DOF[5] = H2M.Heave;

                                h2m_Var1[0] = H2M.Var11;
                                h2m_Var1[1] = H2M.Var12;
                                h2m_Var1[2] = H2M.Var13;
                                h2m_Var1[3] = H2M.Var14;
                                h2m_Var1[4] = H2M.Var15;
                                h2m_Var1[5] = H2M.Var16;
                                
                                h2m_Var2[0] = H2M.Var21;
                                h2m_Var2[1] = H2M.Var22;
                                h2m_Var2[2] = H2M.Var23;
                                h2m_Var2[3] = H2M.Var24;
                                h2m_Var2[4] = H2M.Var25;
                                h2m_Var2[5] = H2M.Var26;
                                
                                h2m_Var3[0] = H2M.Var31;
                                h2m_Var3[1] = H2M.Var32;
                                h2m_Var3[2] = H2M.Var33;
                                h2m_Var3[3] = H2M.Var34;
                                h2m_Var3[4] = H2M.Var35;
                                h2m_Var3[5] = H2M.Var36;

                                // A PTP frame with bit 0 clear arms the next start even when no
                                // tick ran while it was the latest frame.
                                if (H2M.MessageID == eMessageID.PTP && (H2M.SubCmd & 0x01) == 0) _ptpBit0Cleared = true;
                            }
                        }
                        catch (Exception e)
                        {
                            Serilog.Log.Warning(e, "Emulator receive failed");
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Compared in UTC so a local clock change cannot stretch or cut the silence.
        /// </summary>
        private bool IsRestarting => DateTime.UtcNow < _restartUntil;

        /// <summary>
        /// Accepts the control host from the configured HostIp only.
        /// </summary>
        private static bool IsAuthorizedControlSource(IPEndPoint source)
        {
            // False when HostIp does not parse, so every reset is rejected. Both sides are mapped
            // to IPv4 so IPv4-mapped IPv6 senders still match.
            return IPAddress.TryParse(Parameters.Dofs.IPAddressSettings.Default.HostIp, out var expected) &&
                   source.Address.MapToIPv4().Equals(expected.MapToIPv4());
        }

        /// <summary>
        /// Models the controller restart as seen by the host: a silence of
        /// <see cref="RestartDuration"/> without any status frame, after which the
        /// controller is back in its power-off state.
        /// </summary>
        private void Restart()
        {
            // Sets the silence window first, then clears the motion state, sub-state, mode, clock,
            // freeze latch and trajectory parameters, so the next start begins from a clean OFF
            // state.
            _restartUntil = DateTime.UtcNow + RestartDuration;
            StatusWord = eState.STATE_OFF;
            SubState = eSubState.IDLE;
            MotionMode = eMotionMode.None;
            time = 0;
            _rearmLatched = false;
            _commandReturned = false;
            PtpPara = new DataStruct.ptpParaStruct();
            SinPara = new DataStruct.sinParaStruct();
            ToNeutralPara = new DataStruct.ToNeutralStruct();
            Serilog.Log.Information("Controller restarting: no status frames for {Seconds} s, state OFF",
                RestartDuration.TotalSeconds);
        }

        private void StartSettingUdp()
        {
            // Dedicated port for the setting frames.
            var localEP = new IPEndPoint(IPAddress.Parse(Parameters.Dofs.IPAddressSettings.Default.BaseIp), SettingPort);
            _udpSettingClient = new UdpClient(localEP);

            const int SIO_HOST_CONNECTION_RESET = unchecked((int)0x9800000C);
            if (OperatingSystem.IsWindows())
                _udpSettingClient.Client.IOControl(SIO_HOST_CONNECTION_RESET, new byte[] { Convert.ToByte(false) }, null);

            Task.Run(() =>
            {
                while (true)
                {
                    if (_udpSettingClient is not null)
                    {
                        try
                        {
                            var remote = new IPEndPoint(IPAddress.Any, 0);
                            byte[] bytes = _udpSettingClient.Receive(ref remote);
                            // 16-byte frames are SDO requests, answered to their sender.
                            if (bytes.Length == 16)
                            {
                                AnswerSdo(bytes, remote);
                                continue;
                            }
                            // Only 128-byte IPAndPortSetting frames from the control host set the
                            // restart flag; the timer tick then performs the reset. Washout frames
                            // from it replace the washout parameters.
                            if (bytes.Length != 128)
                                continue;
                            var request = StructExt.BytesToStructV2<HostToMotion>(bytes);
                            if (request.MessageID is not (eMessageID.msgid_SystemReset or eMessageID.msgid_ApplyWashout))
                                continue;
                            // Accept only the configured control host (HostIp).
                            if (!IsAuthorizedControlSource(remote))
                            {
                                Serilog.Log.Warning(
                                    "{Message} from unauthorized source {Source} ignored", request.MessageID, remote);
                                continue;
                            }
                            if (request.MessageID == eMessageID.msgid_ApplyWashout)
                            {
                                Washout = StructExt.BytesToStructV2<ApplyWashoutCommand>(bytes);
                                Serilog.Log.Information("Washout parameters received from {Source}", remote);
                                continue;
                            }
                            Serilog.Log.Information(
                                "System reset received from {Source}, restarting controller", remote);
                            _restartRequested = true;
                        }
                        catch (Exception e)
                        {
                            Serilog.Log.Warning(e, "Emulator setting receive failed");
                        }
                    }
                }
            });
        }

        /// <summary>
        /// The washout parameters the host applied last.
        /// </summary>
        public ApplyWashoutCommand Washout { get; private set; }

        /// <summary>
        /// SDO values by node, index and sub-index; one never written reads as 0.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<(ushort, ushort, ushort), uint> _sdoValues = [];

        /// <summary>
        /// A read (0x40) is answered with the 4-byte reply 0x43 and the stored value, a write
        /// (0x2F/0x2B/0x23) stores the value and is answered with 0x60 and the value written.
        /// </summary>
        private void AnswerSdo(byte[] bytes, IPEndPoint remote)
        {
            var sdo = StructExt.BytesToStructV2<SDOMessageStruct>(bytes);
            var key = (sdo.NodeID, sdo.Index, sdo.SubIndex);
            switch (sdo.Ccd)
            {
                case 0x40:
                    sdo.Ccd = 0x43;
                    sdo.Data = _sdoValues.GetValueOrDefault(key);
                    break;
                case 0x2F or 0x2B or 0x23:
                    _sdoValues[key] = sdo.Data;
                    sdo.Ccd = 0x60;
                    break;
                default:
                    return;
            }
            _udpSettingClient?.Send(sdo.StructToBytesSpan(), remote);
        }

        public string? UnsupportedMessage { get; private set; }

        /// <summary>
        /// Detect input not implementing in the emulator
        /// </summary>
        private void CheckUnsupported()
        {
            string? input = null;
            // The checks are in priority order, so only the first unsupported input is reported.
            if (UnsupportedCommands.Contains(CommandWord)) input = CommandWord.ToString();
            else if (MsgID == eMessageID.msgid_SystemReset) input = MsgID.ToString();
            else if (StatusWord == eState.STATE_Running && UnsupportedRunningMsgIDs.Contains(MsgID)) input = MsgID.ToString();

            string? current = input is null ? null : $"{input} (in {StatusWord})";
            // Reports only when the unsupported input changes, so the same input held across ticks
            // logs once. A null value clears it, so the input is reported again when it comes
            // back.
            if (current is not null && current != _currentUnsupported)
            {
                UnsupportedMessage = $"{DateTime.Now:HH:mm:ss} Not simulated: {current}";
                Serilog.Log.Warning("Not simulated: {Input}", current);
            }
            _currentUnsupported = current;
        }
        private string? _currentUnsupported;

        /// <summary>Commands accepted by the real controller that the emulator does not model.</summary>
        private static readonly eCommandWord[] UnsupportedCommands =
        [
            eCommandWord.BreakMove, eCommandWord.Continue, eCommandWord.CalibrateZero
        ];

        /// <summary>Running-state messages accepted by the real controller that the emulator ignores.</summary>
        private static readonly eMessageID[] UnsupportedRunningMsgIDs =
        [
            eMessageID.MoveToTechnicalLowerLimit, eMessageID.MoveToTechnicalUpperLimit,
            eMessageID.StandbyPositionOperation, eMessageID.Header2Operation, eMessageID.BrakeOperation
        ];

        /// <summary>
        /// The host commands that start motion execution. A frozen platform resumes
        /// only when one of these is received again.
        /// </summary>
        private static bool IsMotionStartCommand(eCommandWord command) => command is
            eCommandWord.COMMAND_Neutral or
            eCommandWord.COMMAND_Run or
            eCommandWord.COMMAND_Descend or
            eCommandWord.COMMAND_ActuatorFollowUp or
            eCommandWord.StatesDropSpeedTwo or
            eCommandWord.StatesDropAllSpeed;

        private void FreezeSignalUpdate()
        {
            // Freeze is active when the bit is set, so FreezeSignal true (bit clear) means motion
            // is allowed.
            FreezeSignal = (DigitalInputs & FreezeInputBit) == 0;
            if (FreezeSignal != _lastFreezeSignal)
            {
                _lastFreezeSignal = FreezeSignal;
                // On entering freeze, any pending latch is cleared; the hold itself comes from
                // FreezeSignal being false.
                if (!FreezeSignal)
                {
                    _rearmLatched = false;
                    Serilog.Log.Information("Freeze signal (DI2) active: motion frozen, state {State}.", (int)StatusWord);
                }
                else
                {
                    // gate closed until a new start command
                    _rearmLatched = true;
                    // Stores the command held when freeze was released. Sending that same command
                    // again does not re-arm unless a non-start command came between.
                    _latchedCommand = CommandWord;
                    _commandReturned = false;
                    Serilog.Log.Information("Freeze signal (DI2) inactive: waiting for new host command (latched command {Command}), state {State}.",
                        (int)CommandWord, (int)StatusWord);
                }
            }

            // Re-arm rule: either a different start command, or any non-start command followed by
            // a start command. For example, Speed2 held through the freeze, then Speed1, then
            // Speed2 re-arms.
            if (_rearmLatched)
            {
                // Drop states never wait for host commands
                if (StatusWord is eState.InitialDropOrDropProject or eState.FreeDropping or eState.DropFinished)
                {
                    _rearmLatched = false;
                }
                else if (!IsMotionStartCommand(CommandWord))
                {
                    // host returned to a non-start command: only a command sent from here
                    // re-arms execution, the command held before the freeze is not enough
                    _commandReturned = true;
                }
                else if (_commandReturned || CommandWord != _latchedCommand)
                {
                    _rearmLatched = false;
                    Serilog.Log.Information("Freeze re-armed by new host command {Command}, state {State}.",
                        (int)CommandWord, (int)StatusWord);
                }
            }

            // Motion is allowed only when freeze is inactive and no re-arm is pending.
            MotionPermit = FreezeSignal && !_rearmLatched;
        }

        /// <summary>
        /// The states that use `time` as their trajectory clock.
        /// </summary>
        private static bool IsTrajectoryClockPaused(eState state) => state
            is eState.STATE_Zeroing
            or eState.STATE_Ascending
            or eState.STATE_MovingToNeutral
            or eState.STATE_Descending
            or eState.STATE_ActuatorToSettled;

        #endregion function

        /// <summary>
        /// One 10 ms tick: a requested restart, the freeze input, one step of the state machine
        /// and of the motion the last commands asked for, then the status frame to the host.
        /// </summary>
        private void OnTimedEvent(object? sender, ElapsedEventArgs e)
        {
            // Ticks of a slow pass are dropped instead of stacking up on the pool.
            if (Interlocked.Exchange(ref _ticking, 1) != 0) return;
            try
            {
                if (_restartRequested)
                {
                    _restartRequested = false;
                    Restart();
                }
                FreezeSignalUpdate();
                // The trajectory clock stands still while a freeze holds a timed motion.
                if (!(IsTrajectoryClockPaused(StatusWord) && !MotionPermit)) time += interval;
                StatusWord = StateMachine(CommandWord);
                CheckUnsupported();
                if (CanSendMsg && !IsRestarting) SendStatus();
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Emulator tick failed");
            }
            finally
            {
                Volatile.Write(ref _ticking, 0);
            }
        }
        private int _ticking;
        private uint _sequenceCount;
        private readonly float[] _legs = new float[6];
        private readonly MathNet.Numerics.LinearAlgebra.Matrix<float> _jacobian = MathNet.Numerics.LinearAlgebra.Matrix<float>.Build.Dense(6, 6);

        /// <summary>
        /// Fills M2H from the state and the pose (strokes by inverse kinematics, measured from the
        /// shortest leg) and sends it to the host.
        /// </summary>
        private unsafe void SendStatus()
        {
            var pos = Pos;
            StewartKinematicV2.IK(_structureData, new MathNet.Numerics.LinearAlgebra.Single.DenseVector(pos.ToArray()), _legs, _jacobian);
            var m2h = new MotionToHost
            {
                SequenceCount = ++_sequenceCount,
                SerialNumber = SN,
                LastMessageId = H2M.SequenceCount,
                StatusWord = StatusWord,
                MotionState = SubState,
                WarningCode = (MotionPermit ? 0 : WarningMotionFrozen) | (SubState == eSubState.PLAYBACK_ERROR ? WarningOpenFileFailed : 0),
                DIword = (byte)(DigitalInputs & SimulatedDigitalInputMask),
                Roll = pos[0], Pitch = pos[1], Yaw = pos[2], Surge = pos[3], Sway = pos[4], Heave = pos[5],
            };
            for (int i = 0; i < 6; i++) m2h.Stroke[i] = _legs[i] - _structureData.ActuatorShortest;
            M2H = m2h;
            _udpClient?.Send(m2h.StructToBytesSpan());
        }

        #region StateMachine
        /// <summary>
        /// Runs once per tick and returns the next state without assigning StatusWord. States that
        /// time themselves reset `time` to 0 on entry.
        /// </summary>
        private eState StateMachine(eCommandWord command)
        {
            eState current = StatusWord;
            eCommandWord cmd = command;

            // Emergency stop holds the motion where it is, from every state but power-off.
            if (cmd == eCommandWord.COMMAND_Emergency && current is not (eState.STATE_OFF or eState.STATE_Emergency))
                return eState.STATE_Emergency;

            switch (current)
            {
                case eState.STATE_OFF:
                    SubState = eSubState.IDLE; MotionMode = eMotionMode.None;
                    if (cmd == eCommandWord.COMMAND_PowerUp)
                    {
                        current = eState.STATE_PoweringUp; // Power up driven by CW07
                        time = 0;
                    }
                    break;

                case eState.STATE_PoweringUp:
                    // The transition depends only on elapsed time; host commands are ignored while
                    // powering up.
                    if (time >= PoweringUpDuration) current = eState.STATE_PoweredUp;
                    break;

                case eState.STATE_PoweredUp:
                    if (cmd is eCommandWord.COMMAND_Neutral or eCommandWord.COMMAND_Run or eCommandWord.COMMAND_Descend
                        or eCommandWord.COMMAND_ActuatorFollowUp or eCommandWord.StatesDropSpeedTwo or eCommandWord.StatesDropAllSpeed)
                    {
                        // The start command is kept while freeze blocks it, and Zeroing begins on
                        // the first tick MotionPermit is true.
                        if (MotionPermit) { current = eState.STATE_Zeroing; time = 0; }
                    }
                    else if (cmd == eCommandWord.COMMAND_Off) current = eState.STATE_OFF;
                    else if (IsMaintenanceRequest(cmd)) current = eState.STATE_Maintenance;
                    break;

                case eState.STATE_Zeroing:
                    if (time >= ZeroingDuration) current = eState.STATE_Origin;
                    break;

                case eState.STATE_Origin:
                    if (cmd is eCommandWord.COMMAND_Neutral or eCommandWord.COMMAND_Run)
                    {
                        if (MotionPermit) { current = eState.STATE_Ascending; time = 0; }
                    }
                    else if (cmd == eCommandWord.COMMAND_ActuatorFollowUp)
                    {
                        if (MotionPermit) current = eState.STATE_ActuatorFollowUp;
                    }
                    else if (cmd == eCommandWord.COMMAND_Off) current = eState.STATE_OFF;
                    break;

                case eState.STATE_ActuatorFollowUp:
                    current = Action_AcFollowUp();
                    break;

                case eState.STATE_Ascending:
                    current = Action_Ascending();
                    break;

                case eState.STATE_Neutral:
                    current = Action_Neutral();
                    if (MotionPermit)
                    {
                        // Action_Neutral runs first and the commands below can replace its result;
                        // SteadyStatus is held unless a command changes it.
                        if (cmd == eCommandWord.COMMAND_Run) current = eState.STATE_Running;
                        else if (cmd == eCommandWord.COMMAND_Descend) { current = eState.STATE_Descending; time = 0; }
                    }
                    break;

                case eState.STATE_Running:
                    // Freeze is checked before any motion so the pose stays unchanged for the
                    // tick.
                    if (!FreezeSignal) { current = eState.STATE_Frozen; Serilog.Log.Information("In frozen state (motion mode {Mode}).", (int)MotionMode); break; }
                    current = Action_Running();
                    // A return command overrides the motion result of this tick. The pose is
                    // copied as the start of the trapezoid return.
                    if (cmd is eCommandWord.COMMAND_Neutral or eCommandWord.COMMAND_Descend)
                    {
                        current = eState.STATE_MovingToNeutral; time = 0;
                        Array.Copy(Pos, ToNeutralPara.startPoint, 6);
                    }
                    break;

                case eState.STATE_Frozen:
                    // After a freeze the sub-mode is cleared, so the host must send its motion
                    // message again to pick a mode.
                    if (MotionPermit) { current = eState.STATE_Running; MotionMode = eMotionMode.None; }
                    break;

                case eState.STATE_MovingToNeutral:
                    current = Action_ToNeutral();
                    break;

                case eState.STATE_Descending:
                    current = Action_Descending();
                    break;

                case eState.STATE_ActuatorToSettled:
                    current = Action_ToSettled();
                    break;

                case eState.STATE_Maintenance:
                    // Only a controller restart leaves maintenance.
                    Action_Maintenance();
                    break;

                case eState.STATE_Fault:
                    if (cmd == eCommandWord.COMMAND_ClearError) current = eState.STATE_OFF;
                    else if (IsMaintenanceRequest(cmd)) current = eState.STATE_Maintenance;
                    break;

                case eState.STATE_Emergency:
                    // The motion holds until the host clears the error.
                    if (cmd == eCommandWord.COMMAND_ClearError) current = eState.STATE_OFF;
                    break;
            }
            return current;
        }

        private bool IsMaintenanceRequest(eCommandWord cmd) =>
            cmd == eCommandWord.COMMAND_Maintain && MsgID == eMessageID.Maintenance;

        /// <summary>
        /// Moves the platform to the given leg lengths, each kept within the stroke; the pose
        /// follows by forward kinematics started from the current pose.
        /// </summary>
        private void SetLegs(float[] legs)
        {
            for (int i = 0; i < 6; i++)
                legs[i] = Math.Clamp(legs[i], _structureData.ActuatorShortest, _structureData.ActuatorLongest);
            Pos = StewartKinematicV2.FK(_structureData, legs, new MathNet.Numerics.LinearAlgebra.Single.DenseVector(Pos.ToArray()), _fkWorkspace);
        }

        /// <summary>
        /// Maintenance: Var11..16 enable the axes (1/0), Var21..26 give the jog speed in mm/s of an
        /// enabled axis, whose leg moves by speed × one tick.
        /// </summary>
        private void Action_Maintenance()
        {
            if (MsgID != eMessageID.Maintenance || CommandWord != eCommandWord.COMMAND_Maintain) return;
            StewartKinematicV2.IK(_structureData, new MathNet.Numerics.LinearAlgebra.Single.DenseVector(Pos.ToArray()), _legCmd, _jacobian);
            for (int i = 0; i < 6; i++)
            {
                if (h2m_Var1[i] != 0) _legCmd[i] += h2m_Var2[i] * interval;
            }
            SetLegs(_legCmd);
        }

        private eState Action_AcFollowUp()
        {
            eState after = eState.STATE_ActuatorFollowUp;

            if (MsgID == eMessageID.PlatformFreezingCommandReceipt)
            {
                _ = CommandWord;
            }

            if (!MotionPermit) return after;
            // Var11..16 are stroke percents: each leg goes to its shortest length plus that share of
            // the stroke.
            if (MsgID == eMessageID.ActuatorFollowUp_CommandData && CommandWord == eCommandWord.COMMAND_ActuatorFollowUp)
            {
                for (int i = 0; i < 6; i++)
                    _legCmd[i] = _structureData.ActuatorShortest + h2m_Var1[i] / 100 * _structureData.MaxStroke;
                SetLegs(_legCmd);
            }
            // Descend takes the legs back to the settled pose; the pose is copied as its start.
            else if (CommandWord == eCommandWord.COMMAND_Descend)
            {
                after = eState.STATE_ActuatorToSettled; time = 0;
                Array.Copy(Pos, ToNeutralPara.startPoint, 6);
            }
            return after;
        }

        private eState Action_ToSettled()
        {
            // Linear return from the follow-up pose to the settled pose over 2 s.
            const float settleDuration = 2.0f;
            eState after = eState.STATE_ActuatorToSettled;
            float[] p1 = [0, 0, 0, 0, 0, _structureData.SettledPos];
            Pos = TrajectPlan(ToNeutralPara.startPoint, p1, settleDuration, time);
            if (time >= settleDuration) after = eState.STATE_Origin;
            return after;
        }

        private eState Action_Neutral()
        {
            eState after = eState.STATE_Neutral;
            MotionMode = eMotionMode.None;
            return after;
        }
        private eState Action_Descending()
        {
            const float freeFallDuration = 5.0f;
            eState after = eState.STATE_Descending;
            // Linear fall from zero pose to the settled pose over 5 s; TrajectPlan holds the end
            // pose once time passes the duration.
            float[] p1 = [0, 0, 0, 0, 0, _structureData.SettledPos];
            float[] p0 = new float[6];
            Pos = TrajectPlan(p0, p1, freeFallDuration, time);
            if (time >= freeFallDuration) after = eState.STATE_Origin;
            return after;
        }
        private eState Action_ToNeutral()
        {
            eState after = eState.STATE_MovingToNeutral;
            // Speed and acceleration limits per axis for the return to neutral: the three angles
            // use 5 and 100, the three offsets 50 and 1000.
            float[] vmax = [5, 5, 5, 50, 50, 50];
            float[] acc = [100, 100, 100, 1000, 1000, 1000];
            float[] target = new float[6];
            for (int i = 0; i < 6; i++)
            {
                var d = target[i] - ToNeutralPara.startPoint[i];
                Pos[i] = Math.Abs(d) < TrajectoryMinDistance ? target[i]
                    : trapezoidal_motion(time, acc[i], vmax[i], ToNeutralPara.startPoint[i], target[i]);
            }
            // Done only when all six axes are within 0.01 of zero.
            if (isTargetReached(Pos, target)) after = eState.STATE_Neutral;
            return after;
        }

        private eState Action_Running()
        {
            eState after = eState.STATE_Running;
            switch (MotionMode)
            {
                // A mode is chosen only from the message ID seen in None; a later message ID does
                // not switch the mode until the mode returns to None.
                case eMotionMode.None:
                    SubState = eSubState.IDLE;
                    switch (MsgID)
                    {
                        case eMessageID.DOF_CommandData: MotionMode = eMotionMode.Translation; break;
                        case eMessageID.PTP: MotionMode = eMotionMode.Ptp; PtpPara.state = eSubState.PTP_REACHED; break;
                        case eMessageID.Sine: MotionMode = eMotionMode.Sine; SinPara.state = 0; break;
                        case eMessageID.Actuator_CommandData: MotionMode = eMotionMode.Actuator; break;
                        case eMessageID.ActuatorSine: MotionMode = eMotionMode.ActuatorSine; SinPara.state = 0; break;
                        case eMessageID.Playback_CommandData: MotionMode = eMotionMode.Playback; _playbackState = eSubState.IDLE; _playbackStartId = 0; break;
                    }
                    break;
                case eMotionMode.Translation: SubState = eSubState.DOF; Action_DOF(); break;
                case eMotionMode.Ptp: SubState = Action_ptp(SubCmd); break;
                case eMotionMode.Sine:
                    Action_Sine(SubCmd, eMessageID.Sine, h2m_DOF, h2m_Var1, h2m_Var2, maxPos, Pos);
                    // Moving from the start of the ramp-up to the end of the ramp-down.
                    SubState = SinPara.state == 0 ? eSubState.SINE : eSubState.SINE_MOVING;
                    break;
                case eMotionMode.Actuator: SubState = eSubState.ActuatorPos; Action_Actuator(); break;
                case eMotionMode.ActuatorSine:
                    // Var1x amplitudes (mm), Var2x frequencies, Var3x phases; the legs swing about
                    // their neutral lengths.
                    if (Action_Sine(SubCmd, eMessageID.ActuatorSine, h2m_Var1, h2m_Var2, h2m_Var3, _legAmpLimit, _legOffsets))
                    {
                        for (int i = 0; i < 6; i++) _legCmd[i] = _neutralLegs[i] + _legOffsets[i];
                        SetLegs(_legCmd);
                    }
                    SubState = SinPara.state == 0 ? eSubState.ACTUATOR_SINE : eSubState.ACTUATOR_SINE_moving;
                    break;
                case eMotionMode.Playback: SubState = Action_Playback(SubCmd); break;
            }
            return after;
        }

        /// <summary>
        /// Actuator jog: Var11..16 are per-leg stroke offsets (mm) from the neutral legs.
        /// </summary>
        private void Action_Actuator()
        {
            if (MsgID == eMessageID.Actuator_CommandData && CommandWord == eCommandWord.COMMAND_Run)
            {
                for (int i = 0; i < 6; i++) _legCmd[i] = _neutralLegs[i] + h2m_Var1[i];
                SetLegs(_legCmd);
            }
        }

        /// <summary>
        /// Device-side playback: subCmd 1 starts file PlaybackFileID (or resumes a paused one), 0
        /// pauses, 0x8000 stops. Each start frame (command id) is taken once, so a start held after
        /// the end does not replay the file. One row of the file is played per tick.
        /// </summary>
        private eSubState Action_Playback(ushort subCmd)
        {
            if (MsgID == eMessageID.Playback_CommandData && CommandWord == eCommandWord.COMMAND_Run)
            {
                if (subCmd == 0x8000) _playbackState = eSubState.PLAYBACK_STOPPED;
                else if (subCmd == 0 && _playbackState == eSubState.PLAYBACK_PLAYING) _playbackState = eSubState.PLAYBACK_PAUSED;
                // A start frame not yet taken resumes a paused playback or opens the file, also
                // over a finished or failed one whose stop came and went between two ticks.
                else if (subCmd == 1 && _playbackState != eSubState.PLAYBACK_PLAYING && H2M.SequenceCount != _playbackStartId)
                {
                    _playbackStartId = H2M.SequenceCount;
                    _playbackState = _playbackState == eSubState.PLAYBACK_PAUSED ? eSubState.PLAYBACK_PLAYING : OpenPlayback(H2M.PlaybackFileID);
                }

                if (_playbackState == eSubState.PLAYBACK_PLAYING)
                {
                    if (_playbackRow < _playbackRows.Count)
                    {
                        var row = _playbackRows[_playbackRow++];
                        for (int i = 0; i < 6; i++) Pos[i] = Math.Clamp(row[i], -maxPos[i], maxPos[i]);
                    }
                    else _playbackState = eSubState.PLAYBACK_FINISHED;
                }
            }
            return _playbackState;
        }

        /// <summary>
        /// Reads "{fileId}.csv" (files are numbered from 1) from the parameter folder, the TFTP
        /// root: rows of roll, pitch, yaw, surge, sway, heave; a row that does not parse, such as a
        /// header, is skipped.
        /// </summary>
        private eSubState OpenPlayback(ushort fileId)
        {
            var path = System.IO.Path.Combine(JsonStorage.DefaultStorageDirectory, $"{fileId}.csv");
            try
            {
                _playbackRows = System.IO.File.ReadLines(path).Select(ParsePoseRow).OfType<float[]>().ToList();
            }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
            {
                Serilog.Log.Warning(e, "Playback file {File} could not be opened", path);
                return eSubState.PLAYBACK_ERROR;
            }
            _playbackRow = 0;
            return eSubState.PLAYBACK_PLAYING;
        }

        private static float[]? ParsePoseRow(string line)
        {
            var fields = line.Split(',', StringSplitOptions.TrimEntries);
            var pose = new float[6];
            if (fields.Length < 6) return null;
            for (int i = 0; i < 6; i++)
            {
                if (!float.TryParse(fields[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out pose[i])) return null;
            }
            return pose;
        }

        /// <summary>
        /// One tick of the sine of message msgId: amplitudes (clamped to ampLimit), frequencies and
        /// phases are taken from amp, fre and pha; the sine is written to output. Returns whether
        /// output was written this tick.
        /// </summary>
        private bool Action_Sine(ushort subCmd, eMessageID msgId, float[] amp, float[] fre, float[] pha, float[] ampLimit, float[] output)
        {
            // A local that hides the class field `time`; the sine uses its own step counter as its
            // clock.
            float time = 0;
            float stopTime = 0;
            bool written = false;
            if (MsgID == msgId && CommandWord == eCommandWord.COMMAND_Run)
            {
                // Sine time counts from the step at which the parameters were accepted, because
                // sinCount is reset to 0 there.
                time = SinPara.sinCount * interval;
                SinPara.sinCount++;
                switch (SinPara.state)
                {
                    // Parameters are taken only when subCmd is 1 while idle, and amplitudes are
                    // clamped to maxPos.
                    case 0 when subCmd == 1:
                        {
                            SinPara.sinCount = 0;
                            // Amplitudes are clamped to the Max Position limits.
                            for (int i = 0; i < 6; i++)
                            {
                                SinPara.amp[i] = Math.Clamp(amp[i], -ampLimit[i], ampLimit[i]);
                                SinPara.fre[i] = fre[i];
                                SinPara.pha[i] = pha[i];
                            }
                            SinPara.state = 1; // The parameters are accepted.
                            break;
                        }
                    case 1:
                        // The posture is generated.
                        for (int i = 0; i < 6; i++)
                        {
                            output[i] = SineTraj(SinPara.amp[i], SinPara.fre[i], SinPara.pha[i], time, stopTime);
                        }
                        written = true;
                        // When subCmd drops to 0, a 5 s ramp-down starts while the sine keeps its
                        // phase.
                        if (subCmd == 0)
                        {
                            SinPara.stopCount = 0;
                            SinPara.state = 2;
                        }
                        break;
                    case 2: // Prepare to reset
                        stopTime = SinPara.stopCount * interval;
                        SinPara.stopCount++;
                        for (int i = 0; i < 6; i++)
                        {
                            output[i] = SineTraj(SinPara.amp[i], SinPara.fre[i], SinPara.pha[i], time, stopTime);
                        }
                        written = true;
                        // After 5 s of ramp-down the amplitude is zero, and state 0 waits for the
                        // next subCmd of 1.
                        if (stopTime >= 5)
                        {
                            SinPara.state = 0;
                        }
                        break;
                }
            }
            return written;
        }

        private eSubState Action_ptp(ushort subCmd)
        {
            if (MsgID == eMessageID.PTP && CommandWord == eCommandWord.COMMAND_Run)
            {
                // Bit 0x80 aborts at once and takes priority over a move in progress; the pose
                // stays where it is.
                if ((subCmd & 0x80) == 0x80)
                {
                    PtpPara.state = eSubState.PTP_STOPPED;
                }
                switch (PtpPara.state)
                {
                    case eSubState.PTP_MOVING:
                        var time = PtpPara.stepCount * interval;
                        PtpPara.stepCount++;
                        for (int i = 0; i < 6; i++)
                        {
                            var travelDistance = PtpPara.targetPoint[i] - PtpPara.startPoint[i];
                            Pos[i] = Math.Abs(travelDistance) < TrajectoryMinDistance ? PtpPara.targetPoint[i]
                                : trapezoidal_motion(time, PtpPara.stepAcc[i], PtpPara.stepVel[i], PtpPara.startPoint[i], PtpPara.targetPoint[i]);
                        }
                        if (isTargetReached(Pos, PtpPara.targetPoint))
                        {
                            PtpPara.state = eSubState.PTP_REACHED;
                        }
                        break;
                    case eSubState.PTP_REACHED:
                    case eSubState.PTP_STOPPED:
                        // A new move starts only on a 0 to 1 edge of bit 0 of subCmd, so holding
                        // the bit at 1 does not restart the move.
                        if (((PtpPara.lastSubCmd & 0x01) == 0x00 || _ptpBit0Cleared) && (subCmd & 0x01) == 0x01) // 0 -> 1 rising edge
                        {
                            for (int i = 0; i < 6; i++)
                            {
                                // Only speed is taken from the host here; stepAcc is not set.
                                PtpPara.stepVel[i] = Math.Clamp(h2m_Var1[i], -maxVel[i], maxVel[i]);
                                PtpPara.startPoint[i] = Pos[i];
                                PtpPara.targetPoint[i] = Math.Clamp(h2m_DOF[i], -maxPos[i], maxPos[i]);
                            }
                            PtpPara.stepCount = 0; PtpPara.state = eSubState.PTP_MOVING;
                        }
                        break;
                }
                // Kept only while PTP frames arrive, so the edge is measured across PTP frames
                // only.
                PtpPara.lastSubCmd = subCmd;
                if ((subCmd & 0x01) == 0x01) _ptpBit0Cleared = false;
            }
            return PtpPara.state;
        }

        private void Action_DOF()
        {
            if (MsgID == eMessageID.DOF_CommandData && CommandWord == eCommandWord.COMMAND_Run)
            {
                // Reads H2M directly, so it sees the latest frame even between receive copies.
                Pos[0] = Math.Clamp(H2M.Roll, -maxPos[0], maxPos[0]);
                Pos[1] = Math.Clamp(H2M.Pitch, -maxPos[1], maxPos[1]);
                Pos[2] = Math.Clamp(H2M.Yaw, -maxPos[2], maxPos[2]);
                Pos[3] = Math.Clamp(H2M.Surge, -maxPos[3], maxPos[3]);
                Pos[4] = Math.Clamp(H2M.Sway, -maxPos[4], maxPos[4]);
                Pos[5] = Math.Clamp(H2M.Heave, -maxPos[5], maxPos[5]);
            }
        }
        public static float trapezoidal_motion(float t, float acceleration, float max_velocity, float start_position, float target_position)
        {
            // Returns the start position for negative time or for acceleration or speed under
            // 0.01, which also avoids dividing by zero.
            if (acceleration < interval || max_velocity < interval || t < 0) return start_position;
            float total_distance = Math.Abs(target_position - start_position);
            if (total_distance < TrajectoryMinDistance) return start_position;
            float distance_acc = max_velocity * max_velocity / (2 * acceleration);
            // Triangle profile when the segments to reach top speed would overlap. For example, a
            // distance of 10 at acceleration 100 gives a peak speed of sqrt(1000), about 31.6.
            if (2.0f * distance_acc > total_distance)
            {
                max_velocity = (float)Math.Sqrt(total_distance * acceleration);
            }
            float time_acc = max_velocity / acceleration;
            distance_acc = 0.5f * acceleration * time_acc * time_acc;
            float distance_const_v = total_distance - 2 * distance_acc;
            float time_const_v = distance_const_v > 0 ? distance_const_v / max_velocity : 0;
            float time_total = 2.0f * time_acc + time_const_v;
            // Time past the end is held at the end, so the result stays at the target.
            if (t > time_total) t = time_total;
            float current_distance;
            if (t < time_acc)
                current_distance = 0.5f * acceleration * t * t;
            else if (t < time_acc + time_const_v)
                current_distance = distance_acc + max_velocity * (t - time_acc);
            else
            {
                float t_dec = t - time_acc - time_const_v;
                current_distance = distance_acc + distance_const_v + max_velocity * t_dec - 0.5f * acceleration * t_dec * t_dec;
            }
            return target_position >= start_position ? start_position + current_distance : start_position - current_distance;
        }
        /// <summary>
        /// The parameter names are swapped, but the test is symmetric: true only when all six axes
        /// differ by less than 0.01.
        /// </summary>
        private bool isTargetReached(float[] target, float[] present)
        {
            int i = 0;
            for (int a = 0; a < 6; a++)
            {
                if (Math.Abs(target[a] - present[a]) < 0.01) i += 1;
            }
            if (i == 6) return true;
            return false;
        }
        private float SineTraj(float amp, float fre, float pha, float time, float stopTime)
        {
            // Ramps the amplitude up over the first 5 s and down over the 5 s after stop. For
            // example, at time 2.5 the amplitude is halved.
            if (time <= 5) amp *= time / 5;
            if (stopTime <= 5) amp *= (1 - stopTime / 5);
            else amp = 0;
            return amp * MathF.Sin(2 * MathF.PI * fre * time + pha);
        }
        private eState Action_Ascending()
        {
            // Linear rise from the settled pose to zero pose over 5 s.
            const float zeroInterval = 5f;
            eState after = eState.STATE_Ascending;
            float[] p0 = [0, 0, 0, 0, 0, _structureData.SettledPos];
            float[] p1 = new float[6];
            Pos = TrajectPlan(p0, p1, zeroInterval, time);
            if (time >= zeroInterval) after = eState.STATE_Neutral;
            return after;
        }
        private float[] TrajectPlan(float[] p0, float[] p1, float duration, float t)
        {
            float[] tResult = new float[6];
            if (t > duration) t = duration;
            for (int i = 0; i < 6; i++)
            {
                // Linear interpolation; duration must be above zero.
                tResult[i] = p0[i] + ((p1[i] - p0[i]) / duration) * t;
            }
            return tResult;
        }
        #endregion
    }

    /// <summary>
    /// Language setting of the six-DOF emulator, persisted as
    /// %AppData%/Torlalin/Emulator/EmulatorSettings.json.
    /// </summary>
    public class EmulatorSettings : JsonStorage
    {
        private static EmulatorSettings? _default;
        /// <summary>
        /// Lazy singleton that is not thread-safe; Load must be called before the stored values are
        /// used.
        /// </summary>
        public static EmulatorSettings Default => _default ??= new();

        /// <summary>
        /// An empty value means no choice was saved, and ResolveLang then falls back to the machine
        /// culture.
        /// </summary>
        public string Lang = "";

        public EmulatorSettings()
        {
            StorageFileName = "EmulatorSettings.json";
            StorageDirectory = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Torlalin", "Emulator");
        }
    }
}
