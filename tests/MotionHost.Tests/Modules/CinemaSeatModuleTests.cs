/*
 * Tests the cinema seat interlock end to end and in parts. A CinemaSeatSimulator sends seat frames
 * over UDP to the module, which is joined into a container with a MotionBase, and the tests watch
 * the block flag and its reason, the toasts, and the status and window view models.
 * PointSettingsAtASimulator saves the settings before Join, so the joined module finds them
 * pointing at the simulator. Leave undoes the join by disabling the client, waiting for the block
 * to lift, disposing the module's objects and saving the setting as off. The last two tests call
 * CinemaSeatInterlock.Evaluate and the client's test hooks directly, using frames built by Frame.
 */
using System.Buffers.Binary;
using System.Collections.Specialized;
using MotionHost.Core;
using MotionHost.Core.Enums;
using MotionHost.Modules.CinemaSeat.ViewModels;
using MotionHost.Tests.Emulator;
using MotionHost.ViewModels;
using MotionHost.ViewModels.Toasts;
using Prism.Ioc;
using Prism.Modularity;
using static MotionHost.Tests.TestEnvironment;
using static MotionHost.Tests.ViewModels.ViewModelsHost;

namespace MotionHost.Tests.Modules;

/// <summary>
/// The cinema seat module joined as the program joins it (CinemaSeatModule registers into the
/// shell's container and adds its interlock to MotionBase), its settings pointed at the module's
/// own seat simulator on 127.0.0.1 and free ports.
/// </summary>
[Collection(nameof(EmulatorCollection))]
public sealed class CinemaSeatModuleTests(EmulatorHost emulator)
{
    /// <summary>
    /// Block reasons and toast texts are compared as these resource keys.
    /// </summary>
    private const string Offline = "LangResCinemaSeatInterlockOffline";
    private const string Abnormal = "LangResCinemaSeatInterlockAbnormal";

    /// <summary>The seat PLC settings as the user enters them: the simulator's address, filtered by source.</summary>
    private static CinemaSeatSimulator PointSettingsAtASimulator()
    {
        // CinemaSeatSettings.Default is shared and saved, so these values outlast the test; Leave
        // turns IsEnabled off and saves again.
        var settings = CinemaSeatSettings.Default;
        settings.IsEnabled = true;
        // Two free ports: the client listens on LocalPort and the simulator sends from PlcPort,
        // matching the SourcePort and TargetPort given below.
        settings.LocalPort = FreeUdpPort();
        settings.PlcIp = "127.0.0.1";
        settings.PlcPort = FreeUdpPort();
        // With the filter on, only frames from PlcIp and PlcPort count, which the second test
        // exercises by moving PlcPort.
        settings.FilterBySource = true;
        // A 500 ms timeout keeps the wait for offline short once the simulator stops.
        settings.OfflineTimeoutMs = 500;
        settings.Save();
        return new CinemaSeatSimulator { SourcePort = settings.PlcPort, TargetPort = settings.LocalPort };
    }

    private static ContainerExtension Join(MotionBase motion)
    {
        var container = CreateContainer(motion);
        IModule module = new CinemaSeatModule();
        // RegisterTypes before OnInitialized, the order Prism uses when it loads a module.
        module.RegisterTypes(container);
        module.OnInitialized(container);
        return container;
    }

    /// <summary>Switches the module off and waits for its interlock to let the platform go.</summary>
    private static async Task Leave(IContainerProvider container, MotionBase motion)
    {
        // Disabling the client first lets the interlock lift the block while it still exists, so
        // the MotionBase is not left blocked.
        container.Resolve<CinemaSeatClient>().IsEnable = false;
        await WaitUntil(() => !motion.IsMotionBlocked, what: "the interlock released");
        container.Resolve<CinemaSeatInterlock>().Dispose();
        container.Resolve<CinemaSeatStatusViewModel>().Dispose();
        container.Resolve<CinemaSeatWindowViewModel>().Dispose();
        CinemaSeatSettings.Default.IsEnabled = false;
        CinemaSeatSettings.Default.Save();
    }

    [Fact]
    public async Task SeatFramesReleaseThePlatformStartAndAnAbnormalSeatBlocksAndStopsItWithAToast()
    {
        // The simulator is created but not started, so the client sees no frames at first.
        var simulator = PointSettingsAtASimulator();
        using var motion = await emulator.ConnectAsync();
        await emulator.PlatformOffAsync(motion);
        // Powered up and at neutral before the join, so the RunAndWait below has a state from
        // which its refusal can be seen.
        motion.PowerUp();
        await WaitUntil(() => motion.StatusWord == eState.STATE_PoweredUp, what: "PoweredUp");
        await motion.NeutralAndWait();
        var toasts = new List<string>();
        // Toasts are added from other threads, so the list is locked both when added to and when
        // read.
        NotifyCollectionChangedEventHandler onToast = (_, e) =>
        {
            foreach (ToastMessage t in e.NewItems ?? Array.Empty<ToastMessage>()) lock (toasts) toasts.Add(t.Text);
        };
        ToastManager.Default.Toasts.CollectionChanged += onToast;
        // The interlock raises its toast after the flag, on the timer's thread, so the count is awaited too.
        int Toasted() { lock (toasts) return toasts.Count; }
        var container = Join(motion);
        try
        {
            // No seat frames yet: the seats count as offline and the start is blocked.
            await WaitUntil(() => motion.IsMotionBlocked && Toasted() == 1, what: "the offline interlock");
            Assert.Equal(Offline, motion.MotionBlockReason);
            Assert.Equal("LangResStartBlockedInterlock", motion.GetStartBlockedReason(MotionStartTarget.Neutral));
            // RunAndWait while blocked must leave the platform at Neutral, which shows the start
            // was refused.
            await motion.RunAndWait();
            Assert.Equal(eState.STATE_Neutral, motion.StatusWord);
            lock (toasts) Assert.Equal([Offline], toasts);

            simulator.Start();
            await WaitUntil(() => !motion.IsMotionBlocked, what: "the seat frames to release the start");
            // The status bar's CinemaSeat must be the very instance the container resolves.
            var status = container.Resolve<StatusBarViewModel>().CinemaSeat;
            Assert.Same(container.Resolve<CinemaSeatStatusViewModel>(), status);
            await WaitUntil(() => status.IsOnline && status.SummaryText == "LangResCinemaSeatAllNormal", what: "the status online");
            Assert.True(status.IsEnabled);
            await motion.RunAndWait();
            Assert.Equal(eState.STATE_Running, motion.StatusWord);

            // Seat 2-3 turns abnormal while running: blocked, the output must stop, one more toast.
            var mustStop = 0;
            motion.MotionOutputMustStop += (_, _) => mustStop++;
            // The seats here are six to a row, so IndexOf(2, 3) is 8, shown later as '2-3' and at
            // Rows[1].Seats[2], both zero-based.
            simulator.SetAbnormal(SeatFrame.IndexOf(2, 3), true);
            // The flag is set before the stop is raised on the frame's thread, so both are awaited.
            await WaitUntil(() => motion.IsMotionBlocked && mustStop > 0 && Toasted() == 2, what: "the abnormal seat interlock");
            // mustStop equals exactly 1: the one abnormal change raises one stop.
            Assert.Equal((Abnormal, 1), (motion.MotionBlockReason, mustStop));
            var last = motion.LastCommandId;
            // While blocked, Move returns the previous command id, which means no new command went
            // out.
            Assert.Equal(last, motion.Move(2, 0, 0, 0, 0, 0));
            var window = container.Resolve<CinemaSeatWindowViewModel>();
            await WaitUntil(() => window.AbnormalSeats == "2-3" && status.AbnormalCount == 1, what: "the seat window and status");
            Assert.True(window.HasAbnormal && window.Rows[1].Seats[2].IsAbnormal && status.HasAbnormal);
            Assert.Equal("LangResCinemaSeatAbnormalCount", status.SummaryText);
            lock (toasts) Assert.Equal([Offline, Abnormal], toasts);

            simulator.SetAbnormal(SeatFrame.IndexOf(2, 3), false);
            await WaitUntil(() => !motion.IsMotionBlocked, what: "the seat back to normal");
            // With the block lifted, the same Move yields a new command id.
            Assert.NotEqual(last, motion.Move(2, 0, 0, 0, 0, 0));

            // The seats fall silent: offline again after the timeout.
            simulator.Stop();
            // After 500 ms without frames the reason is Offline again, raising a third toast.
            await WaitUntil(() => motion.IsMotionBlocked && motion.MotionBlockReason == Offline && Toasted() == 3, what: "the silence to block");
            await WaitUntil(() => !window.IsOnline && window.OverallState == SeatState.Unknown, what: "the window offline");
            lock (toasts) Assert.Equal([Offline, Abnormal, Offline], toasts);
        }
        finally
        {
            // Stop runs again here so that a failure before the earlier Stop still halts the
            // simulator.
            simulator.Stop();
            ToastManager.Default.Toasts.CollectionChanged -= onToast;
            await Leave(container, motion);
            await emulator.PlatformOffAsync(motion);
        }
    }

    [Fact]
    public async Task SettingsApplyRebindsTheListenerAndFramesFromAnotherSenderAreIgnored()
    {
        var simulator = PointSettingsAtASimulator();
        // A MotionBase with no emulator connection; this test watches only the client and the
        // settings view model.
        using var motion = new MotionBase();
        var container = Join(motion);
        var client = container.Resolve<CinemaSeatClient>();
        // The container hands out the shared CinemaSeatClient.Default, not a new client.
        Assert.Same(CinemaSeatClient.Default, client);
        var toldOnline = false;
        // The OR keeps a seen online event true even if the client later goes offline.
        client.PropertyChanged += (_, e) => toldOnline |= e.PropertyName == nameof(CinemaSeatClient.IsOnline) && client.IsOnline;
        try
        {
            simulator.Start();
            // The first frame tells the bound views it is online.
            await WaitUntil(() => toldOnline, what: "online");

            // The PLC is said to send from another port: the simulator's frames are filtered out.
            var settings = container.Resolve<CinemaSeatSettingsViewModel>();
            // The original port is kept and written back to TempPlcPort at the end.
            var plcPort = settings.TempPlcPort;
            settings.TempPlcPort = FreeUdpPort();
            // Apply saves the Temp values, so PlcPort now holds the new port.
            Assert.True(settings.Apply());
            Assert.Equal(CinemaSeatSettings.Default.PlcPort, settings.TempPlcPort);
            // The first 20 frames let those already in flight pass; across the next 20 the frame
            // count must not move, so the filter dropped them all.
            await Sent(simulator, 20);
            var frames = client.FrameCount;
            await Sent(simulator, 20);
            Assert.Equal(frames, client.FrameCount);
            // The client stays connecting but not online, since no frame is accepted.
            Assert.True(client.IsConnecting && !client.IsOnline);
            var window = container.Resolve<CinemaSeatWindowViewModel>();
            // While filtering, Endpoint shows the PLC address and port and the local port.
            Assert.Equal($"127.0.0.1:{settings.TempPlcPort} → :{settings.TempLocalPort}", window.Endpoint);

            // Without the source filter any sender is taken.
            settings.TempFilterBySource = false;
            settings.Apply();
            await WaitUntil(() => client.IsOnline, what: "online from any source");
            // Without filtering only the local port is shown.
            Assert.Equal($":{settings.TempLocalPort}", window.Endpoint);

            // Off in the settings: the port is released and the state cleared.
            settings.TempIsEnabled = false;
            settings.Apply();
            // Disabling through Apply must clear the enable, connection and online flags and drop
            // the snapshot.
            Assert.False(client.IsEnable || client.IsConnected || client.IsOnline);
            Assert.Null(client.Snapshot);
            settings.TempPlcPort = plcPort;
        }
        finally
        {
            simulator.Stop();
            await Leave(container, motion);
        }
    }

    [Fact]
    public void TheVerdictBlocksWhileEnabledAndOfflineOrAnySeatIsNotNormal()
    {
        // All seats Normal as the baseline; faulty copies it and sets one seat Abnormal and one
        // Unknown.
        var normal = Enumerable.Repeat(SeatState.Normal, SeatFrame.SeatCount).ToArray();
        var faulty = normal.ToArray();
        faulty[SeatFrame.IndexOf(1, 2)] = SeatState.Abnormal;
        faulty[SeatFrame.IndexOf(3, 6)] = SeatState.Unknown;

        // Read from the asserts, the first two arguments are enabled and online; disabled never
        // blocks and gives no reason.
        var off = CinemaSeatInterlock.Evaluate(false, false, null);
        Assert.False(off.IsBlocking);
        Assert.Null(CinemaSeatInterlock.DescribeReason(off));

        // Offline takes precedence over the seats: even a faulty snapshot reports Offline.
        var offline = CinemaSeatInterlock.Evaluate(true, false, new SeatSnapshot(faulty, SeatState.Abnormal, 1));
        Assert.Equal((true, true), (offline.IsBlocking, offline.IsOffline));
        Assert.Equal(Offline, CinemaSeatInterlock.DescribeReason(offline));
        // Online but with no snapshot yet also counts as offline.
        Assert.True(CinemaSeatInterlock.Evaluate(true, true, null).IsOffline);

        var seats = CinemaSeatInterlock.Evaluate(true, true, new SeatSnapshot(faulty, SeatState.Abnormal, 1));
        Assert.Equal((true, false), (seats.IsBlocking, seats.IsOffline));
        // With six seats per row, IndexOf(row, seat) is (row-1)*6 + seat-1: (1,2) gives 1 and
        // (3,6) gives 17, and Unknown counts as not normal just as Abnormal does.
        Assert.Equal([1, 17], seats.AbnormalSeatIndexes);
        Assert.Equal(Abnormal, CinemaSeatInterlock.DescribeReason(seats));

        Assert.False(CinemaSeatInterlock.Evaluate(true, true, new SeatSnapshot(normal, SeatState.Normal, 1)).IsBlocking);
    }

    [Fact]
    public void FramesOfExactlyFiftyEightBytesAreTakenAndOnlyANewerHeartbeatWhileFresh()
    {
        // The 500 ms timeout is the one that the backdating below steps past.
        CinemaSeatSettings.Default.OfflineTimeoutMs = 500;
        using var client = new CinemaSeatClient();

        // 57 bytes, one short of a frame, count as discarded and not as a frame.
        client.Test_Receive(new byte[57]);
        Assert.Equal((0L, 1L), (client.FrameCount, client.DiscardedCount));

        // Seat 23, row 4 seat 6, gets -1 and seat 0 gets 7, so the frame's overall word is -1.
        client.Test_Receive(Frame(10, (SeatFrame.IndexOf(4, 6), -1), (0, 7)));
        var snapshot = client.Snapshot!;
        Assert.Equal((10UL, SeatState.Abnormal), (snapshot.HeartBeat, snapshot.OverallState));
        // -1 reads as Abnormal, an unset 0 as Normal, and 7, neither of them, as Unknown.
        Assert.Equal((SeatState.Unknown, SeatState.Normal, SeatState.Abnormal), (snapshot.SeatStates[0], snapshot.SeatStates[1], snapshot.SeatStates[23]));

        // Repeated and older heartbeats are dropped while the last frame is fresh.
        client.Test_Receive(Frame(10));
        client.Test_Receive(Frame(9));
        // Three discarded now: the short frame and heartbeats 10 and 9, while frames stays at 1.
        Assert.Equal((1L, 3L), (client.FrameCount, client.DiscardedCount));
        // 12 is newer and is taken even though it skips 11.
        client.Test_Receive(Frame(12));
        Assert.Equal(12UL, client.Snapshot!.HeartBeat);

        // Past the timeout a restarted counter is taken again.
        client.Test_BackdateHeartBeat(600);
        // With the last frame dated 600 ms back, past the 500 ms timeout, heartbeat 1 is taken as
        // the third frame after 10 and 12.
        client.Test_Receive(Frame(1));
        Assert.Equal((3L, 1UL), (client.FrameCount, client.Snapshot!.HeartBeat));
    }

    private static Task Sent(CinemaSeatSimulator simulator, int frames)
    {
        // Counting from the current SentCount makes the wait cover only frames sent after this
        // call.
        var end = simulator.SentCount + frames;
        return WaitUntil(() => simulator.SentCount >= end, what: "the simulator's frames");
    }

    /// <summary>A PLC frame: 24 seat words (0 unless given), the overall word (-1 if any seat is not 0), the heartbeat.</summary>
    private static byte[] Frame(ulong heartBeat, params (int Seat, short State)[] seats)
    {
        // Layout: 24 little-endian int16 seat words at bytes 0-47, the overall word at 48 and a
        // uint64 heartbeat at 50, ending at byte 58.
        var frame = new byte[SeatFrame.FrameLength];
        foreach (var (seat, state) in seats)
            BinaryPrimitives.WriteInt16LittleEndian(frame.AsSpan(seat * 2), state);
        // The overall word is -1 whenever any seat is given, even one given 0.
        BinaryPrimitives.WriteInt16LittleEndian(frame.AsSpan(48), (short)(seats.Length > 0 ? -1 : 0));
        BinaryPrimitives.WriteUInt64LittleEndian(frame.AsSpan(50), heartBeat);
        return frame;
    }
}
