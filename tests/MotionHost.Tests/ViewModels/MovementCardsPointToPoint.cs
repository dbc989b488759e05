/*
 * Checks the point-to-point card and the reversing sequence on the emulated platform, recording
 * the motion sub-state on every received status frame so that short-lived states are not missed.
 * The point-to-point test moves to a pose and has an out-of-range target refused with no command
 * sent. It then stops a move partway. The sequence test adds a pose, has an invalid pose refused
 * by name, then plays loop and ping-pong orders and compares the order in which poses are reached.
 */
using System.Collections.Concurrent;
using MotionHost.Core.Enums;
using MotionHost.Tests.Emulator;
using MotionHost.ViewModels.MovementCommands;
using Prism.Ioc;
using static MotionHost.Tests.TestEnvironment;
using static MotionHost.Tests.ViewModels.MovementCards;
using static MotionHost.Tests.ViewModels.ViewModelsHost;

namespace MotionHost.Tests.ViewModels;

/// <summary>The point-to-point card and the reversing sequence against the emulated platform.</summary>
[Collection(nameof(EmulatorCollection))]
public class MovementCardsPointToPoint(EmulatorHost emulator)
{
    [Fact]
    public async Task ThePointToPointCardMovesToThePoseAtItsSpeedsRefusesATargetOffLimitsAndStopsOnTheWay()
    {
        using var motion = await ConnectAsync(emulator);
        var p2p = CreateContainer(motion).Resolve<P2PViewModel>();
        await ToNeutralAsync(emulator, motion);
        // Filled from the M2HReceived handler and read by the test's waits; a ConcurrentQueue
        // allows both to use it together.
        var subStates = new ConcurrentQueue<eSubState>();
        motion.M2HReceived += (_, _) => subStates.Enqueue(motion.MotionState);

        (p2p.Pos0, p2p.Vel0, p2p.Pos5, p2p.Vel5) = (6, 10, 30, 50);
        Assert.True(p2p.PtpStartCommand.CanExecute());
        await p2p.PtpStartCommand.Execute();
        var frame = await Received(emulator, h => h.MessageID == eMessageID.PTP && h.SubCmd == 1, "the PTP target");
        // An axis that was not set is sent as 0, as Pitch shows.
        Assert.Equal((6f, 10f, 30f, 50f, 0f), (frame.Roll, frame.Var11, frame.Heave, frame.Var16, frame.Pitch));
        // PTP_MOVING must have been recorded at some frame and the state must now be PTP_REACHED,
        // so a jump straight to the target would not pass.
        await WaitUntil(() => subStates.Contains(eSubState.PTP_MOVING) && motion.MotionState == eSubState.PTP_REACHED, what: "PTP reached");
        await PoseReached(motion, [6, 0, 0, 0, 0, 30]);

        // A target beyond the platform's roll limit is refused with a message and nothing is sent.
        p2p.Pos0 = motion.MaxRoll + 1;
        // LastCommandId staying the same after the refusal proves nothing was sent.
        var last = motion.LastCommandId;
        await p2p.PtpStartCommand.Execute();
        var box = OpenMessageBoxes().Single();
        Assert.Equal("LangResInvalidOperation", box.Title);
        box.Click("LangResOK");
        Assert.Equal(last, motion.LastCommandId);

        // After a move the card goes by neutral before the next one; Stop holds the platform where it is.
        (p2p.Pos0, p2p.Vel0) = (-6, 3);
        // At speed 3 the move to -6 is slow enough to be caught past -1 and stopped before it
        // arrives.
        await p2p.PtpStartCommand.Execute();
        await WaitUntil(() => motion.MotionState == eSubState.PTP_MOVING && motion.DOFs[0].ActualValue < -1, what: "the PTP move on its way");
        p2p.PtpStopCommand.Execute();
        // SubCmd 128 marks the stop frame, against 1 for the start.
        await Received(emulator, h => h.MessageID == eMessageID.PTP && h.SubCmd == 128, "the PTP stop");
        await WaitUntil(() => motion.MotionState == eSubState.PTP_STOPPED, what: "PTP stopped");
        // Held between -5 and -1: past the check point but short of the -6 target.
        Assert.InRange(await Holds(motion, () => motion.DOFs[0].ActualValue), -5, -1);
    }

    [Fact]
    public async Task TheReversingSequencePlaysItsPosesInLoopOrPingPongOrderUntilStopped()
    {
        using var motion = await ConnectAsync(emulator);
        var sequence = CreateContainer(motion).Resolve<ReversingSequenceViewModel>();
        await ToNeutralAsync(emulator, motion);

        // A third pose goes in after the selected first one.
        sequence.AddPoseCommand.Execute();
        // The new pose, NameIndex 3, lands at position 1, after the selected first pose and before
        // pose 2.
        Assert.Equal([1, 3, 2], sequence.Poses.Select(p => p.NameIndex));
        Assert.Equal("LangResPose 3", sequence.Poses[1].Name);
        float[] rolls = [2, -2, 4];
        foreach (var (pose, roll) in sequence.Poses.Zip(rolls))
            (pose.Pos0, pose.Vel0, pose.DwellMs) = (roll, 20, 0);

        // Each pose is checked before anything moves; the message names the pose.
        sequence.Poses[1].Pos0 = motion.MaxRoll + 1;
        await sequence.StartCommand.Execute();
        var box = OpenMessageBoxes().Single();
        Assert.Equal("[LangResPose 3] LangResValueRangeTip", box.Message);
        box.Click("LangResOK");
        // The refusal leaves the sequence not running.
        Assert.False(sequence.IsRunning);
        sequence.Poses[1].Pos0 = -2;

        var reached = new ConcurrentQueue<float>();
        var previous = eSubState.IDLE;
        // Records roll, rounded to 0.1°, only on a PTP_MOVING to PTP_REACHED edge, so each arrival
        // counts once however many frames report it.
        motion.M2HReceived += (_, _) =>
        {
            if (previous == eSubState.PTP_MOVING && motion.MotionState == eSubState.PTP_REACHED)
                reached.Enqueue(MathF.Round(motion.DOFs[0].ActualValue, 1));
            previous = motion.MotionState;
        };

        Assert.Equal(SequenceOrder.Loop, sequence.Order);
        // Loop starts again from the first pose, so the fourth arrival is 2 once more.
        await PlayUntil([2, -2, 4, 2]);
        sequence.Order = SequenceOrder.PingPong;
        // Ping-pong turns back at the last pose, so -2 follows 4.
        await PlayUntil([2, -2, 4, -2]);

        // Starts the run without awaiting it and waits for enough arrivals, with 20_000 as the
        // wait limit. It then stops and awaits the run, so the end state is checked only after the
        // run is over.
        async Task PlayUntil(float[] order)
        {
            reached.Clear();
            var run = sequence.StartCommand.Execute();
            await WaitUntil(() => reached.Count >= order.Length, 20_000, "the poses in order");
            Assert.True(sequence.IsRunning);
            Assert.False(sequence.StartCommand.CanExecute() || sequence.AddPoseCommand.CanExecute());
            sequence.StopCommand.Execute();
            await run;
            // Only the first order.Length arrivals are compared, since more may come before the
            // stop takes effect.
            Assert.Equal(order, reached.Take(order.Length));
            Assert.False(sequence.IsRunning);
            Assert.DoesNotContain(sequence.Poses, p => p.IsCurrent);
            await Received(emulator, h => h.MessageID == eMessageID.PTP && h.SubCmd == 128, "the PTP stop");
        }
    }
}
