/*
 * Runs MotionBase's motion commands against the shared emulated platform and checks the status
 * read back. Each test opens its own MotionBase through ConnectAsync, which also waits for the
 * first status frame. It then moves the platform to the state it needs with the Platform helpers,
 * issues commands, and polls with WaitUntil, Holds, PoseReached and Frames. Each helper returns
 * early when the platform is already there and otherwise runs the helper for the state before it.
 * DeclarationOrder sorts the tests, and the PlatformLeftOff class fixture drives the platform to
 * OFF after the last one.
 */
using System.Collections.Concurrent;
using Emulator;
using Emulator.Parameters.Dofs;
using MotionHost.Core;
using MotionHost.Core.DataStruct;
using MotionHost.Core.Enums;
using MotionHost.Core.Integration;
using Xunit.Abstractions;
using Xunit.Sdk;
using static MotionHost.Tests.TestEnvironment;
using static MotionHost.Tests.ViewModels.MovementCards;

namespace MotionHost.Tests.Emulator;

/// <summary>
/// MotionBase's motion commands against the emulated platform: each test drives the public command
/// and checks the status the host then reads back. Every test brings the shared platform to the
/// state it needs; they run in the order written only so that the platform goes up and down as
/// seldom as possible.
/// </summary>
[Collection(nameof(EmulatorCollection))]
[TestCaseOrderer("MotionHost.Tests.Emulator.DeclarationOrder", "MotionHost.Tests")]
public class MotionCommandTests(EmulatorHost emulator) : IClassFixture<MotionCommandTests.PlatformLeftOff>
{
    [Fact]
    public async Task MoveAndPoseJogReachThePoseAndTargetsBeyondTheLimitsAreClamped()
    {
        using var motion = await ConnectAsync();
        // Passing DOF accepts a platform already running in DOF mode, so Move continues from
        // whatever pose an earlier test left.
        await Platform.ToRunning(motion, eSubState.DOF);

        // Arguments follow the DOF order roll, pitch, yaw, surge, sway, heave, the order
        // PoseReached's array uses.
        motion.Move(4, -3, 2, 20, -15, 10);
        await PoseReached(motion, [4, -3, 2, 20, -15, 10]);
        Assert.Equal(eSubState.DOF, motion.MotionState);

        // The emulator clamps each axis to its limits: 20° for the angles, 300 mm for surge.
        motion.Move(30, 0, -25, 350, 0, 0);
        // Traced: roll 30 becomes 20, yaw -25 becomes -20, surge 350 becomes 300; the zero axes
        // stay 0.
        await PoseReached(motion, [20, 0, -20, 300, 0, 0]);

        // The jog starts from its own zero offsets and adds 10°/s × 10 ms per frame while held.
        var cp = new CommandParameters();
        // At 10°/s and 10 ms frames the roll grows about 0.1° per frame, so it passes 1° after
        // roughly ten frames.
        cp.Vel[0] = 10;
        motion.JogPositiveDown(0, cp);
        // Surge (DOFs[3]) near 0 shows the jog dropped the 300 mm surge of the Move above instead
        // of adding to it.
        await WaitUntil(() => motion.DOFs[0].ActualValue is > 1 and < 10 && MathF.Abs(motion.DOFs[3].ActualValue) < 0.05f, what: "the roll jog");
        motion.JogPositiveUp();
        // Once released, Holds checks the roll stops changing.
        await Holds(motion, () => motion.DOFs[0].ActualValue);
    }

    [Fact]
    public async Task StepStartJumpsToTheTargetWithinOneFrame()
    {
        using var motion = await ConnectAsync();
        await Platform.ToRunning(motion, eSubState.DOF);
        // Heave is DOFs[5]; the step target is chosen from this start.
        var start = motion.DOFs[5].ActualValue;
        var heaves = new ConcurrentQueue<float>();
        // Records the heave of every frame received while the step runs.
        motion.M2HReceived += (_, _) => heaves.Enqueue(motion.DOFs[5].ActualValue);

        var cp = new CommandParameters();
        // A target at least 20 away: a start of 25 steps to -40, a start of 0 steps to 40.
        cp.Pos[5] = start > 20 ? -40 : 40;
        motion.StepStart(cp);
        await PoseReached(motion, [0, 0, 0, 0, 0, cp.Pos[5]]);

        // Every frame sits within 0.05 of the start or of the target; a value in between would
        // mean a ramp, not a step.
        Assert.All(heaves, h => Assert.True(MathF.Abs(h - start) < 0.05f || MathF.Abs(h - cp.Pos[5]) < 0.05f, $"heave {h} between the levels"));
    }

    [Fact]
    public async Task PtpReachesItsTargetAndAnAbortStopsItOnTheWay()
    {
        using var motion = await ConnectAsync();
        await Platform.ToRunning(motion);
        var subStates = new ConcurrentQueue<eSubState>();
        // Logging each frame's substate lets the wait below require that PTP_MOVING was seen
        // before PTP_REACHED.
        motion.M2HReceived += (_, _) => subStates.Enqueue(motion.MotionState);

        var cp = new CommandParameters();
        // Roll to 6° at 10°/s and heave to 30 at 50 per second.
        cp.Pos[0] = 6; cp.Vel[0] = 10;
        cp.Pos[5] = 30; cp.Vel[5] = 50;
        motion.PtpStart(cp);
        await WaitUntil(() => subStates.Contains(eSubState.PTP_MOVING) && motion.MotionState == eSubState.PTP_REACHED, what: "PTP reached");
        await PoseReached(motion, [6, 0, 0, 0, 0, 30]);

        cp = new CommandParameters();
        // Roll back to -6° at only 3°/s, about 4 s from 6°, which leaves time to catch the move on
        // its way.
        cp.Pos[0] = -6; cp.Vel[0] = 3;
        cp.Pos[5] = 30; cp.Vel[5] = 50;
        motion.PtpStart(cp);
        // The stop is sent only after the roll has passed below 4°.
        await WaitUntil(() => motion.MotionState == eSubState.PTP_MOVING && motion.DOFs[0].ActualValue < 4, what: "the PTP move on its way");
        motion.PtpStop();
        await WaitUntil(() => motion.MotionState == eSubState.PTP_STOPPED, what: "PTP stopped");
        var held = await Holds(motion, () => motion.DOFs[0].ActualValue);
        // Held between -5 and 4: it stopped after passing 4° and well short of the -6° target.
        Assert.InRange(held, -5, 4);
    }

    [Fact]
    public async Task SineAndActuatorSineSwingWhileMovingAndSettleAfterTheStop()
    {
        using var motion = await ConnectAsync();
        await Platform.ToRunning(motion);

        var cp = new CommandParameters();
        // Pitch (axis 1) swings ±4° at 1 Hz.
        cp.Amp[1] = 4; cp.Freq[1] = 1;
        motion.SineStart(cp);
        await WaitUntil(() => motion.MotionState == eSubState.SINE_MOVING && MathF.Abs(motion.DOFs[1].ActualValue) > 0.3f, what: "the pitch sine");
        motion.SineStop();
        // The amplitude ramps down over 5 s, then the sine is idle at zero.
        await WaitUntil(() => motion.MotionState == eSubState.SINE, 8_000, "the sine to settle");
        Assert.Equal(0, motion.DOFs[1].ActualValue, 0.01f);

        // The substate is now SINE, neither IDLE nor the default mode, so ToRunning passes through
        // Neutral and a new Run.
        await Platform.ToRunning(motion);
        // Strokes at neutral, the reference the actuator sine swings around.
        var neutral = NeutralStrokes(motion);
        cp = new CommandParameters();
        // Actuator 0 swings with amplitude 20 at 1 Hz.
        cp.Amp[0] = 20; cp.Freq[0] = 1;
        motion.ActuatorSineStart(cp);
        await WaitUntil(() => motion.MotionState == eSubState.ACTUATOR_SINE_moving && MathF.Abs(motion.Actuators[0].Stroke - neutral[0]) > 2, what: "the stroke 1 sine");
        // The other five strokes stay within 0.05 of neutral while stroke 1 swings.
        Assert.All(Enumerable.Range(1, 5), i => Assert.Equal(neutral[i], motion.Actuators[i].Stroke, 0.05f));
        motion.ActuatorSineStop();
        await WaitUntil(() => motion.MotionState == eSubState.ACTUATOR_SINE, 8_000, "the actuator sine to settle");
        // After the stop, stroke 1 returns to its neutral length.
        Assert.Equal(neutral[0], motion.Actuators[0].Stroke, 0.05f);
    }

    [Fact]
    public async Task ActuatorJogMovesOnlyTheJoggedStroke()
    {
        using var motion = await ConnectAsync();
        await Platform.ToRunning(motion);
        var neutral = NeutralStrokes(motion);

        // The jog offsets count from the neutral strokes.
        var cp = new CommandParameters();
        // Velocity 20 for actuator index 2, the third stroke.
        cp.Vel[2] = 20;
        motion.ActuatorJogPositiveDown(2, cp);
        await WaitUntil(() => motion.Actuators[2].Stroke > neutral[2] + 2, what: "stroke 3 to lengthen");
        motion.ActuatorJogPositiveUp();
        await Holds(motion, () => motion.Actuators[2].Stroke);

        // An actuator jog leaves the platform in the ActuatorPos substate.
        Assert.Equal(eSubState.ActuatorPos, motion.MotionState);
        var after = Strokes(motion);
        // All five strokes but the jogged one stay within 0.05 of neutral.
        foreach (var i in new[] { 0, 1, 3, 4, 5 }) Assert.Equal(neutral[i], after[i], 0.05f);
    }

    [Fact]
    public async Task DevicePlaybackPlaysPausesStopsAndReportsAMissingFile()
    {
        // File 3 on the device: a header, then 150 rows (1.5 s) that roll from 0 to 3°.
        var file = Path.Combine(JsonStorage.DefaultStorageDirectory, "3.csv");
        // Row i rolls i × 0.02°, so row 150 reaches 3°, the value checked once playback has
        // finished.
        File.WriteAllLines(file, ["roll,pitch,yaw,surge,sway,heave", .. Enumerable.Range(1, 150).Select(i => $"{i * 0.02f},0,0,0,0,0")]);
        try
        {
            using var motion = await ConnectAsync();
            await Platform.ToRunning(motion);

            // The number is the device file index, the 3 of 3.csv.
            motion.AutonomousPlaybackStart(3);
            await WaitUntil(() => motion.IsAutonomousPlaybackRunning && motion.DOFs[0].ActualValue > 0.5f, what: "playing");
            motion.AutonomousPlaybackPause();
            await WaitUntil(() => motion.MotionState == eSubState.PLAYBACK_PAUSED, what: "paused");
            // The value held while paused is the baseline for the resume check.
            var paused = await Holds(motion, () => motion.DOFs[0].ActualValue);
            // Starting the same index while paused resumes it, shown by roll rising more than 0.1°
            // past the paused value.
            motion.AutonomousPlaybackStart(3);
            await WaitUntil(() => motion.MotionState == eSubState.PLAYBACK_PLAYING && motion.DOFs[0].ActualValue > paused + 0.1f, what: "resumed");
            motion.AutonomousPlaybackStop();
            await WaitUntil(() => motion.MotionState == eSubState.PLAYBACK_STOPPED, what: "stopped");
            // Once stopped, the host lets the file index change.
            Assert.True(motion.CanChangeFileIndex);

            motion.AutonomousPlaybackStart(3);
            await WaitUntil(() => motion.MotionState == eSubState.PLAYBACK_FINISHED, what: "finished");
            // The last row's 3° is the pose left at the end.
            Assert.Equal(3, motion.DOFs[0].ActualValue, 0.05f);

            // From the end, a start stops the finished playback first.
            motion.AutonomousPlaybackStart(99);
            // Index 99 has no file, so the device reports PLAYBACK_ERROR with the OpenFileFailed
            // warning.
            await WaitUntil(() => motion.MotionState == eSubState.PLAYBACK_ERROR, what: "the missing file");
            Assert.Equal((uint)WarningCodes.OpenFileFailed, motion.WarningCode);
            Assert.True(motion.CanStopAutonomousPlayback);
            motion.AutonomousPlaybackStop();
            // Stopping the failed playback clears the warning code as well.
            await WaitUntil(() => motion.MotionState == eSubState.PLAYBACK_STOPPED && motion.WarningCode == 0, what: "the error stopped");
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public async Task AnInterlockBlocksAStartAndTheMotionUntilReleased()
    {
        using var motion = await ConnectAsync();
        await Platform.ToNeutral(motion);
        var interlock = new Interlock();
        motion.AddInterlock(interlock);
        var mustStop = 0;
        // Counts how often the host asks the output to stop.
        motion.MotionOutputMustStop += (_, _) => mustStop++;

        // Set raises IsBlockingChanged so MotionBase learns of the change at once rather than on a
        // later poll.
        interlock.Set(true);
        await motion.RunAndWait();
        // A blocked start reports the interlock's resource key as the start reason and the
        // interlock's own text as the motion block reason.
        Assert.Equal(("LangResStartBlockedInterlock", Interlock.Why), (motion.GetStartBlockedReason(MotionStartTarget.Neutral), motion.MotionBlockReason));
        // Twenty frames later the platform is still in Neutral, so no run command went out.
        await Frames(motion, 20);
        Assert.Equal(eState.STATE_Neutral, motion.StatusWord);

        interlock.Set(false);
        await motion.RunAndWait();
        Assert.Equal(eState.STATE_Running, motion.StatusWord);

        // Engaged while running: the output must stop and motion packets are held back.
        interlock.Set(true);
        // Engaging while running raises MotionOutputMustStop exactly once.
        Assert.Equal(1, mustStop);
        var last = motion.LastCommandId;
        // A held-back Move returns the previous command id unchanged; once released, a new id
        // shows the packet went out.
        Assert.Equal(last, motion.Move(2, 0, 0, 0, 0, 0));
        interlock.Set(false);
        Assert.NotEqual(last, motion.Move(2, 0, 0, 0, 0, 0));
        await PoseReached(motion, [2, 0, 0, 0, 0, 0]);
    }

    [Fact]
    public async Task TheHeadlessSessionRunsStreamsPosesAndReadsTheStatus()
    {
        using var session = new MotionHostSession();
        var ip = IPAddressSettings.Default;
        // The headless session connects with the same addresses and TFTP port as a MotionBase
        // would.
        Assert.Equal(MotionError.Ok, session.Connect(ip.HostIp, ip.HostPort, ip.BaseIp, ip.BasePort, (int)MotionControllerTypes.Emulator, emulator.TftpPort, false));
        MotionStatus status = default;
        await WaitUntil(() => { session.GetStatus(out status); return status.IsConnected; }, 15_000, "the session link");
        // The first queued event is Connected.
        Assert.True(session.TryDequeueEvent(out var ev) && ev == MotionSessionEvent.Connected);

        // One status frame lets the Platform helpers read a real StatusWord.
        await Frames(session.MotionBase, 1);
        await Platform.ToNeutral(session.MotionBase);
        Assert.Equal(MotionError.Ok, session.Run());
        await WaitUntil(() => { session.GetStatus(out status); return status.StatusWord == eState.STATE_Running; }, what: "running");
        Assert.Equal(MotionError.Ok, session.GetLimits(out var limits));
        // The session's heave maximum is the device's MaxHeave setting.
        Assert.Equal(GeneralParasSettings.Default.MaxHeave, limits.Max.Heave);

        // Heave 240 is inside the emulator's limits but beyond the device's MaxHeave: the session clamps it.
        Assert.Equal(MotionError.Ok, session.Move(2, 1, 0, 10, 0, 240));
        await WaitUntil(() =>
        {
            session.GetStatus(out status);
            return MathF.Abs(status.Actual.Roll - 2) < 0.05f && MathF.Abs(status.Actual.Heave - limits.Max.Heave) < 0.05f;
        }, what: "the streamed pose");
        // The streamed Move leaves the session streaming, owning the platform, with no stream
        // error, in the DOF substate.
        Assert.Equal((true, true, MotionError.Ok, eSubState.DOF), (status.IsStreaming, status.IsOwner, status.LastStreamError, status.MotionState));
        Assert.Equal(10, status.Actual.Surge, 0.05f);
        // Frames were counted and a nonzero serial was read back.
        Assert.True(status.RxCount > 0 && status.Serial != 0);

        Assert.Equal(MotionError.Ok, session.Disconnect());
        // Disconnect queues a Disconnected event.
        Assert.True(session.TryDequeueEvent(out ev) && ev == MotionSessionEvent.Disconnected);
    }

    [Fact]
    public async Task TheFreezeInputHoldsTheMotionAndEmergencyStopsIt()
    {
        using var motion = await ConnectAsync();
        await Platform.ToRunning(motion, eSubState.DOF);
        motion.Move(3, 0, 0, 0, 0, 0);
        await PoseReached(motion, [3, 0, 0, 0, 0, 0]);
        var frozen = 0;
        motion.Frozen += (_, _) => frozen++;

        try
        {
            // 0x02 sets only DI2, the freeze input.
            emulator.Platform.DigitalInputs = 0x02;
            await WaitUntil(() => motion.IsFrozen, what: "frozen");
            Assert.True(motion.DI2);
            Assert.True((motion.WarningCode & MotionBase.WarningMotionFrozen) != 0);
            Assert.Equal(1, frozen);
            // SineStart returns 0 while frozen, and the Move to 6° below leaves roll held at 3°.
            Assert.Equal(0u, motion.SineStart(new CommandParameters()));
            motion.Move(6, 0, 0, 0, 0, 0);
            Assert.Equal(3, await Holds(motion, () => motion.DOFs[0].ActualValue), 0.05f);
        }
        finally
        {
            // Cleared in finally so the shared emulator never stays frozen for later tests.
            emulator.Platform.DigitalInputs = 0;
        }
        // Released, the device waits for a new start command: Neutral brings it back.
        await WaitUntil(() => !motion.DI2, what: "the freeze input released");
        motion.Neutral();
        await WaitUntil(() => motion.StatusWord == eState.STATE_Neutral, what: "neutral after the freeze");

        await motion.RunAndWait();
        var cp = new CommandParameters();
        // Yaw to 8° at 4°/s, about 2 s, so the emergency below lands mid-move.
        cp.Pos[2] = 8; cp.Vel[2] = 4;
        motion.PtpStart(cp);
        await WaitUntil(() => motion.DOFs[2].ActualValue > 1, what: "the yaw move");
        motion.Emergency();
        await WaitUntil(() => motion.StatusWord == eState.STATE_Emergency, what: "emergency");
        var held = await Holds(motion, () => motion.DOFs[2].ActualValue);
        // Held between 1 and 7: the emergency stopped yaw after it passed 1° and before it reached
        // 8°.
        Assert.InRange(held, 1, 7);
        // A start is then refused with the emergency reason until the error is cleared.
        Assert.Equal("LangResStartBlockedEmergency", motion.GetStartBlockedReason(MotionStartTarget.Neutral));

        // ClearError is sent as a raw frame; clearing takes the platform to OFF.
        motion.UdpSend(new HostToMotion { CommandWord = eCommandWord.COMMAND_ClearError });
        await WaitUntil(() => motion.StatusWord == eState.STATE_OFF, what: "the error cleared");
    }

    [Fact]
    public async Task SelfCheckProbesEveryAxisAndEndsWhereAsked()
    {
        using var motion = await ConnectAsync();
        await Platform.ToNeutral(motion);
        // Small limits keep the open-loop waits of the probes short; roll and pitch, surge and sway
        // differ, so an axis driven to another's limits shows.
        (motion.MaxRoll, motion.MinRoll, motion.MaxPitch, motion.MinPitch, motion.MaxYaw, motion.MinYaw) = (1, -1, 2, -2, 1, -1);
        (motion.MaxSurge, motion.MinSurge, motion.MaxSway, motion.MinSway, motion.MaxHeave, motion.MinHeave) = (10, -10, 20, -20, 10, -10);
        var reached = new float[6];
        // Keeps each axis's largest absolute value over the whole check.
        motion.M2HReceived += (_, _) =>
        {
            for (var i = 0; i < 6; i++) reached[i] = MathF.Max(reached[i], MathF.Abs(motion.DOFs[i].ActualValue));
        };
        var completed = 0;
        var aborted = 0;
        motion.SelfCheckCompleted += (_, _) => completed++;
        motion.SelfCheckingAborted += (_, _) => aborted++;

        motion.SelfCheckingEndBehavior = SelfCheckingEndBehaviors.Neutral;
        var check = motion.SelfCheckAsync();
        // SelfCheckAsync has already set IsSelfChecking by the time it returns its task.
        Assert.True(motion.IsSelfChecking);
        Assert.Equal(0u, motion.Run());
        await check;
        // One completed check, no abort, and the platform ended in Neutral as
        // SelfCheckingEndBehavior asked.
        Assert.Equal((1, 0, eState.STATE_Neutral), (completed, aborted, motion.StatusWord));
        // Every axis moved more than 0.1, so each was probed.
        Assert.All(reached, r => Assert.True(r > 0.1f, $"an axis reached only {r}"));
        // Pairs each axis with its own limit (roll 1, pitch 2, yaw 1, surge 10, sway 20, heave
        // 10); roll reaching 2, pitch's limit, would fail the 5% margin.
        Assert.All(reached.Zip([1f, 2, 1, 10, 20, 10]), r => Assert.True(r.First <= r.Second * 1.05f, $"an axis went to {r.First}, past its limit {r.Second}"));

        // The second self-check ends in Origin and raises the completed counter to 2.
        await motion.SelfCheck2Async();
        Assert.Equal((2, 0, eState.STATE_Origin), (completed, aborted, motion.StatusWord));
        Assert.False(motion.IsSelfChecking);
    }

    [Fact]
    public async Task FollowUpSetsTheStrokesToThePercentsAskedAndDescendSettlesThem()
    {
        using var motion = await ConnectAsync();
        await Platform.ToOrigin(motion);

        await motion.FollowUpAndWait();
        Assert.Equal(eState.STATE_ActuatorFollowUp, motion.StatusWord);

        float[] percents = [20, 25, 30, 35, 40, 45];
        motion.FollowUp(percents[0], percents[1], percents[2], percents[3], percents[4], percents[5]);
        // Each stroke is its percent of MaxStroke: with a MaxStroke of 200, 20% gives 40.
        await WaitUntil(() => Enumerable.Range(0, 6).All(i => MathF.Abs(motion.Actuators[i].Stroke - percents[i] / 100 * motion.MaxStroke) < 0.05f),
            what: "the follow-up strokes");

        // Descend takes the legs back to the settled pose by way of ActuatorToSettled.
        await motion.DescendAndWait();
        Assert.Equal(eState.STATE_Origin, motion.StatusWord);
        // Every stroke is back at 0 once the platform is in Origin.
        Assert.All(Strokes(motion), s => Assert.Equal(0, s, 0.05f));
    }

    [Fact]
    public async Task MaintenanceJogsAnEnabledAxisAndIsLeftByRestartingTheController()
    {
        using var motion = await ConnectAsync();
        await Platform.ToPoweredUp(motion);

        Assert.True(motion.CanEnterMaintenanceMode);
        motion.EnterMaintenanceMode();
        await WaitUntil(() => motion.IsInMaintenance, what: "maintenance");
        var before = Strokes(motion);

        // A jog is refused until its axis is enabled; axis 1 is the second stroke.
        Assert.False(motion.MaintenanceJogDown(1, 1, 10));
        Assert.True(motion.SetMaintenanceEnable(1, true));
        Assert.True(motion.MaintenanceJogDown(1, 1, 10));
        await WaitUntil(() => motion.Actuators[1].Stroke > before[1] + 2, what: "stroke 2 to lengthen");
        motion.MaintenanceJogUp();
        await Holds(motion, () => motion.Actuators[1].Stroke);
        var after = Strokes(motion);
        // Only the enabled, jogged stroke moved.
        foreach (var i in new[] { 0, 2, 3, 4, 5 }) Assert.Equal(before[i], after[i], 0.05f);

        // The controller restarts: no status frames for 5 s, then it is back in power-off.
        motion.ExitMaintenanceMode();
        // The 20 s timeout covers the 5 s without frames plus reconnecting.
        await WaitUntil(() => motion.IsConnected && motion.StatusWord == eState.STATE_OFF, 20_000, "the restarted controller");
    }

    [Fact]
    public async Task TheSettingLinkReadsAndWritesSdoAndAppliesWashout()
    {
        using var motion = await ConnectAsync();
        var replies = new ConcurrentQueue<SDOMessage>();
        // Collects every SDO reply in arrival order.
        motion.SDO.MessageReceived += (_, m) => replies.Enqueue(m);

        motion.ReadSdo(3, 1, "6081");
        await WaitUntil(() => replies.Count == 1, what: "the first SDO read");
        motion.WriteSdo(3, 1, "6081", 2, 0x1234);
        await WaitUntil(() => replies.Count == 2, what: "the SDO write");
        // Right after the write's reply the host still refuses another write; it allows one again
        // after the next read.
        Assert.False(motion.SDO.CanWrite);
        motion.ReadSdo(3, 1, "6081");
        await WaitUntil(() => replies.Count == 3, what: "the second SDO read");

        // The second read reply differs from the first only where the written value now appears,
        // showing the write took effect.
        Assert.Equal(["43 60 81 01 00 00 00 00", "60 60 81 01 00 00 12 34", "43 60 81 01 00 00 12 34"], replies.Select(r => r.Msg));
        Assert.All(replies, r => Assert.Equal(3, r.Index));
        Assert.Equal(0x1234u, motion.SDO.DataOut);
        Assert.True(motion.SDO.CanWrite);

        // Mapped as traced below: kp_acc_x to KpSurge, kp_acc_z to KpHeave, hp_cutoff_acc to
        // AccHpCutoff, kp_tilt to both tilt gains, angVel_max to MaxAngularVel, kp_ang_y to
        // KpPitch; KpRoll stays 0.
        var washout = new WashoutParameters { kp_acc_x = 0.8f, kp_acc_z = 0.6f, hp_cutoff_acc = 2.5f, kp_tilt = 0.4f, angVel_max = 12, kp_ang_y = 0.9f };
        await motion.ApplyWashoutAsync(washout);
        await WaitUntil(() => emulator.Platform.Washout.KpSurge == 0.8f, what: "the washout parameters");
        var applied = emulator.Platform.Washout;
        Assert.Equal((0.6f, 2.5f, 0.4f, 0.4f, 12f, 0.9f, 0f), (applied.KpHeave, applied.AccHpCutoff, applied.KpTiltPitch, applied.KpTiltRoll, applied.MaxAngularVel, applied.KpPitch, applied.KpRoll));

        motion.Disconnect();
        // Applying washout without a link throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => motion.ApplyWashoutAsync(washout));
    }

    /// <summary>A connected MotionBase that has taken its first status frame.</summary>
    private async Task<MotionBase> ConnectAsync()
    {
        var motion = await emulator.ConnectAsync();
        // Waits for one frame so StatusWord holds the device's state before any helper tests it.
        await Frames(motion, 1);
        return motion;
    }

    private sealed class Interlock : IMotionInterlock
    {
        public const string Why = "cabin door open";
        public bool IsBlocking { get; private set; }
        /// <summary>
        /// Empty when not blocking, the interlock text otherwise.
        /// </summary>
        public string Reason => IsBlocking ? Why : "";
        public event EventHandler? IsBlockingChanged;

        public void Set(bool blocking)
        {
            IsBlocking = blocking;
            IsBlockingChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Leaves the platform powered off after these tests, where a test that starts with PowerOff
    /// expects it.
    /// </summary>
    public sealed class PlatformLeftOff(EmulatorHost emulator) : IAsyncLifetime
    {
        public Task InitializeAsync() => Task.CompletedTask;

        public async Task DisposeAsync()
        {
            // A new connection, since each test disposed its own MotionBase.
            using var motion = await emulator.ConnectAsync();
            await Frames(motion, 1);
            await Platform.ToOff(motion);
        }
    }

    /// <summary>
    /// Brings the shared emulated platform from whatever state the last test left to the one a test
    /// needs, through MotionBase's own commands.
    /// </summary>
    private static class Platform
    {
        public static async Task ToOff(MotionBase motion)
        {
            // Each helper returns at once when the platform is already in its state, so
            // consecutive tests skip needless moves.
            if (motion.StatusWord == eState.STATE_OFF) return;
            // Emergency stop is taken in every powered state, and clearing it powers off.
            motion.Emergency();
            await WaitUntil(() => motion.StatusWord == eState.STATE_Emergency, what: "emergency");
            motion.UdpSend(new HostToMotion { CommandWord = eCommandWord.COMMAND_ClearError });
            await WaitUntil(() => motion.StatusWord == eState.STATE_OFF, what: "OFF");
        }

        public static async Task ToPoweredUp(MotionBase motion)
        {
            if (motion.StatusWord == eState.STATE_PoweredUp) return;
            await ToOff(motion);
            motion.PowerUp();
            await WaitUntil(() => motion.StatusWord == eState.STATE_PoweredUp, what: "PoweredUp");
        }

        public static async Task ToNeutral(MotionBase motion)
        {
            // Powers up only when the policy says Neutral can't be reached from the current state.
            if (!MotionStartPolicy.IsReachable(MotionStartTarget.Neutral, motion.StatusWord)) await ToPoweredUp(motion);
            await motion.NeutralAndWait();
            Assert.Equal(eState.STATE_Neutral, motion.StatusWord);
        }

        /// <summary>Running with no motion chosen yet, or already in the motion <paramref name="mode"/>.</summary>
        public static async Task ToRunning(MotionBase motion, eSubState mode = eSubState.IDLE)
        {
            // IDLE or the requested mode both count as running; any other substate goes back
            // through Neutral and Run.
            if (motion.StatusWord == eState.STATE_Running && (motion.MotionState == eSubState.IDLE || motion.MotionState == mode)) return;
            await ToNeutral(motion);
            await motion.RunAndWait();
            Assert.Equal(eState.STATE_Running, motion.StatusWord);
        }

        public static async Task ToOrigin(MotionBase motion)
        {
            if (motion.StatusWord == eState.STATE_Origin) return;
            // ToPoweredUp powers off first when needed, then Descend takes the platform to Origin.
            await ToPoweredUp(motion);
            await motion.DescendAndWait();
            Assert.Equal(eState.STATE_Origin, motion.StatusWord);
        }
    }
}

/// <summary>Runs the tests of a class in the order they are written.</summary>
public sealed class DeclarationOrder : ITestCaseOrderer
{
    /// <summary>
    /// Sorts by each test method's metadata token, the order the class's summary calls the order
    /// they are written.
    /// </summary>
    public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase =>
        testCases.OrderBy(t => ((IReflectionMethodInfo)t.TestMethod.Method).MethodInfo.MetadataToken);
}
