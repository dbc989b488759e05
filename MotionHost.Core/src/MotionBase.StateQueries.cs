/*
 * Derives the servo and forward-kinematics predicates from the raw status code.
 */
using MathNet.Numerics.LinearAlgebra.Single;
using MotionHost.Core.DataStruct;
using MotionHost.Core.Enums;
using ValteNo.CommonModule;
using static MotionHost.Core.kinematic.StewartKinematicV2;
using MotionHost.Core.kinematic;

namespace MotionHost.Core;

// 由状态字得出的谓词.
public partial class MotionBase
{
    /// <summary>指定状态下是否做正解 (状态码 0..2 与上电中除外).</summary>
    public static bool IsForwardKinematicsState(eState state)
    {
        // Codes 0, 1 and 2 and PoweringUp skip forward kinematics; every other state uses it.
        return !((ushort)state <= 2 || state == eState.STATE_PoweringUp);
    }

    /// <summary>
    /// The servo-enabled predicate below works on the raw numeric codes instead of named states.
    /// </summary>
    public bool IsServoOff => StatusWord == eState.STATE_OFF;

    /// <summary>伺服是否使能: 状态码 0、11..15、19、20 时未使能.</summary>
    public bool IsServoEnabled => (ushort)StatusWord is not (0 or (>= 11 and <= 15) or 19 or 20);
}
