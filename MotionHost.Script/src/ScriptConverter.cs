/*
 * Converts motion scripts between pose mode and stroke-percent mode for a six-actuator Stewart
 * platform described by a MotionBase. Pose to percent reorders each frame's six values, runs
 * inverse kinematics to get actuator lengths, and turns each length into a percentage of that
 * actuator's stroke. Percent to pose turns percentages back into lengths and runs forward
 * kinematics frame by frame, followed by a coordinate transform. The whole-script methods convert
 * a clone, leaving the input unchanged, and throw on the wrong mode. The single-frame method
 * writes into a caller-supplied span and returns false instead of throwing.
 */
using System;
using System.Linq;
using MathNet.Numerics.LinearAlgebra.Single;
using MotionHost.Core;

namespace MotionHost.Script;

public static class ScriptConverter
{
    /// <summary>
    /// Example: ActuatorShortest 500, an IK length of 600 and an actuator MaxStroke of 200 give 100
    /// / 200 * 100 = 50 percent.
    /// </summary>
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

        var clone = script.GetClone();
        var actuatorValues = clone.Items.Select(v =>
        {
            float[] values = new float[6];
            // Indices 0 and 1 are swapped, as are 3 and 4, before IK; the single-frame method uses
            // the same order.
            values[0] = v.Values[1];
            values[1] = v.Values[0];
            values[2] = v.Values[2];
            values[3] = v.Values[4];
            values[4] = v.Values[3];
            values[5] = v.Values[5];
            return MotionHost.Core.kinematic.StewartKinematic.IK(motionBase.StructureData, new DenseVector(values), out var _);
        }).ToArray();

        for (int i = 0; i < clone.Items.Count; i++)
        {
            for (int j = 0; j < 6; j++)
            {
                float relativeLength = actuatorValues[i][j] - motionBase.StructureData.ActuatorShortest;
                // The cap uses the base-wide MaxStroke, while the division below uses each
                // actuator's own MaxStroke.
                if (relativeLength > motionBase.MaxStroke)
                {
                    relativeLength = motionBase.MaxStroke;
                }

                float value = relativeLength / motionBase.Actuators[j].MaxStroke * 100f;
                if (value < 0)
                {
                    value = 0;
                }

                if (value > 100)
                {
                    value = 100;
                }

                clone.Items[i].Values[j] = value;
            }
        }

        clone.MotionMode = MotionModes.StrokePercent;
        return clone;
    }

    /// <summary>
    /// result needs at least six slots; on a false return, slots for earlier actuators may already
    /// have been written.
    /// </summary>
    public static bool TryPoseFrameToStrokePercent(MotionBase motionBase, ScriptItem item, Span<float> result)
    {
        var structure = motionBase.StructureData;
        if (!structure.IsInitialized || motionBase.MaxStroke <= 0)
        {
            return false;
        }

        var values = new DenseVector([
            item.Values[1],
            item.Values[0],
            item.Values[2],
            item.Values[4],
            item.Values[3],
            item.Values[5]
        ]);

        var actuatorValues = MotionHost.Core.kinematic.StewartKinematic.IK(structure, values, out _);
        for (int j = 0; j < 6; j++)
        {
            float maxStroke = motionBase.Actuators[j].MaxStroke;
            if (maxStroke <= 0)
            {
                return false;
            }

            float relativeLength = actuatorValues[j] - structure.ActuatorShortest;
            if (relativeLength > motionBase.MaxStroke)
            {
                relativeLength = motionBase.MaxStroke;
            }

            float value = relativeLength / maxStroke * 100f;
            // This catches NaN or infinity from the IK output.
            if (!float.IsFinite(value))
            {
                return false;
            }

            result[j] = Math.Clamp(value, 0, 100);
        }

        return true;
    }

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

        var clone = script.GetClone();
        // Starts as zeros for the first frame, then holds the previous frame's transformed pose,
        // which is passed to FK as its third argument.
        float[] last = new float[6];
        foreach (var item in clone.Items)
        {
            // Each percentage becomes a length: ActuatorShortest + MaxStroke * v / 100, so 0 gives
            // the shortest length.
            float[] actuatorValues = item.Values.Select((v, j) => 
                            motionBase.StructureData.ActuatorShortest + motionBase.Actuators[j].MaxStroke * v / 100)
                        .ToArray();
            last = MotionHost.Core.kinematic.StewartKinematic.FK(motionBase.StructureData,
                (DenseVector)actuatorValues,
                new DenseVector(last));
            last = MotionHost.Core.kinematic.StewartKinematic.CoordinateTransform(last, RRP);
            // The transformed pose overwrites the frame's values in place, so last must hold at
            // least item.Values.Length entries.
            for (int i = 0; i < item.Values.Length; i++)
            {
                item.Values[i] = last[i];
            }
        }

        clone.MotionMode = MotionModes.Pose;
        return clone;
    }

    /// <summary>
    /// These values are passed to CoordinateTransform after every FK call in StrokePercentToPose.
    /// </summary>
    private static float[] RRP { get; } = [0, 0, 90, 0, 0, 0];
}
