/*
 * Checks the host side of the link to an emulated platform: the device search replies, what
 * connecting reads from the emulator's parameter files, how status frames keep MotionBase in step,
 * how a silent link drops and recovers, and the power sequence through the state machine. Each
 * test gets the shared EmulatorHost through the primary constructor, connects its own MotionBase
 * and disposes it at the end. Where a test changes the emulator's settings or Platform state, a
 * finally block puts them back, so the next test in the collection starts from the same device.
 */
using Emulator.Parameters.Dofs;
using Emulator.Parameters.Turntable;
using MotionHost.Core;
using MotionHost.Core.Enums;
using static MotionHost.Tests.TestEnvironment;

namespace MotionHost.Tests.Emulator;

/// <summary>
/// Tests in this collection share one emulator and run one after another, since each one changes
/// its state.
/// </summary>
[Collection(nameof(EmulatorCollection))]
public class PlatformLinkTests(EmulatorHost emulator)
{
    [Fact]
    public async Task TheDeviceSearchFindsThePlatformAndTheTurntable()
    {
        using var searcher = new MultiChannelMotionControllerSearcher();
        var found = new List<SearchedReceiptDeviceConnectionInfo>();
        // The handler may run on the searcher's thread, so the list is locked here and in the wait
        // predicate below.
        searcher.FoundOneMotionController += (_, r) => { lock (found) found.Add(r); };

        searcher.Search();
        // Waits up to 5 seconds for a reply of device type 7, the one checked against the
        // turntable settings below.
        await WaitUntil(() => { lock (found) return found.Any(r => r.DeviceType == 7); }, 5_000, "search replies");

        var platform = found.First(r => r.DeviceType == 0);
        var ip = IPAddressSettings.Default;
        // Compared as one tuple, so a mismatch shows all five addresses and ports at once.
        Assert.Equal((ip.BaseIp, ip.BasePort, ip.HostIp, ip.HostPort, emulator.TftpPort),
            (platform.MotionBaseIP, platform.MotionBasePort, platform.HostIP, platform.HostPort, platform.TFTPPort));
        Assert.Equal(MotionControllerTypes.Emulator, platform.MotionControllerType);
        var turntable = found.First(r => r.DeviceType == 7);
        Assert.Equal(TurntableIPAddressSettings.Default.BaseIp, turntable.MotionBaseIP);
    }

    [Fact]
    public async Task ConnectingReadsTheParameterFilesAndDisconnectingEndsTheSession()
    {
        // The emulator's GeneralParas.json has MinPitch and MinSurge but no MinRoll: its own lower limits reach the host.
        var paras = GeneralParasSettings.Default;
        var (minPitch, minSurge) = (paras.MinPitch, paras.MinSurge);
        (paras.MinPitch, paras.MinSurge) = (-15, -123);
        // Saved before connecting so the emulator serves the changed limits; the finally block
        // restores and saves the originals even when the connect throws.
        paras.Save();
        MotionBase motion;
        try { motion = await emulator.ConnectAsync(); }
        finally
        {
            (paras.MinPitch, paras.MinSurge) = (minPitch, minSurge);
            paras.Save();
        }
        using var _ = motion;

        Assert.Equal(InfoSettings.Default.Version, motion.Version);
        Assert.Equal(paras.SN, motion.SerialNumber.ToString());
        Assert.Equal(paras.MaxRoll, motion.MaxRoll);
        // MinRoll, absent from the file, comes out as the negated MaxRoll: a MaxRoll of 20 gives
        // -20.
        Assert.Equal((-15f, -123f, -paras.MaxRoll), (motion.MinPitch, motion.MinSurge, motion.MinRoll));
        Assert.Equal(HardwareSettings.Default.stroke, motion.MaxStroke);
        Assert.True(motion.StructureData.IsInitialized);
        Assert.NotEmpty(motion.FaultCodeTable.Entries);
        Assert.Contains(motion.WarningCodeTable.Entries, e => e.Code == MotionBase.WarningMotionFrozen);

        // After Disconnect the receive count must stay unchanged for 200 ms, so no frame is taken
        // after the session ends.
        motion.Disconnect();
        Assert.False(motion.IsConnected);
        var received = motion.ReceiveCount;
        await Task.Delay(200);
        Assert.Equal(received, motion.ReceiveCount);
    }

    [Fact]
    public async Task StatusFramesKeepTheHostCurrentAndASilentLinkIsLost()
    {
        using var motion = await emulator.ConnectAsync();
        var frames = motion.ReceiveCount;
        // More than 20 new frames ensure the host has read the emulator's current status before it
        // is compared.
        await WaitUntil(() => motion.ReceiveCount > frames + 20, what: "status frames");

        Assert.Equal(emulator.Platform.StatusWord, motion.StatusWord);
        Assert.True(motion.IsStatusWordValid);
        Assert.Equal(emulator.Platform.SubState, motion.MotionState);
        Assert.True(motion.PacketCount > 0);
        // The device echoes the id of the last command it took.
        var id = motion.PowerUp();
        await WaitUntil(() => motion.LastMessageId == id, what: "the command echo");

        // With the emulator sending nothing, the host has up to 6 seconds to declare the link lost
        // and log a Disconnected event.
        emulator.Platform.CanSendMsg = false;
        try
        {
            await WaitUntil(() => !motion.IsConnected, 6_000, "the link to drop");
            Assert.Contains(motion.LinkEvents.Snapshot(), e => e.Kind == MotionHost.Core.Diagnostics.LinkEventKind.Disconnected);
        }
        finally
        {
            // Restored even if an assertion fails, so the emulator talks again for the reconnect
            // and for later tests.
            emulator.Platform.CanSendMsg = true;
        }
        // Reconnecting may take up to 15 seconds.
        await WaitUntil(() => motion.IsConnected, 15_000, "the link to come back");
    }

    [Fact]
    public async Task ThePowerSequenceWalksTheStateMachine()
    {
        // Switched off before connecting so the sequence starts from OFF.
        await emulator.PlatformOffAsync();
        using var motion = await emulator.ConnectAsync();
        await WaitUntil(() => motion.StatusWord == eState.STATE_OFF, what: "OFF");

        // Neutral is not reachable from OFF: the wait gives up at once and says why.
        await motion.NeutralAndWait().WaitAsync(TimeSpan.FromSeconds(2));
        Assert.Equal(eState.STATE_OFF, motion.StatusWord);
        // The reason comes back as a resource key, not as translated text.
        Assert.Equal("LangResStartBlockedOff", motion.GetStartBlockedReason(MotionStartTarget.Neutral));

        motion.PowerUp();
        await WaitUntil(() => motion.StatusWord == eState.STATE_PoweredUp, what: "PoweredUp");
        await motion.NeutralAndWait().WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(eState.STATE_Neutral, motion.StatusWord);
        // At neutral every DOF must be within 0.1 of zero.
        Assert.All(motion.DOFs, d => Assert.Equal(0, d.ActualValue, 0.1f));

        await motion.RunAndWait().WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(eState.STATE_Running, motion.StatusWord);

        // Follow-up needs the origin first.
        Assert.Equal("LangResStartBlockedNeedOrigin", motion.GetStartBlockedReason(MotionStartTarget.FollowUp));

        // Descend starts from Neutral, so the platform is first brought back there from Running.
        motion.Neutral();
        await WaitUntil(() => motion.StatusWord == eState.STATE_Neutral, what: "back to neutral");
        await motion.DescendAndWait().WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(eState.STATE_Origin, motion.StatusWord);
        Assert.Equal(motion.BottomPose[5], motion.DOFs[5].ActualValue, 0.5f);

        motion.PowerOff();
        await WaitUntil(() => motion.StatusWord == eState.STATE_OFF, what: "OFF again");
    }
}
