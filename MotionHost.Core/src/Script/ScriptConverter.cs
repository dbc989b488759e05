/*
 * Converts a script between pose mode and stroke-percent mode for a six-actuator platform, working
 * on the result of script.GetClone() and returning it. Pose to stroke percent runs inverse
 * kinematics on each item, turns leg lengths into strokes and clamps them to 0–100 percent. Stroke
 * percent to pose turns percentages back into leg lengths and runs forward kinematics. Each
 * forward solve is seeded with the previous item's transformed result. Each method demands the
 * opposite mode on input and sets the target mode on the clone.
 */
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Single;
using MotionHost.Core.kinematic;

namespace MotionHost.Core.Script;

/// <summary>
/// 脚本转换
/// </summary>
public static class ScriptConverter
{
    /// <summary>
    /// 逆解：姿态转冲程比例
    /// </summary>
    /// <exception cref="NullReferenceException"></exception>
    public static Script PoseToStrokePercent(MotionBase motionBase, Script script)
    {
        if (script == null)
        {
            throw new NullReferenceException("Script not set.");
        }
        if (script.MotionMode != MotionModes.Pose)
        {
            throw new NullReferenceException("Script is not pose mode.");
        }

        var scriptClone = script.GetClone();
        var motions = scriptClone.Items.Select(v =>
        {
            // Swaps the first two values and values 3 and 4 before IK, so [x, y, z, rx, ry, rz]
            // becomes [y, x, z, ry, rx, rz]; ScriptPlayer reorders pose frames the same way before
            // Move.
            var raw = new[] { v.Values[1], v.Values[0], v.Values[2], v.Values[4], v.Values[3], v.Values[5] };
            return StewartKinematic.IK(motionBase.StructureData, new DenseVector(raw), out Matrix<float> _);
        }).ToArray();
        for (var i = 0; i < scriptClone.Items.Count; i++)
        {
            for (var actuatorIndex = 0; actuatorIndex < 6; actuatorIndex++)
            {
                // Stroke is leg length minus the shortest actuator length, capped at the base's
                // MaxStroke, then scaled by each actuator's own MaxStroke; e.g. leg 1.35, shortest
                // 1.0, MaxStroke 0.5 gives 0.35 / 0.5 * 100 = 70, and a leg shorter than the
                // shortest clamps to 0.
                var newStroke = motions[i][actuatorIndex] - motionBase.StructureData.ActuatorShortest;
                if (newStroke > motionBase.MaxStroke) newStroke = motionBase.MaxStroke;

                var newStrokePercent = newStroke / motionBase.Actuators[actuatorIndex].MaxStroke * 100;
                if (newStrokePercent < 0) newStrokePercent = 0;
                if (newStrokePercent > 100) newStrokePercent = 100;
                scriptClone.Items[i].Values[actuatorIndex] = newStrokePercent;
            }
        }
        scriptClone.MotionMode = MotionModes.StrokePercent;

        return scriptClone;
    }

    /// <summary>
    /// 正解：冲程比例转姿态
    /// </summary>
    /// <exception cref="NullReferenceException"></exception>
    public static Script StrokePercentToPose(MotionBase motionBase, Script script)
    {
        if (script == null)
        {
            throw new NullReferenceException("Script not set.");
        }
        if (script.MotionMode != MotionModes.StrokePercent)
        {
            throw new NullReferenceException("Script is not Stroke Percent mode.");
        }

        var scriptClone = script.GetClone();
        // Starts as six zeros and then holds each item's transformed FK result, which becomes the
        // initial guess for the next item's solve.
        var previous = new float[6];
        foreach (var item in scriptClone.Items)
        {
            // Inverse of the stroke formula above, without clamping: 70 percent with shortest 1.0
            // and MaxStroke 0.5 gives 1.0 + 0.5 * 70 / 100 = 1.35.
            var real = item.Values.Select((v, j) => motionBase.StructureData.ActuatorShortest + motionBase.Actuators[j].MaxStroke * v / 100).ToArray();
            previous = StewartKinematic.FK(motionBase.StructureData, new DenseVector(real), new DenseVector(previous));
            previous = StewartKinematic.CoordinateTransform(previous, RRP);
            for (int i = 0; i < item.Values.Length; i++)
            {
                item.Values[i] = previous[i];
            }
        }
        scriptClone.MotionMode = MotionModes.Pose;

        return scriptClone;
    }

    private static float[] RRP { get; } = [0, 0, 90, 0, 0, 0];
}
