using System;
using System.Collections.Concurrent;
using System.Net;
using System.Threading;
using MotionHost.Core.Enums;

namespace MotionHost.Core.Integration;

// Session facade over a MotionBase.
//   - single streaming producer: Move() replaces the pending pose,
//     the MotionBase heartbeat drains it
public sealed class MotionHostSession : IDisposable
{
    // Command id returned by MotionBase for the last command this session sent.
    private uint _commandId;

    // Single streaming producer. Move() replaces the pending pose; the MotionBase
    // M2H heartbeat drains it.
    private sealed class PendingPose
    {
        public readonly MotionPose Pose;

        public PendingPose(MotionPose pose)
        {
            Pose = pose;
        }
    }

    private PendingPose _pendingPose;
    private volatile bool _streaming;
    // Serialises the heartbeat send against StopStream.
    private readonly object _sendLock = new();
    private int _streamError;   // MotionError of the last stream check

    public MotionBase MotionBase { get; }

    // ConcurrentQueue: events are queued from MotionBase threads.
    private readonly ConcurrentQueue<MotionSessionEvent> _events = new();

    public MotionHostSession()
        : this(new MotionBase(), start: true)
    {
    }

    public MotionHostSession(MotionBase motionBase, bool start)
    {
        MotionBase = motionBase;
        if (start)
            MotionBase.Start();

        MotionBase.M2HReceived += OnHeartbeat;
        MotionBase.MotionOutputMustStop += OnMotionOutputMustStop;
        MotionBase.PropertyChanged += OnMotionBasePropertyChanged;
    }

    // Message of the most recent failed call.
    public string LastError { get; private set; } = string.Empty;

    public MotionError Connect(string hostIp, int hostPort, string deviceIp, int devicePort,
                               int controllerType, int tftpPort, bool dynamicSession)
    {
        // Rejects controller types outside the enum before anything reaches MotionBase, recording
        // the reason in LastError.
        if (!Enum.IsDefined(typeof(MotionControllerTypes), controllerType))
            return Fail(MotionError.BadArgument, $"unknown controllerType {controllerType}");
        // A dynamic session may omit a valid host address, so hostIp is only parsed when
        // dynamicSession is false.
        if (!dynamicSession && !IPAddress.TryParse(hostIp, out _))
            return Fail(MotionError.BadArgument, $"bad hostIp '{hostIp}'");
        if (!IPAddress.TryParse(deviceIp, out _))
            return Fail(MotionError.BadArgument, $"bad deviceIp '{deviceIp}'");

        return Guard(() => MotionBase.Connect(new ConnectionInfo
        {
            HostIP = hostIp,
            HostPort = hostPort,
            MotionBaseIP = deviceIp,
            MotionBasePort = devicePort,
            MotionControllerType = (MotionControllerTypes)controllerType,
            TFTPPort = tftpPort,
            DynamicSession = dynamicSession,
        }));
    }

    public MotionError Disconnect()
    {
        // Streaming stops first so no heartbeat tries to send a pose while the connection is being
        // torn down.
        StopStream();
        return Guard(MotionBase.Disconnect);
    }

    // Gate for a command: not connected, self-checking, or a motion interlock
    // that does not allow this command.
    //
    // Deliberately NOT checked here: IsFrozen and DI2 (park/cage).
    private MotionError CheckCommand(eCommandWord cmd)
    {
        var mb = MotionBase;
        if (!mb.IsConnected)            return MotionError.NotConnected;
        if (mb.IsSelfChecking)          return MotionError.SelfChecking;
        if (mb.IsMotionBlocked && !MotionInterlockPolicy.IsAllowedWhileBlocked(cmd))
            return Fail(MotionError.Blocked, mb.MotionBlockReason ?? "motion interlock");
        return MotionError.Ok;
    }

    /// <summary>
    /// Shared path for Run, Neutral and Descend: the gate is checked, streaming stops, then the
    /// command is sent so a queued pose cannot follow it out.
    /// </summary>
    private MotionError Command(eCommandWord cmd, Func<uint> send)
    {
        var err = CheckCommand(cmd);
        if (err != MotionError.Ok) return err;

        // Streaming is dropped before the send, so even a send that throws leaves the stream off.
        StopStream();
        try
        {
            // Only a successful call advances _commandId.
            Volatile.Write(ref _commandId, send());
            return MotionError.Ok;
        }
        catch (Exception e)
        {
            return Fail(MotionError.Exception, e);
        }
    }

    public MotionError Run()     => Command(eCommandWord.COMMAND_Run,     MotionBase.Run);

    public MotionError Neutral()  => Command(eCommandWord.COMMAND_Neutral,  MotionBase.Neutral);

    public MotionError Descend()  => Command(eCommandWord.COMMAND_Descend,  MotionBase.Descend);

    // Emergency stop: only the connection is checked, the interlock never blocks it.
    public MotionError Emergency()
    {
        // Unlike CheckCommand, self-check, frozen and interlock states never refuse this call;
        // only a missing connection does.
        if (!MotionBase.IsConnected) return MotionError.NotConnected;

        StopStream();
        try
        {
            Volatile.Write(ref _commandId, MotionBase.Emergency());
            return MotionError.Ok;
        }
        catch (Exception e)
        {
            return Fail(MotionError.Exception, e);
        }
    }

    // Sets the pending pose; it goes out on the next M2H heartbeat.
    // Returns the current refusal (or Ok). The pose is clamped to the device
    // limits when the heartbeat sends it.
    public MotionError Move(MotionPose pose)
    {
        // Non-finite poses are refused without touching the pending pose or the streaming flag.
        if (!pose.IsFinite) return MotionError.BadArgument;
        // A newer Move() replaces any pose the heartbeat has not yet drained; only the latest pose
        // is sent.
        Volatile.Write(ref _pendingPose, new PendingPose(pose));
        _streaming = true;
        // The pose stays pending even when admission is refused, so it goes out once the blocker
        // clears.
        return CheckStreamAdmission();
    }

    public MotionError Move(float roll, float pitch, float yaw,
                            float surge, float sway, float heave)
        => Move(new MotionPose(roll, pitch, yaw, surge, sway, heave));

    // Deliberately does NOT command the base to neutral.
    public void StopStream()
    {
        lock (_sendLock)
        {
            _streaming = false;
            // Clearing the pending pose keeps a later Move() from following a stale pose; the base
            // keeps holding its last commanded position.
            _pendingPose = null;
        }
    }

    public bool IsStreaming => _streaming;

    // True once any axis reports a maximum above its minimum.
    public bool LimitsValid =>
        MotionBase.MaxRoll  > MotionBase.MinRoll  ||
        MotionBase.MaxPitch > MotionBase.MinPitch ||
        MotionBase.MaxYaw   > MotionBase.MinYaw   ||
        MotionBase.MaxSurge > MotionBase.MinSurge ||
        MotionBase.MaxSway  > MotionBase.MinSway  ||
        MotionBase.MaxHeave > MotionBase.MinHeave;

    // Admission applied on every stream call and on every heartbeat while
    // streaming. Ownership is NOT a gate here; the heartbeat checks it.
    private MotionError CheckStreamAdmission()
    {
        var mb = MotionBase;
        if (!mb.IsConnected)                      return MotionError.NotConnected;
        if (mb.IsSelfChecking)                    return MotionError.SelfChecking;
        if (mb.IsFrozen)                          return MotionError.Frozen;
        if (mb.IsMotionBlocked)                   return MotionError.Blocked;
        if (mb.StatusWord != eState.STATE_Running) return MotionError.NotRunning;
        if (mb.DI2)                               return MotionError.Park;
        // Ordering matters only for which refusal is reported: connection first, limits last, so a
        // disconnected base reports NotConnected rather than NotReady.
        if (!LimitsValid)                         return MotionError.NotReady;
        return MotionError.Ok;
    }

    // M2H heartbeat, raised on a MotionBase thread. `sender` is the MotionBase.
    internal void OnHeartbeat(object? sender, EventArgs? e)
    {
        // Heartbeats arrive whether or not this session streams; with the flag clear nothing is
        // read or sent.
        if (!_streaming)
            return;

        var mb = MotionBase;

        // Another program has taken the base: stop streaming.
        if (!mb.IsLastCommandMine(Volatile.Read(ref _commandId)))
        {
            StopStream();
            _streamError = (int)MotionError.OwnershipLost;
            _events.Enqueue(MotionSessionEvent.OwnershipLost);
            return;
        }

        // The heartbeat repeats the admission check because device state can change between Move()
        // and the send.
        var err = CheckStreamAdmission();
        // Stored on every heartbeat so GetStatus reports the latest stream refusal, or Ok once it
        // clears.
        _streamError = (int)err;
        if (err != MotionError.Ok)
        {
            // Left pending: if the blocker clears with the stream flag still set,
            // the heartbeat resumes without another Move() call.
            return;
        }

        lock (_sendLock)
        {
            // A stop that ran since the check above has cleared the stream; nothing is sent.
            if (!_streaming)
                return;

            // Exchange takes the pose and clears the slot in one step, so a pose set by Move()
            // concurrently is either sent now or kept for the next heartbeat, never lost.
            var pendingPose = Interlocked.Exchange(ref _pendingPose, null);
            // Without a new Move() since the last send, nothing is resent; the base holds the last
            // commanded pose.
            if (pendingPose is not { } p)
            {
                // No pending pose: nothing changes.
                return;
            }

            // Clamping runs after admission, so the limits used are ones LimitsValid has accepted as
            // reported.
            var pose = p.Pose;

            // Clamp into the device limits.
            var clamped = new MotionPose(
                (float)Compat.Clamp(pose.Roll,  mb.MinRoll,  mb.MaxRoll),
                (float)Compat.Clamp(pose.Pitch, mb.MinPitch, mb.MaxPitch),
                (float)Compat.Clamp(pose.Yaw,   mb.MinYaw,   mb.MaxYaw),
                (float)Compat.Clamp(pose.Surge, mb.MinSurge, mb.MaxSurge),
                (float)Compat.Clamp(pose.Sway,  mb.MinSway,  mb.MaxSway),
                (float)Compat.Clamp(pose.Heave, mb.MinHeave, mb.MaxHeave));

            // Each Move() here is a fresh command, so its return becomes the new _commandId.
            Volatile.Write(ref _commandId, mb.Move(clamped.Roll, clamped.Pitch, clamped.Yaw,
                                                   clamped.Surge, clamped.Sway, clamped.Heave));
        }
    }

    private void OnMotionOutputMustStop(object? sender, EventArgs? e)
    {
        // Only an active stream is stopped and reported; when not streaming the event is ignored
        // so no spurious OutputMustStop is queued.
        if (!_streaming)
            return;
        StopStream();
        _streamError = (int)MotionError.NotRunning;
        _events.Enqueue(MotionSessionEvent.OutputMustStop);
    }

    // Raised on a MotionBase thread; we only enqueue.
    private void OnMotionBasePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only IsConnected changes become events; each change queues exactly one Connected or
        // Disconnected.
        if (e.PropertyName != nameof(MotionBase.IsConnected))
            return;
        _events.Enqueue(MotionBase.IsConnected ? MotionSessionEvent.Connected : MotionSessionEvent.Disconnected);
    }

    // ---------- readback ----------
    // Snapshot of the MotionBase readback properties, composed with the
    // session's local streaming state.
    public void GetStatus(out MotionStatus s)
    {
        var mb = MotionBase;

        // Read once so OwnerIsMe is computed from a single consistent command id.
        var commandId = Volatile.Read(ref _commandId);

        s = new MotionStatus
        {
            Connected     = mb.IsConnected        ? 1 : 0,
            Connecting    = mb.IsConnecting       ? 1 : 0,
            State         = (ushort)mb.StatusWord,
            SubState      = (ushort)mb.MotionState,
            ErrorCode     = mb.ErrorCode,
            WarningCode   = mb.WarningCode,
            SelfChecking  = mb.IsSelfChecking     ? 1 : 0,
            Frozen        = mb.IsFrozen           ? 1 : 0,
            Park          = mb.DI2                ? 1 : 0,
            Blocked       = mb.IsMotionBlocked    ? 1 : 0,

            OwnerIsMe     = commandId != 0 && mb.IsLastCommandMine(commandId) ? 1 : 0,

            Streaming     = _streaming            ? 1 : 0,
            StreamError   = _streamError,

            LimitsValid   = LimitsValid           ? 1 : 0,

            Demand = new MotionPose(
                mb.DOFs[0].DemandValue, mb.DOFs[1].DemandValue, mb.DOFs[2].DemandValue,
                mb.DOFs[3].DemandValue, mb.DOFs[4].DemandValue, mb.DOFs[5].DemandValue),
            Actual = new MotionPose(
                mb.DOFs[0].ActualValue, mb.DOFs[1].ActualValue, mb.DOFs[2].ActualValue,
                mb.DOFs[3].ActualValue, mb.DOFs[4].ActualValue, mb.DOFs[5].ActualValue),
            Stroke = new ActuatorStrokes
            {
                S0 = mb.Actuators[0].Stroke,
                S1 = mb.Actuators[1].Stroke,
                S2 = mb.Actuators[2].Stroke,
                S3 = mb.Actuators[3].Stroke,
                S4 = mb.Actuators[4].Stroke,
                S5 = mb.Actuators[5].Stroke,
            },

            Serial = mb.SerialNumber ?? 0u,
            RxCount = mb.ReceiveCount,
        };
    }

    public MotionError GetLimits(out MotionLimits l)
    {
        // l is defined even on the NotReady path, so callers always get a zeroed struct on
        // refusal.
        l = default;
        if (!LimitsValid)
            return MotionError.NotReady;

        var mb = MotionBase;
        l = new MotionLimits
        {
            Min = new MotionPose(mb.MinRoll, mb.MinPitch, mb.MinYaw,
                                 mb.MinSurge, mb.MinSway, mb.MinHeave),
            Max = new MotionPose(mb.MaxRoll, mb.MaxPitch, mb.MaxYaw,
                                 mb.MaxSurge, mb.MaxSway, mb.MaxHeave),
            MaxAngVel = mb.MaxAngVel,
            MaxAngAcc = mb.MaxAngAcc,
            MaxLinVel = mb.MaxLinearVel,
            MaxLinAcc = mb.MaxLinearAcc,
        };
        return MotionError.Ok;
    }

    // Events sit in this queue until the caller polls it.
    public bool TryDequeueEvent(out MotionSessionEvent ev) => _events.TryDequeue(out ev);

    // ---------- plumbing ----------
    private MotionError Guard(Action action)
    {
        try { action(); return MotionError.Ok; }
        catch (Exception e) { return Fail(MotionError.Exception, e); }
    }

    private MotionError Fail(MotionError err, string message)
    {
        LastError = message;
        return err;
    }

    /// <summary>
    /// Exceptions are logged in full and their full text becomes LastError, unlike refusals that
    /// keep a short message.
    /// </summary>
    private MotionError Fail(MotionError err, Exception e)
    {
        Serilog.Log.Error(e, "MotionHostSession");
        LastError = e.ToString();
        return err;
    }

    public void Dispose()
    {
        // Unsubscribe before tearing MotionBase down.
        StopStream();
        MotionBase.M2HReceived -= OnHeartbeat;
        MotionBase.MotionOutputMustStop -= OnMotionOutputMustStop;
        MotionBase.PropertyChanged -= OnMotionBasePropertyChanged;
        MotionBase.Dispose();
    }

    private sealed class ConnectionInfo : IDeviceConnectionInfo
    {
        public string HostIP { get; set; } = "";
        public int HostPort { get; set; }
        public string MotionBaseIP { get; set; } = "";
        public int MotionBasePort { get; set; }
        public MotionControllerTypes MotionControllerType { get; set; }
        public int TFTPPort { get; set; }
        public bool DynamicSession { get; set; }

        /// <summary>
        /// Session-built connection info; CanRemove is always false and Title/ToolTip show the
        /// device address and port.
        /// </summary>
        public bool CanRemove => false;
        public string Title => $"{MotionBaseIP}:{MotionBasePort}";
        public string ToolTip => Title;

        public int Coordinate { get; set; }
        public int DeviceType { get; set; }
    }
}
