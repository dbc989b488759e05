/*
 * Declares fields shared with the packet-receiving side: per-axis float values, the flag that
 * marks a motion freeze as already signaled, a tuple snapshot of device state that a disconnect
 * clears, counters for NaN values and forward-kinematics divergence, the current branch sign, and
 * the throttle timestamps passed to ShouldLogDiagnostics.
 */
using IOPath = System.IO.Path;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra.Single;
using MotionHost.Core.DataStruct;
using MotionHost.Core.Diagnostics;
using MotionHost.Core.Enums;
using MotionHost.Core.kinematic;
using ValteNo.CommonModule;
using static MotionHost.Core.kinematic.StewartKinematicV2;

namespace MotionHost.Core;

public partial class MotionBase
{
    // ---------------- 收包状态 ----------------

    private float roll_1;
    private float pitch_1;
    private float yaw_1;
    private float surge_1;
    private float sway_1;
    private float heave_1;
    private float rollVel_1;
    private float pitchVel_1;
    private float yawVel_1;
    private float surgeVel_1;
    private float swayVel_1;
    private float heaveVel_1;

    private bool _motionFrozenSignaled;
    private (eState, eSubState, uint, uint, byte, byte)? _deviceStateSnapshot;

    private int _nanErrorCount;
    private int _fkDivergenceLogCount;
    private bool _poseDiverged;
    /// <summary>
    /// Set by InitBottomPose. A value of 0 makes IsReachableFrom skip the branch comparison.
    /// </summary>
    private int _fkBranchSign;
    private MotionHost.Core.DataStruct.MotionToHost MotionToHost;

    private long _lastPacketLossLogTicks;
    /// <summary>
    /// This timestamp and _lastSlowFrameEventTicks are the two separate throttles used by
    /// ReportFrameElapsed.
    /// </summary>
    private long _lastSlowFrameLogTicks;
    private long _lastPacketLossEventTicks;
    private long _lastSlowFrameEventTicks;
}
