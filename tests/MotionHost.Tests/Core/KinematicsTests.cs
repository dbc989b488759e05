/*
 * Checks the Stewart kinematics on the test platform: inverse kinematics turns a pose into six leg
 * lengths, and forward kinematics must turn them back into that pose. The tests also compare the
 * two inverse solvers, check leg lengths at the neutral and settled poses, and feed FK a leg set
 * no pose can make.
 */
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Single;
using MotionHost.Core.kinematic;
using static MotionHost.Core.kinematic.StewartKinematicV2;

namespace MotionHost.Tests.Core;

public class KinematicsTests
{
    /// <summary>
    /// Fills a new six-element array through the V2 IK, passing a fresh 6x6 matrix alongside; pose
    /// order is roll, pitch, yaw, surge, sway, heave.
    /// </summary>
    private static float[] Legs(StructureData sd, float[] pose)
    {
        var legs = new float[6];
        IK(sd, new DenseVector(pose), legs, Matrix<float>.Build.Dense(6, 6));
        return legs;
    }

    [Theory]
    [InlineData(0, 0, 0, 0, 0, 0)]
    [InlineData(5, -3, 8, 40, -25, 30)]
    [InlineData(-12, 10, -15, -120, 90, -60)]
    public void ForwardKinematicsRecoversThePoseTheLegsCameFrom(float roll, float pitch, float yaw, float surge, float sway, float heave)
    {
        var sd = Platform.Structure();
        float[] pose = [roll, pitch, yaw, surge, sway, heave];
        var legs = Legs(sd, pose);
        var ws = new FkWorkspace();

        var solved = FK(sd, legs, new DenseVector(6), ws);

        // Each recovered component must lie within 0.05 of the input.
        for (var i = 0; i < 6; i++) Assert.Equal(pose[i], solved[i], 0.05f);
        Assert.True(Reproduces(sd, legs, solved, ws));
        Assert.Equal(BranchSign(sd, new float[6], ws), BranchSign(sd, solved, ws));
    }

    [Fact]
    public void BothInverseSolversAgreeAndTheBottomPoseIsAtTheShortestLegs()
    {
        var sd = Platform.Structure();
        float[] pose = [3, -4, 6, 20, 15, -40];
        var v1 = StewartKinematic.IK(sd, new DenseVector(pose), out _);
        var v2 = Legs(sd, pose);
        for (var i = 0; i < 6; i++) Assert.Equal(v1[i], v2[i], 0.01f);

        // Neutral sits mid-stroke; the settled pose puts every leg at its shortest.
        var neutral = Legs(sd, new float[6]);
        // Here the stroke runs from 1000 to 1450 mm, so each neutral leg must be within 1001 to
        // 1449.
        Assert.All(neutral, l => Assert.InRange(l, sd.ActuatorShortest + 1, sd.ActuatorLongest - 1));
        var settled = Legs(sd, [0, 0, 0, 0, 0, sd.SettledPos]);
        Assert.All(settled, l => Assert.Equal(sd.ActuatorShortest, l, 0.5f));
    }

    [Fact]
    public void LegsNoPoseCanMakeAreNotReproduced()
    {
        var sd = Platform.Structure();
        var legs = Legs(sd, new float[6]);
        legs[0] = legs[1] * 3; // one leg three times the length of its neighbour
        var ws = new FkWorkspace();

        var solved = FK(sd, legs, new DenseVector(6), ws);

        // Passes only if FK returns a non-finite value or a pose that Reproduces rejects.
        Assert.False(Array.TrueForAll(solved, float.IsFinite) && Reproduces(sd, legs, solved, ws));

        // The solver that stroke scripts are converted with gives up too, rather than loop on.
        float[] apart = [1858.3235f, 886.3005f, 1516.5485f, 1394.9148f, 1797.0396f, 1023.52704f];
        // Running on a task turns an endless loop into a failed ten-second wait rather than a hung
        // test run.
        var first = Task.Run(() => StewartKinematic.FK(sd, new DenseVector(apart), new DenseVector(6)));
        Assert.True(first.Wait(TimeSpan.FromSeconds(10)), "StewartKinematic.FK kept iterating");
    }
}
