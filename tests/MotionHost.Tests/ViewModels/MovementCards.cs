using MotionHost.Core;
using MotionHost.Core.DataStruct;
using MotionHost.Core.Enums;
using MotionHost.Core.kinematic;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Single;
using MotionHost.Tests.Emulator;
using static MotionHost.Tests.TestEnvironment;

namespace MotionHost.Tests.ViewModels;

/// <summary>
/// The shared emulated platform as the movement cards find it: brought to the state a card starts
/// from with the commands of the main screen's buttons, and read back as the device received it.
/// </summary>
internal static class MovementCards
{
    /// <summary>A MotionBase connected to the emulated platform that has taken its first status frame.</summary>
    public static async Task<MotionBase> ConnectAsync(EmulatorHost emulator)
    {
        var motion = await emulator.ConnectAsync();
        await Frames(motion, 1);
        return motion;
    }

    /// <summary>
    /// Neutral at the zero pose. From Running the Neutral button takes it there; from any other
    /// state it is powered up and sent to neutral, and because the rise takes seconds the platform
    /// is then put at neutral (state and pose) to go on.
    /// </summary>
    public static async Task ToNeutralAsync(EmulatorHost emulator, MotionBase motion)
    {
        if (motion.StatusWord is eState.STATE_Running or eState.STATE_MovingToNeutral or eState.STATE_Neutral)
        {
            await motion.NeutralAndWait();
            Assert.Equal(eState.STATE_Neutral, motion.StatusWord);
            return;
        }
        await emulator.PlatformOffAsync(motion);
        motion.PowerUp();
        await WaitUntil(() => motion.StatusWord == eState.STATE_PoweredUp, what: "PoweredUp");
        motion.Neutral();
        await WaitUntil(() =>
        {
            if (motion.StatusWord == eState.STATE_Neutral && Enumerable.Range(0, 6).All(i => MathF.Abs(motion.DOFs[i].ActualValue) < 0.01f)) return true;
            emulator.Platform.StatusWord = eState.STATE_Neutral;
            emulator.Platform.Pos = new float[6];
            return false;
        }, what: "Neutral");
    }

    /// <summary>Running with no motion chosen yet, as the Run button leaves it after Neutral.</summary>
    public static async Task ToRunningAsync(EmulatorHost emulator, MotionBase motion)
    {
        if (motion.StatusWord == eState.STATE_Running && motion.MotionState == eSubState.IDLE) return;
        await ToNeutralAsync(emulator, motion);
        await motion.RunAndWait();
        Assert.Equal(eState.STATE_Running, motion.StatusWord);
    }

    /// <summary>Waits for the last frame the device received to match, and returns it.</summary>
    public static async Task<HostToMotion> Received(EmulatorHost emulator, Func<HostToMotion, bool> match, string what)
    {
        var frame = emulator.Platform.H2M;
        await WaitUntil(() => match(frame = emulator.Platform.H2M), what: what);
        return frame;
    }

    public static float[] Pose(MotionBase motion) => motion.DOFs.Select(d => d.ActualValue).ToArray();

    public static float[] Strokes(MotionBase motion) => motion.Actuators.Select(a => a.Stroke).ToArray();

    /// <summary>The strokes at the neutral (zero) pose, by the host's own inverse kinematics.</summary>
    public static float[] NeutralStrokes(MotionBase motion)
    {
        var legs = new float[6];
        StewartKinematicV2.IK(motion.StructureData, new DenseVector(6), legs, Matrix<float>.Build.Dense(6, 6));
        return legs.Select(l => l - motion.ActuatorShortest).ToArray();
    }

    public static Task PoseReached(MotionBase motion, float[] pose) =>
        WaitUntil(() => motion.DOFs[0].IsActualValueValid && Enumerable.Range(0, 6).All(i => MathF.Abs(motion.DOFs[i].ActualValue - pose[i]) < 0.05f),
            what: "pose " + string.Join(", ", pose));

    /// <summary>Waits for a value to stay put over 20 status frames and returns it.</summary>
    public static async Task<float> Holds(MotionBase motion, Func<float> value)
    {
        await Frames(motion, 3);
        var held = value();
        await Frames(motion, 20);
        Assert.Equal(held, value(), 0.01f);
        return held;
    }

    public static Task Frames(MotionBase motion, uint frames)
    {
        var end = motion.ReceiveCount + frames;
        return WaitUntil(() => motion.ReceiveCount >= end, what: "status frames");
    }
}
