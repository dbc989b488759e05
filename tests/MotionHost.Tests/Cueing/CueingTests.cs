using MotionHost.Cueing;
using CueingFilter = MotionHost.Cueing.Cueing;

namespace MotionHost.Tests.Cueing;

// The static Cueing keeps its state between calls, so every test here starts from Reset and the
// defaults the game-data screen loads before it runs; the game-data tests drive it too, so this
// collection runs on its own.
[CollectionDefinition(nameof(CueingTests), DisableParallelization = true)]
public class CueingCollection;

[Collection(nameof(CueingTests))]
public class CueingTests
{
    private const int FramesPerSecond = 100; // Cueing runs with Ts = 0.01

    public CueingTests()
    {
        // Cueing's own defaults, which the game-data tests change.
        CueingFilter.HighPassDamping = 1;
        CueingFilter.HighPassCutoffFrequency1 = CueingFilter.HighPassCutoffFrequency2 = 1.5;
        CueingFilter.LowPassDamping = 1;
        CueingFilter.LowPassCutoffFrequency = 3;
        CueingFilter.KpPitch = CueingFilter.KpRoll = 1;
        CueingFilter.KpYaw = 0;
        CueingFilter.KpSway = CueingFilter.KpSurge = CueingFilter.KpHeave = 1;
        CueingFilter.CoefKpPitch = CueingFilter.CoefKpRoll = 1;
        CueingFilter.AngleHighPassDamping = 1;
        CueingFilter.AngleHighPassCutoffFrequency = 1.5f;
        CueingFilter.DirectAccLpCutoffFrequency = 10;
        CueingFilter.KSurgePitchJerk = CueingFilter.KSwayRollJerk = 0;
        CueingFilter.DirectRollMin = CueingFilter.DirectRollMax = 0;
        CueingFilter.Mode = CueingMode.Flight;
        CueingFilter.HighPassIntegratorOrder = HighPassIntegratorOrder.SecondOrder;
        CueingFilter.KSurgePitch = 0;
        CueingFilter.KSwayRoll = 0;
        CueingFilter.DirectPitchMin = CueingFilter.DirectPitchMax = 0;
        CueingFilter.CompositePitchMin = CueingFilter.CompositePitchMax = 0;
        CueingFilter.CompositeRollMin = CueingFilter.CompositeRollMax = 0;
        CueingFilter.MaxVel = 3.0;
        CueingFilter.DeadZone = new float[6];
        CueingFilter.Clipping = [5f, 5f, 5f, 90f, 90f, 90f];
        CueingFilter.ReloadHpFilterIntegrator();
        CueingFilter.Reset();
    }

    // The order GameDataViewModel.SelectedGameSource_SendData passes: surge/sway/heave,
    // roll/pitch/yaw, roll-rate/pitch-rate/yaw-rate.
    private static float[] Frame(double surge, double sway = 0, double heave = 0, double rollRate = 0) =>
        CueingFilter.Calculate([surge, sway, heave], [0, 0, 0], [rollRate, 0, 0]);

    private static float[] Run(int frames, Func<int, float[]> frame)
    {
        float[] last = [];
        for (var i = 0; i < frames; i++) last = frame(i);
        return last;
    }

    [Fact]
    public void SustainedStepMovesThePoseThenHoldsItsOffsetAndTheTilt()
    {
        var first = Frame(0.2, rollRate: 10);
        Assert.True(first[3] > 0, "surge follows the acceleration step at once");
        Assert.True(first[0] > 0, "roll follows the roll rate at once");

        var afterOneSecond = Run(FramesPerSecond - 1, _ => Frame(0.2, rollRate: 10));
        Assert.True(afterOneSecond[3] > 1f, $"surge {afterOneSecond[3]}");
        Assert.True(afterOneSecond[0] > 1f, $"roll {afterOneSecond[0]}");

        // The step stays, the roll rate stops: roll washes out to neutral, the second-order path
        // holds the translation at a / ω² (1.5 rad/s here; at the fixed gain 0.1, in mm), and the
        // sustained acceleration is held as a tilt of asin(0.2).
        var settled = Run(15 * FramesPerSecond, _ => Frame(0.2));
        Assert.Equal(0.2 / (1.5 * 1.5) * 0.1 * 1000, settled[3], 1);
        Assert.InRange(settled[0], -0.01f, 0.01f);
        Assert.Equal(-Math.Asin(0.2) * 180 / Math.PI, settled[1], 2);
    }

    [Fact]
    public void CompositeLimitsBoundPitchAndRoll()
    {
        CueingFilter.CompositePitchMin = -4;
        CueingFilter.CompositeRollMax = 1.5;

        var worst = Run(20 * FramesPerSecond, i =>
        {
            var o = Frame(0.25, 0, 0, i < 200 ? 20 : 0);
            Assert.InRange(o[1], -4f, 4f);
            Assert.True(o[0] <= 1.5f, $"roll {o[0]}");
            return o;
        });
        Assert.Equal(-4f, worst[1]);
    }

    [Fact]
    public void ThirdOrderHighPassAlsoWashesOutAStep()
    {
        CueingFilter.HighPassIntegratorOrder = HighPassIntegratorOrder.ThirdOrder;
        CueingFilter.ReloadHpFilterIntegrator();
        CueingFilter.Reset();

        var peak = 0f;
        var last = Run(20 * FramesPerSecond, _ =>
        {
            var o = Frame(0.2);
            peak = Math.Max(peak, o[3]);
            return o;
        });
        Assert.True(peak > 1f, $"peak surge {peak}");
        Assert.InRange(last[3], -0.01f, 0.01f);
    }

    [Fact]
    public void TiltIsRateLimitedByMaxVel()
    {
        CueingFilter.MaxVel = 3.0;
        var previous = 0f;
        Run(5 * FramesPerSecond, _ =>
        {
            var o = Frame(0.25);
            Assert.True(Math.Abs(o[1] - previous) <= 3.0 * 0.01 + 1e-5, $"{previous} -> {o[1]}");
            previous = o[1];
            return o;
        });
        Assert.Equal(-Math.Asin(0.25) * 180 / Math.PI, previous, 2);
    }

    [Fact]
    public void RacingModeCuesAccelerationDirectlyWithinItsBounds()
    {
        CueingFilter.Mode = CueingMode.Racing;
        CueingFilter.KSurgePitch = 2;
        CueingFilter.DirectPitchMin = -0.3;

        var last = Run(5 * FramesPerSecond, _ => Frame(0.1));
        // -2 * 0.1 = -0.2 is inside the bound; no tilt coordination in racing mode.
        Assert.Equal(-0.2f, last[1], 3);

        last = Run(5 * FramesPerSecond, _ => Frame(0.5));
        Assert.Equal(-0.3f, last[1], 3);
    }

    [Fact]
    public void TheSecondOrderPathIntegratesTwice()
    {
        // A constant 1 for ten steps of 0.1 s integrates twice to 0.55, given on at the fixed gain 0.1.
        var integrator = new DoubleIntegrator();
        var output = new double[3];
        for (var i = 0; i < 10; i++) integrator.Integrate([1, 0, 0], output, 0.1);
        Assert.Equal(0.055, output[0], 6);
    }

    [Fact]
    public void DeadZoneAndClippingShapeTheInput()
    {
        CueingFilter.DeadZone = [0.05f, 0, 0, 0, 0, 0];
        Assert.Equal(0f, Frame(0.04)[3]);

        CueingFilter.Reset();
        CueingFilter.Clipping = [0.1f, 5f, 5f, 90f, 90f, 90f];
        var clipped = Frame(3);
        CueingFilter.Reset();
        var atClip = Frame(0.1);
        Assert.Equal(atClip[3], clipped[3]);
    }
}
