/*
 * Plays scripts through ScriptPlayer against the emulated platform, the emulated turntable and a
 * loopback IO box, and checks what reaches each device. Each test writes a CSV with a header row
 * into its own temp folder and reads it back with ScriptReader. The hardware tests power the
 * platform off before and after. The shared default turntable and IO clients are disabled in
 * finally blocks so later tests in the emulator collection start from the same state. The last
 * tests check header parsing, pose and stroke conversion, and PoseSmoother's ramp and speed limit
 * without any device.
 */
using MotionHost.Core.DataStruct;
using MotionHost.Core.Enums;
using MotionHost.Devices;
using MotionHost.Devices.ExternalIODevice;
using MotionHost.Script;
using MotionHost.Tests.Devices;
using MotionHost.Tests.Emulator;
using static MotionHost.Tests.TestEnvironment;

namespace MotionHost.Tests.Script;

/// <summary>
/// Scripts played through a MotionBase on the emulated platform, with the default turntable client
/// on the emulated turntable and the default IO client on a loopback IO box, as the file play pane
/// joins them.
/// </summary>
[Collection(nameof(EmulatorCollection))]
public sealed class ScriptPlayerTests(EmulatorHost emulator) : IDisposable
{
    /// <summary>
    /// A fresh folder per test instance; Dispose deletes it with every script written there.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("MotionHostPlay_").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// global:: is needed because inside MotionHost.Tests.Script a bare Script resolves to that
    /// namespace.
    /// </summary>
    private global::MotionHost.Script.Script Read(string name, string title, IEnumerable<string> rows)
    {
        var path = Path.Combine(_dir, name);
        // The title is written as the first line, the header from which the reader learns the
        // columns and motion mode.
        File.WriteAllLines(path, rows.Prepend(title));
        return ScriptReader.Read(path);
    }

    /// <summary>The default turntable client connected, limits read, powered up and at 0°.</summary>
    private static async Task<TurntableClient> TurntableReadyAsync()
    {
        var turntable = EmulatorHost.PointAtTurntable(TurntableClient.Default);
        turntable.IsEnable = true;
        await WaitUntil(() => turntable.Limits != null, what: "the turntable limits");
        // Powering off first makes the power-up sequence independent of the state an earlier test
        // left the turntable in.
        turntable.PowerOff();
        await WaitUntil(() => turntable.StatusWord == eState.STATE_OFF, what: "turntable OFF");
        turntable.PowerUp();
        await WaitUntil(() => turntable.StatusWord == eState.STATE_PoweredUp, what: "turntable powered up");
        turntable.SendValue(0);
        // Running alone is not enough: the angle must actually reach 0, so scripts start from a
        // known angle.
        await WaitUntil(() => turntable.StatusWord == eState.STATE_Running && turntable.Angle == 0, what: "turntable at 0°");
        return turntable;
    }

    [Fact]
    public async Task APoseScriptRaisesThePlatformAndReachesItFrameByFrameToTheEnd()
    {
        using var motion = await emulator.ConnectAsync();
        try
        {
            // Power off first so PowerUp starts from a known state.
            await emulator.PlatformOffAsync(motion);
            motion.PowerUp();
            await WaitUntil(() => motion.StatusWord == eState.STATE_PoweredUp, what: "PoweredUp");
            var player = new ScriptPlayer(motion);
            // Pitch rises 0 -> 4° over 2 s, 100 mm up.
            player.OpenScript(Read("pose.csv", "Pitch,Roll,Yaw,Sway,Surge,Heave",
                Enumerable.Range(0, 200).Select(i => $"{i * 0.02f},0,0,0,0,100")));
            // The first frame stands far from the platform's strokes, so starting moves the platform.
            await WaitUntil(() => player.WillPlayStartMovePlatform, what: "the start hint");
            // The start hint shows that the first frame differs from where the platform stands;
            // the script is still playable.
            Assert.True(player.CanPlay);

            var frames = new List<HostToMotion>();
            // Each platform status frame records the emulator's latest command; the lock is there
            // because events arrive on another thread while the test later reads the list.
            motion.M2HReceived += (_, _) => { var h = emulator.Platform.H2M; lock (frames) frames.Add(h); };
            await player.PlayAsync();
            // PlayAsync returns once playback has started, with the platform already running and
            // the player still playing.
            Assert.Equal(eState.STATE_Running, motion.StatusWord);
            Assert.True(player.IsPlaying);
            await WaitUntil(() => !player.IsPlaying, what: "the end of the script");
            // The index stops on the last frame, one below the scaled length.
            Assert.Equal(player.ScaledLength - 1, player.Index);

            List<HostToMotion> moves;
            // Only pose command frames are kept; power and other messages are dropped.
            lock (frames) moves = frames.Where(f => f.MessageID == eMessageID.DOF_CommandData).ToList();
            // At least 150 of the 200 frames must be seen, which leaves room for commands sent
            // between two captures.
            Assert.True(moves.Count >= 150, $"{moves.Count} pose frames");
            Assert.All(moves.Zip(moves.Skip(1)), p =>
            {
                // Comparisons are non-decreasing because the same command can be captured twice
                // between sends.
                Assert.True(p.Second.SequenceCount >= p.First.SequenceCount);
                Assert.True(p.Second.Pitch >= p.First.Pitch, $"{p.First.Pitch} -> {p.Second.Pitch}");
            });
            // The last row's pitch is 199 × 0.02 = 3.98°, hence the 3..4 window; heave sits near
            // its 100 mm.
            Assert.InRange(moves[^1].Pitch, 3f, 4f);
            Assert.InRange(moves[^1].Heave, 95f, 101f);
            Assert.All(moves, m => Assert.Equal(0f, m.Roll, 3));
        }
        finally
        {
            await emulator.PlatformOffAsync(motion);
        }
    }

    [Fact]
    public async Task AStrokeScriptPlaysInFollowUpWithTheTurntableAndTheIOBoxAlongside()
    {
        // The loopback IO box is disposed at the end of the test.
        using var box = new IOBox();
        using var motion = await emulator.ConnectAsync();
        var io = ExternalIOClient.Default;
        var turntable = TurntableClient.Default;
        try
        {
            await emulator.PlatformOffAsync(motion);
            // The default IO client is pointed at the box before it is enabled.
            io.ServerHost = "127.0.0.1";
            io.ServerPort = box.Port;
            io.IsEnable = true;
            await TurntableReadyAsync();
            // AutoReportOnChange turning true is taken as the box having finished its set-up.
            await WaitUntil(() => io.AutoReportOnChange, what: "the IO box");
            motion.PowerUp();
            await WaitUntil(() => motion.StatusWord == eState.STATE_PoweredUp, what: "PoweredUp");

            // Strokes rise 10 -> 30 %, the turntable 0 -> 4°, and output Y1 is on for the middle second.
            var player = new ScriptPlayer(motion);
            // Row i holds strokes of 10 + 0.1i (10 to 29.9), a turntable angle of 0.02i (0 to
            // 3.98°), and Y1 = 1 for rows 50 to 149.
            player.OpenScript(Read("stroke.csv", "Stroke1,Stroke2,Stroke3,Stroke4,Stroke5,Stroke6,Turntable,ExternalIOY1",
                Enumerable.Range(0, 200).Select(i =>
                {
                    var s = 10 + i * 0.1f;
                    return $"{s},{s},{s},{s},{s},{s},{i * 0.02f},{(i is >= 50 and < 150 ? 1 : 0)}";
                })));
            // The Turntable and ExternalIOY1 columns turn on both data flags and the channel
            // selection.
            Assert.True(player.HasTurntableData && player.HasExternalIOData && player.ShowChannelSelection);
            await WaitUntil(() => player.WillPlayStartMovePlatform, what: "the start hint");

            await player.PlayAsync();
            // From PoweredUp the platform goes down to the origin, then into follow-up.
            Assert.Equal(eState.STATE_ActuatorFollowUp, motion.StatusWord);
            Assert.True(player.IsPlaying);
            await WaitUntil(() => !player.IsPlaying, what: "the end of the script");

            var last = emulator.Platform.H2M;
            Assert.Equal(eMessageID.ActuatorFollowUp_CommandData, last.MessageID);
            // The last stroke is 29.9 %, within 20..35, and all six actuators carry the same
            // value.
            Assert.InRange(last.Var11, 20f, 35f);
            Assert.Equal([last.Var11, last.Var11, last.Var11, last.Var11, last.Var11], new[] { last.Var12, last.Var13, last.Var14, last.Var15, last.Var16 });
            // The turntable ends at 3.98°, so it must pass 3.5° without exceeding 4°.
            await WaitUntil(() => emulator.Turntable.Angle > 3.5f, 2_000, "the turntable to follow");
            Assert.True(emulator.Turntable.Angle <= 4f);
            // The box sees three writes: its set-up, Y1 on and Y1 off; the test waits until the
            // client also reads Y1 as off.
            await WaitUntil(() => !io.Y1 && box.Writes.Length == 3, 2_000, "the echo of Y1 off");
            // After the box set-up: Y1 on at 0.5 s, off at 1.5 s.
            Assert.Equal(new[] { (0, 1), (0, 0) }, box.Writes.Skip(1).Select(w => (w.Register, w.Value)));
        }
        finally
        {
            // The default clients are static, so they are powered down and disabled whether the
            // test passes or fails.
            turntable.PowerOff();
            turntable.IsEnable = false;
            io.IsEnable = false;
            await emulator.PlatformOffAsync(motion);
        }
    }

    [Fact]
    public async Task PauseHoldsThePlaceStopRewindsAndALoopStartsOverAtTheEnd()
    {
        using var motion = await emulator.ConnectAsync();
        var turntable = TurntableClient.Default;
        try
        {
            await TurntableReadyAsync();
            var player = new ScriptPlayer(motion);
            // All strokes stay at 50 %; only the turntable angle changes from row to row.
            string Row(float turntableAngle) => $"50,50,50,50,50,50,{turntableAngle}";
            const string title = "Stroke1,Stroke2,Stroke3,Stroke4,Stroke5,Stroke6,Turntable";

            // A loop would jump the turntable 5° back at the end: refused.
            var errors = new List<string?>();
            player.OnError += (_, e) => errors.Add(e);
            // 100 rows at 0.05° end at 4.95°, so looping back to 0 is refused: Loop snaps back to
            // false and exactly one error is raised.
            player.OpenScript(Read("jump.csv", title, Enumerable.Range(0, 100).Select(i => Row(i * 0.05f))));
            player.Loop = true;
            Assert.False(player.Loop);
            Assert.Single(errors);

            // The turntable alone plays this one: the platform is left out.
            player.OpenScript(Read("turntable.csv", title, Enumerable.Range(0, 100).Select(i => Row(i * 0.02f))));
            player.PlayPlatform = false;
            Assert.False(player.IsPlatformSelected);
            await player.PlayAsync();
            await WaitUntil(() => player.Index >= 40, what: "frame 40");

            // While paused, neither the index nor the turntable target may move, even as ten more
            // platform status frames arrive to prove time has passed.
            player.Pause();
            Assert.False(player.IsPlaying);
            var paused = player.Index;
            var target = turntable.TargetValue;
            var frames = motion.ReceiveCount;
            await WaitUntil(() => motion.ReceiveCount > frames + 10, what: "status frames while paused");
            Assert.Equal(paused, player.Index);
            Assert.Equal(target, turntable.TargetValue);

            await player.PlayAsync();
            await WaitUntil(() => player.Index > paused + 5, what: "the play to go on");
            // Unlike Pause, Stop rewinds the index to 0.
            player.Stop();
            Assert.False(player.IsPlaying);
            Assert.Equal(0, player.Index);

            player.Loop = true;
            Assert.True(player.Loop);
            await player.PlayAsync();
            var previous = 0;
            var wrapped = false;
            // A wrap is an index that drops below its previous sample; passing frame 5 afterwards
            // shows play went on after starting over.
            await WaitUntil(() =>
            {
                var index = player.Index;
                wrapped |= index < previous;
                previous = index;
                return wrapped && index > 5;
            }, what: "the loop to start over");
            Assert.True(player.IsPlaying);
            player.Stop();
        }
        finally
        {
            turntable.PowerOff();
            turntable.IsEnable = false;
        }
    }

    [Fact]
    public void TheSpacedColumnNamesOfFunctionsExtAreReadBack()
    {
        // Headers with spaces are read like the unspaced ones: the strokes select StrokePercent
        // mode, and "External IO Y1" fills the first of four outputs while the other three stay
        // null.
        var script = Read("spaced.csv", "Stroke 1,Stroke 2,Stroke 3,Stroke 4,Stroke 5,Stroke 6,External IO Y1", ["10,10,10,10,10,10,1"]);
        Assert.Equal(MotionModes.StrokePercent, script.MotionMode);
        Assert.Equal([true, null, null, null], script.Items[0].Y);
    }

    [Fact]
    public async Task PoseAndStrokeScriptsConvertThroughThePlatformsKinematics()
    {
        using var motion = await emulator.ConnectAsync();
        // A two-frame pose script built in memory, with turntable values 3 and 7.
        var pose = new global::MotionHost.Script.Script
        {
            MotionMode = MotionModes.Pose,
            Items = [new ScriptItem([0, 0, 0, 0, 0, 0], new bool?[4], 3), new ScriptItem([4, -3, 2, 10, -20, 60], new bool?[4], 7)],
        };

        // The conversion returns a new script: the input keeps its Pose mode, and turntable values
        // pass through unchanged.
        var strokes = ScriptConverter.PoseToStrokePercent(motion, pose);
        Assert.Equal(MotionModes.StrokePercent, strokes.MotionMode);
        Assert.Equal(MotionModes.Pose, pose.MotionMode);
        Assert.Equal([3f, 7], strokes.Items.Select(i => i.Turntable));
        // At the zero pose all six actuators stand at the same stroke, between the ends.
        Assert.All(strokes.Items[0].Values, v => Assert.Equal(strokes.Items[0].Values[0], v, 2));
        Assert.InRange(strokes.Items[0].Values[0], 1f, 99f);
        var frame = new float[6];
        // The per-frame converter must give exactly the values the whole-script conversion gave
        // for the same frame.
        Assert.True(ScriptConverter.TryPoseFrameToStrokePercent(motion, pose.Items[1], frame));
        Assert.Equal(strokes.Items[1].Values, frame);

        // Converting back returns the zero pose within 0.1 on every axis.
        var back = ScriptConverter.StrokePercentToPose(motion, strokes);
        Assert.Equal(MotionModes.Pose, back.MotionMode);
        Assert.All(back.Items[0].Values, v => Assert.Equal(0f, v, 1));
    }
}

public class PoseSmootherTests
{
    [Fact]
    public void TheSmootherEasesIntoAStepKeepsItsSpeedLimitAndSettlesOnTheTarget()
    {
        // A one-unit acceleration ramp, with a maximum speed of 10 and a maximum acceleration of
        // 100 on every axis.
        var paras = new PoseSmoothParams { AccRampTime = 1 };
        Array.Fill(paras.MaxV, 10f);
        Array.Fill(paras.MaxA, 100f);
        var smoother = new PoseSmoother(paras);
        // An unknown start counts as 0.
        smoother.Reset([float.NaN, 0, 0, 0, 0, 0]);
        // The ramp request is what makes acceleration start from zero, which keeps the first
        // output near 0.
        smoother.RequestAccRamp();

        var output = new float[6];
        var positions = new List<float>();
        for (var i = 0; i < 400; i++)
        {
            // The same target of 20 on the first axis is fed 400 times.
            smoother.Update([20, 0, 0, 0, 0, 0], output);
            positions.Add(output[0]);
        }

        // Acceleration grows from zero, so the first step is tiny; no step beats 10/s.
        Assert.InRange(positions[0], 0f, 1e-3f);
        var steps = positions.Zip(positions.Skip(1), (a, b) => b - a).ToList();
        // Every step lies between about 0 and 10 × Dt, with a tolerance of 1e-4: no step backwards
        // and no step above the speed limit.
        Assert.All(steps, d => Assert.InRange(d, -1e-4f, 10f * PoseSmoother.Dt + 1e-4f));
        Assert.Equal(20f, positions[^1], 2);
        // The other axes have targets of 0 and never move off them.
        Assert.All(output.Skip(1), v => Assert.Equal(0f, v));
    }
}
