/*
 * Checks the rules that decide whether motion may start, which packets get through a blocking
 * interlock, and when device writes are allowed. It then checks a MotionBase whose outgoing
 * packets are captured in a list instead of being sent over UDP. The theories list each state and
 * target pairing with its expected answer. The last test drives a small interlock double through
 * blocking and release and counts the packets that reach the send hook.
 */
using MotionHost.Core;
using MotionHost.Core.DataStruct;
using MotionHost.Core.Enums;

namespace MotionHost.Tests.Core;

public class PolicyTests
{
    [Theory]
    [InlineData(MotionStartTarget.Neutral, eState.STATE_PoweredUp, true)]
    [InlineData(MotionStartTarget.Neutral, eState.STATE_Origin, true)]
    [InlineData(MotionStartTarget.Neutral, eState.STATE_Running, true)]
    [InlineData(MotionStartTarget.Neutral, eState.STATE_OFF, false)]
    [InlineData(MotionStartTarget.Neutral, eState.STATE_ActuatorFollowUp, false)]
    [InlineData(MotionStartTarget.FollowUp, eState.STATE_Origin, true)]
    [InlineData(MotionStartTarget.FollowUp, eState.STATE_ActuatorFollowUp, true)]
    [InlineData(MotionStartTarget.FollowUp, eState.STATE_Neutral, false)]
    [InlineData(MotionStartTarget.Origin, eState.STATE_Neutral, true)]
    [InlineData(MotionStartTarget.Origin, eState.STATE_ActuatorFollowUp, true)]
    [InlineData(MotionStartTarget.Origin, eState.STATE_Fault, false)]
    [InlineData(MotionStartTarget.Origin, eState.STATE_PoweringUp, false)]
    public void StartTargetsAreReachableOnlyFromTheirStates(MotionStartTarget target, eState state, bool reachable)
    {
        // Each row checks two things: the reachability answer, and that a missing blocked-reason
        // key means the same thing.
        Assert.Equal(reachable, MotionStartPolicy.IsReachable(target, state));
        // Servo toggling is reported as supported here, so that an OFF platform gets no special
        // reason that would differ from plain reachability.
        Assert.Equal(reachable, MotionStartPolicy.GetBlockedReasonKey(target, state, supportsServoToggle: true) is null);
    }

    [Theory]
    [InlineData(MotionStartTarget.Neutral, eState.STATE_OFF, true, "LangResStartBlockedOff")]
    [InlineData(MotionStartTarget.Neutral, eState.STATE_OFF, false, "LangResStartBlockedState")]
    [InlineData(MotionStartTarget.Neutral, eState.STATE_Emergency, true, "LangResStartBlockedEmergency")]
    [InlineData(MotionStartTarget.Neutral, eState.STATE_Maintenance, true, "LangResStartBlockedMaintenance")]
    [InlineData(MotionStartTarget.Neutral, eState.STATE_ActuatorFollowUp, true, "LangResStartBlockedFollowUp")]
    [InlineData(MotionStartTarget.FollowUp, eState.STATE_Neutral, true, "LangResStartBlockedNeedOrigin")]
    public void ABlockedStartSaysWhy(MotionStartTarget target, eState state, bool servoToggle, string key)
    {
        // The OFF rows differ only in servo toggle support: with it, the reason is the
        // OFF-specific key, and without it, the generic state key.
        Assert.Equal(key, MotionStartPolicy.GetBlockedReasonKey(target, state, servoToggle));
    }

    [Theory]
    [InlineData(eCommandWord.COMMAND_Heartbeat, eMessageID.DOF_CommandData, 0, true)]
    [InlineData(eCommandWord.COMMAND_Run, eMessageID.Sine, 0, true)]
    [InlineData(eCommandWord.COMMAND_Run, eMessageID.PTP, 0x80, true)]
    [InlineData(eCommandWord.COMMAND_Run, eMessageID.Playback_CommandData, 0x8000, true)]
    [InlineData(eCommandWord.COMMAND_Run, eMessageID.Sine, 1, false)]
    [InlineData(eCommandWord.COMMAND_Run, eMessageID.DOF_CommandData, 0, false)]
    [InlineData(eCommandWord.COMMAND_Neutral, eMessageID.DOF_CommandData, 0, false)]
    public void AnInterlockLetsOnlyStopAndServicePacketsThrough(eCommandWord command, eMessageID message, ushort subCmd, bool allowed)
    {
        var h2m = new HostToMotion { CommandWord = command, MessageID = message, SubCmd = subCmd };
        // Run counts as allowed only with a Sine, PTP or Playback message and the listed
        // sub-commands; Run with DOF data, or a Sine with sub-command 1, is held back.
        Assert.Equal(allowed, MotionInterlockPolicy.IsAllowedWhileBlocked(in h2m));
    }

    [Fact]
    public void WritesGoOnlyToAPlatformAtRest()
    {
        // An emulator is subject to the write policy and an STM32 controller is not; writes pass
        // in OFF and Origin but not in Running or Neutral.
        Assert.True(DeviceWritePolicy.AppliesTo(MotionControllerTypes.Emulator));
        Assert.False(DeviceWritePolicy.AppliesTo(MotionControllerTypes.STM32));
        Assert.True(DeviceWritePolicy.IsWriteAllowed(eState.STATE_OFF));
        Assert.True(DeviceWritePolicy.IsWriteAllowed(eState.STATE_Origin));
        Assert.False(DeviceWritePolicy.IsWriteAllowed(eState.STATE_Running));
        Assert.False(DeviceWritePolicy.IsWriteAllowed(eState.STATE_Neutral));
    }

    /// <summary>
    /// Interlock double: Set updates IsBlocking before raising the event, so listeners read the new
    /// value.
    /// </summary>
    private sealed class Interlock : IMotionInterlock
    {
        public bool IsBlocking { get; private set; }
        public string Reason => "seat open";
        public event EventHandler? IsBlockingChanged;
        public void Set(bool blocking) { IsBlocking = blocking; IsBlockingChanged?.Invoke(this, EventArgs.Empty); }
    }

    [Fact]
    public void ABlockingInterlockHoldsMotionPacketsAndReleasesThem()
    {
        // The connection, status validity and Neutral state are forced, so that the interlock is
        // the only thing blocking a start.
        using var motion = new MotionBase();
        var sent = new List<HostToMotion>();
        motion.Test_OnUdpSend = sent.Add;
        motion.Test_SetIsConnected(true);
        motion.Test_SetIsStatusWordValid(true);
        motion.Test_SetStatusWord(eState.STATE_Neutral);
        var interlock = new Interlock();
        motion.AddInterlock(interlock);

        interlock.Set(true);
        Assert.True(motion.IsMotionBlocked);
        Assert.Equal("LangResStartBlockedInterlock", motion.GetStartBlockedReason(MotionStartTarget.Neutral));
        Assert.Equal("seat open", motion.MotionBlockReason);
        // While blocked, Run must not reach the hook, but SineStop does, so exactly one Sine
        // packet is recorded.
        motion.Run();
        motion.SineStop();
        Assert.Equal([eMessageID.Sine], sent.Select(h => h.MessageID));

        // Releasing the interlock clears the start reason; after one more Run the list holds just
        // two packets, the stop and a single Run.
        interlock.Set(false);
        Assert.Null(motion.GetStartBlockedReason(MotionStartTarget.Neutral));
        motion.Run();
        Assert.Equal(eCommandWord.COMMAND_Run, sent[^1].CommandWord);
        Assert.Equal(2, sent.Count);
    }
}
