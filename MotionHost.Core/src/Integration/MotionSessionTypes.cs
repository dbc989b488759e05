/*
 * Plain value types and enums for a motion base: a six-axis pose, six actuator strokes, a status
 * snapshot, axis limits, error codes and session events. Status flags are stored as int fields,
 * and the struct's bool accessors read them back. The enum-typed views cast the raw numeric fields
 * back to their enums.
 */
using System;
using MotionHost.Core.Enums;

namespace MotionHost.Core.Integration;

public struct MotionPose
{
    public float Roll;
    public float Pitch;
    public float Yaw;
    public float Surge;
    public float Sway;
    public float Heave;

    public MotionPose(float roll, float pitch, float yaw, float surge, float sway, float heave)
    {
        Roll = roll;
        Pitch = pitch;
        Yaw = yaw;
        Surge = surge;
        Sway = sway;
        Heave = heave;
    }

    // Rejects NaN or infinite components.
    public bool IsFinite =>
        !float.IsNaN(Roll) && !float.IsInfinity(Roll) &&
        !float.IsNaN(Pitch) && !float.IsInfinity(Pitch) &&
        !float.IsNaN(Yaw) && !float.IsInfinity(Yaw) &&
        !float.IsNaN(Surge) && !float.IsInfinity(Surge) &&
        !float.IsNaN(Sway) && !float.IsInfinity(Sway) &&
        !float.IsNaN(Heave) && !float.IsInfinity(Heave);
}

public struct ActuatorStrokes
{
    public float S0, S1, S2, S3, S4, S5;

    /// <summary>
    /// Indices 0 to 5 map to S0 through S5; any other index, such as 6 or -1, throws
    /// IndexOutOfRangeException.
    /// </summary>
    public float this[int i] => i switch
    {
        0 => S0, 1 => S1, 2 => S2, 3 => S3, 4 => S4, 5 => S5,
        _ => throw new IndexOutOfRangeException(),
    };
}

public struct MotionStatus
{
    public int Connected;
    public int Connecting;
    public ushort State;
    public ushort SubState;
    public uint ErrorCode;
    public uint WarningCode;
    public int SelfChecking;
    public int Frozen;
    public int Park;
    public int Blocked;
    public int OwnerIsMe;
    public int Streaming;
    public int StreamError;
    public int LimitsValid;

    public MotionPose Demand;
    public MotionPose Actual;
    public ActuatorStrokes Stroke;

    public uint Serial;
    public uint RxCount;

    /// <summary>
    /// Matches the sequential field layout: fourteen four-byte int or uint fields (56), two ushorts
    /// (4) and three six-float structs (72), giving 132 bytes.
    /// </summary>
    public const int Size = 132;

    /// <summary>
    /// Each flag accessor treats any nonzero int as true, not only 1.
    /// </summary>
    public bool IsConnected       => Connected != 0;
    public bool IsConnecting      => Connecting != 0;
    public eState StatusWord      => (eState)State;
    // Raw SubState — NOT derived from State.
    public eSubState MotionState  => (eSubState)SubState;
    public bool IsSelfChecking    => SelfChecking != 0;
    public bool IsFrozen          => Frozen != 0;
    // DI2 — park.
    public bool IsParked          => Park != 0;
    public bool IsBlocked         => Blocked != 0;
    public bool IsOwner           => OwnerIsMe != 0;
    public bool IsStreaming       => Streaming != 0;
    public bool AreLimitsValid    => LimitsValid != 0;
    /// <summary>
    /// Casts back the int stored in StreamError, so zero reads as Ok.
    /// </summary>
    public MotionError LastStreamError => (MotionError)StreamError;
}

// Negative values are session-local refusals / exceptions — never a device error code.
public enum MotionError
{
    Ok = 0,
    NotConnected = -1,
    SelfChecking = -2,
    Frozen = -3,
    Blocked = -4,
    NotRunning = -5,
    Park = -6,
    NotReady = -7,
    OwnershipLost = -8,
    BadHandle = -9,
    Exception = -10,
    BadArgument = -11,
}

public struct MotionLimits
{
    public MotionPose Min;
    public MotionPose Max;
    public float MaxAngVel;
    public float MaxAngAcc;
    public float MaxLinVel;
    public float MaxLinAcc;

    /// <summary>
    /// Two six-float poses (48 bytes) plus four floats (16 bytes) give 64.
    /// </summary>
    public const int Size = 64;
}

// Caller-facing session events. Connected/Disconnected are edge-triggered on
// MotionBase.IsConnected's PropertyChanged, not a live readback.
public enum MotionSessionEvent
{
    /// <summary>
    /// None is zero, the default value of an unset event variable.
    /// </summary>
    None = 0,
    OwnershipLost = 1,
    OutputMustStop = 2,
    Disconnected = 3,
    Connected = 4,
}
