/*
 * Drives the game-data screen as the shell builds it through GameDataHost, with MotionBase
 * connected to the emulated platform and NoLimits2Peer standing in for the NoLimits 2 telemetry
 * server. The tests cover the listed sources and their licence checks, NoLimits 2 telemetry moving
 * the platform through the cueing, its framing and reconnect rules, the auto source's pick by
 * process name, CSV recording and the realtime plot. The sources are shared instances, so each
 * test ends in a finally block that calls Leave and, where it moved the platform,
 * PlatformOffAsync, leaving nothing connected, selected or running for the next test.
 */
using System.Globalization;
using MessageBox.Shared;
using MotionHost.Core;
using MotionHost.Core.Enums;
using MotionHost.Modules.GameData.ViewModels;
using MotionHost.Tests.Emulator;
using MotionHost.ViewModels;
using MotionHost.ViewModels.Settings.GameSourceSettings;
using Prism.Events;
using Prism.Ioc;
using static MotionHost.Tests.GameData.GameDataHost;
using static MotionHost.Tests.TestEnvironment;
using static MotionHost.Tests.ViewModels.ViewModelsHost;

namespace MotionHost.Tests.GameData;

/// <summary>
/// The game-data screen as the shell loads it, with MotionBase on the emulated platform: the game
/// sources it lists, the licence they ask for, NoLimits 2 driving the platform through the cueing,
/// the auto source, recording and the realtime plot. The sources are the program's shared
/// instances, so these tests run one after another with the other device tests.
/// </summary>
[Collection(nameof(EmulatorCollection))]
public class GameDataTests(EmulatorHost emulator)
{
    [Fact]
    public async Task NoLimits2TelemetryMovesThePlatformThroughTheCueingAndSilenceLowersIt()
    {
        // The ride: the car pitched 10° nose up, 0.3 g pushing the rider back into the seat.
        using var ride = new NoLimits2Peer { PitchDegrees = 10 };
        // PI/18 is 10°: gravity in the pitched car's frame is cos 10° ≈ 0.985 on y and sin 10° ≈
        // 0.174 on z, and 0.3 more is added on z; the assertion below expects the source to take
        // out the pitched gravity and leave 0.3 as surge and 0 as sway and heave.
        ride.GForce = (0, MathF.Cos(MathF.PI / 18), MathF.Sin(MathF.PI / 18) + 0.3f);
        using var motion = await emulator.ConnectAsync();
        // Starting from OFF lets the test walk the power sequence itself.
        await emulator.PlatformOffAsync(motion);
        var container = CreateContainer(motion);
        var viewModel = container.Resolve<GameDataViewModel>();
        var limits2 = container.Resolve<IEnumerable<GameSourceBase>>().OfType<GameSourceLimits2>().Single();
        // The peer listens on a free port, so the shared source is pointed at it.
        limits2.Port = ride.Port;
        try
        {
            // The platform waits at neutral, as the main screen's buttons leave it.
            motion.PowerUp();
            await WaitUntil(() => motion.StatusWord == eState.STATE_PoweredUp, what: "PoweredUp");
            motion.Neutral();
            await WaitUntil(() => motion.StatusWord == eState.STATE_Zeroing, what: "the rise to neutral");
            // Once the rise has begun, the emulator's status is set to Neutral directly rather
            // than waiting for the motion to finish.
            emulator.Platform.StatusWord = eState.STATE_Neutral;
            await WaitUntil(() => motion.StatusWord == eState.STATE_Neutral, what: "Neutral");

            viewModel.SelectedGameSource = limits2;
            // Start stays disabled while no game is connected.
            Assert.False(viewModel.StartCommand.CanExecute());
            viewModel.TryConnectToGame = true;
            await WaitUntil(() => viewModel.IsGameSourceConnected, what: "NoLimits 2");
            // The peer writes the quaternion with half the angle, 10 · π / 360 rad, so the source
            // reads 10° back.
            Assert.Equal(10, limits2.Pitch, 0.01f);
            Assert.Equal((0f, 0f, 0.3f), (MathF.Round(limits2.AccSway, 3), MathF.Round(limits2.AccHeave, 3), MathF.Round(limits2.AccSurge, 3)));

            Assert.True(viewModel.StartCommand.CanExecute());
            viewModel.StartCommand.Execute();
            // Starting moves the platform from Neutral to Running.
            await WaitUntil(() => motion.StatusWord == eState.STATE_Running, what: "Running");
            // The sustained surge tilts the platform nose down (tilt coordination), roll stays level.
            await WaitUntil(() => motion.DOFs[1].ActualValue < -2, what: "the tilt");
            Assert.Equal(0, motion.DOFs[0].ActualValue, 0.1f);
            // Pitch2 reads the same 10° as Pitch.
            Assert.Equal(10, limits2.Pitch2, 0.01f);

            // The ride falls silent: the link is dropped and the platform is lowered.
            ride.Silent = true;
            // The source has up to 6 seconds to notice that the replies have stopped.
            await WaitUntil(() => !viewModel.IsGameSourceConnected, 6_000, "the silence");
            await WaitUntil(() => motion.StatusWord != eState.STATE_Running, what: "the way down");
            // After the drop the source is left connecting again, not idle.
            Assert.True(limits2.IsConnecting);
        }
        finally
        {
            Leave(viewModel);
            // Both run even if an assertion fails, so later tests find the source free and the
            // platform off.
            await emulator.PlatformOffAsync(motion);
        }
    }

    [Fact]
    public async Task NoLimits2RepliesAreFramedByTheirSizeOnlyNewFramesCountAndALostLinkIsTakenUpAgain()
    {
        using var ride = new NoLimits2Peer();
        // The shared instance is used directly, without the screen, so its handlers are removed
        // and it is disconnected in the finally block.
        var limits2 = GameSourceLimits2.Default;
        limits2.Port = ride.Port;
        var requestsWhenConnected = new List<int>();
        limits2.Connected += OnConnected;
        var disconnected = 0;
        limits2.Disconnected += OnDisconnected;
        // The first request is refused (an Error message with its text): that is no telemetry.
        ride.Queued.Enqueue(NoLimits2Peer.Message(2, 1, "no coaster"u8.ToArray()));
        try
        {
            var start = limits2.ReceiveCount;
            limits2.Connect();
            // Three counted frames; the queued error reply is not among them.
            await WaitUntil(() => limits2.ReceiveCount >= start + 3, what: "telemetry");
            // Connected fired only once the peer had seen two requests: the reply to the first was
            // the error, the reply to the second the first telemetry frame.
            Assert.Equal([2], requestsWhenConnected);
            var request = ride.Requests.First();
            // Ten bytes are a header with no data plus the end byte; as Message lays it out, that
            // is a start byte, the ID 5 in bytes 1–2, request 1 in bytes 3–6 and size 0 in bytes
            // 7–8.
            Assert.Equal(10, request.Length);
            // GetTelemetry (5), request 1, no data, as the header is read back.
            Assert.Equal(new byte[] { 0, 0, 5, 0, 0, 0, 1, 0, 0, 0 }, request);

            // The game renders no new frame: the same frame again is no new data.
            ride.FrameStep = 0;
            var requests = ride.Requests.Count;
            // The first wait lets at least one repeated frame pass before the receive count is
            // taken.
            await WaitUntil(() => ride.Requests.Count > requests + 1, what: "a repeated frame");
            var received = limits2.ReceiveCount;
            requests = ride.Requests.Count;
            await WaitUntil(() => ride.Requests.Count > requests + 3, what: "more repeated frames");
            // Over more than three repeated frames the receive count must not move.
            Assert.Equal(received, limits2.ReceiveCount);
            ride.FrameStep = 1;
            // With the frame number moving again, counting resumes.
            await WaitUntil(() => limits2.ReceiveCount > received, what: "new frames");

            // The link drops: the source reports it and connects again.
            ride.DropLink();
            // One Disconnected event and a second Connected, recorded with its request count, show
            // that the link was lost and taken up again.
            await WaitUntil(() => disconnected == 1 && requestsWhenConnected.Count == 2, what: "the link taken up again");
            // The peer accepted a second TCP connection.
            Assert.Equal(2, ride.Connections);
            Assert.True(limits2.IsConnected);
        }
        finally
        {
            limits2.Connected -= OnConnected;
            limits2.Disconnected -= OnDisconnected;
            // Detaching the handlers keeps later connects of the shared source from writing to
            // these locals.
            limits2.Disconnect();
        }

        // Each Connected records how many requests the peer had seen at that moment.
        void OnConnected(object? sender, EventArgs e) => requestsWhenConnected.Add(ride.Requests.Count);
        void OnDisconnected(object? sender, EventArgs e) => disconnected++;
    }

    [Fact]
    public async Task WithoutALicenceEachLicensedGameReportsItMissingAndDrivesNothing()
    {
        using var motion = await emulator.ConnectAsync();
        await emulator.PlatformOffAsync(motion);
        var container = CreateContainer(motion);
        var viewModel = container.Resolve<GameDataViewModel>();
        var licencePopups = 0;
        // Counts each request to show the licence popup.
        container.Resolve<IEventAggregator>().GetEvent<ShowLicensePopupEvent>().Subscribe(() => licencePopups++);
        var sources = container.Resolve<IEnumerable<GameSourceBase>>().ToArray();
        Assert.Equal(["LangResAuto", "X-Plane", "GTA V", "Condor 3", "WRC Generations", "EA SPORTS WRC", "DiRT 3", "Forza Horizon 5", "NoLimits 2", "Prepar3D v6", "Microsoft Flight Simulator"],
            sources.Select(s => s.Name));
        // The static list holds the same instances the container resolves.
        Assert.Equal(sources, GameDataViewModel.GameSources);
        // A source with an empty licence key needs none; nine of the eleven need one.
        var licensed = sources.Where(s => s.LicenseKey != "").ToArray();
        Assert.Equal(9, licensed.Length);
        try
        {
            foreach (var source in licensed)
            {
                viewModel.SelectedGameSource = source;
                viewModel.TryConnectToGame = true;

                // The switch is turned back off at once when the licence is missing.
                Assert.False(viewModel.TryConnectToGame);
                Assert.False(source.IsWorking || source.IsConnecting, source.Name);
                var tip = OpenMessageBoxes().Single();
                Assert.Equal(("LangResAuthorizationRequired", "LangResNeedLicense"), (tip.Title, tip.Message));
                // Clicking the button closes the tip and publishes the popup event, counted below
                // once per source.
                tip.Click("LangResShowLicense");
                Assert.Empty(OpenMessageBoxes());
            }
            Assert.Equal(licensed.Length, licencePopups);

            // The games play on their ports: nobody listens.
            var received = licensed.Select(s => s.ReceiveCount).ToArray();
            // Datagrams of several sizes go to these loopback ports; no licensed source may count
            // any of them.
            SendDatagram(10080, new byte[52]);
            SendDatagram(55278, "time=1\npitch=0.1\n"u8.ToArray());
            foreach (var length in new[] { 280, 237, 152, 324 })
                SendDatagram(20777, new byte[length]);
            // Ten status frames give the sockets time to take in anything before the counts are
            // compared.
            var frames = motion.ReceiveCount + 10;
            await WaitUntil(() => motion.ReceiveCount >= frames, what: "status frames");
            Assert.Equal(received, licensed.Select(s => s.ReceiveCount));
            Assert.False(viewModel.StartCommand.CanExecute());
            // Nothing was sent to the platform, which is still off.
            Assert.Equal(eState.STATE_OFF, emulator.Platform.StatusWord);
        }
        finally
        {
            Leave(viewModel);
        }
    }

    [Fact]
    public async Task TheAutoSourcePicksTheRunningGameByItsProcessName()
    {
        // An unconnected MotionBase is enough, as the platform plays no part here.
        using var motion = new MotionBase();
        var viewModel = CreateContainer(motion).Resolve<GameDataViewModel>();
        var auto = GameSourceAuto.Default;
        // The auto source is the screen's default selection.
        Assert.Same(auto, viewModel.SelectedGameSource);
        Assert.Equal("", auto.GameName);
        // No game runs, so no licence is asked for yet: the source waits for one.
        viewModel.TryConnectToGame = true;
        // With no game running, the source keeps looking rather than asking for a licence.
        Assert.True(auto.IsWorking && auto.IsConnecting);
        // A copy of sleep named GTA5 runs for 60 seconds, so the process list shows the game.
        var game = StartProcessNamed("GTA5");
        try
        {
            await WaitUntil(() => auto.GameName == "GTA V", 6_000, "GTA V found");
            Assert.Equal("LangResAuto(GTA V)", auto.Name);
            Assert.Same(GTAVSettings.Default, auto.GameSettings);
            // GTA V needs its licence: the screen says so and the game's port stays closed.
            await WaitUntil(() => OpenMessageBoxes().Length == 1, what: "the licence tip");
            Assert.Equal("LangResNeedLicense", OpenMessageBoxes()[0].Message);
            // Found but unlicensed, the GTA V source itself is not started.
            Assert.False(GameSourceGTAV.Default.IsWorking || GameSourceGTAV.Default.IsConnecting);

            game.Kill();
            // Once the process is gone, the pick is cleared within 6 seconds.
            await WaitUntil(() => auto.GameName == "", 6_000, "GTA V gone");
            Assert.Equal("LangResAuto", auto.Name);
        }
        finally
        {
            // The process is ended and awaited before its temporary directory, the one holding the
            // executable, is deleted.
            if (!game.HasExited) game.Kill();
            game.WaitForExit();
            Directory.Delete(Path.GetDirectoryName(game.StartInfo.FileName)!, true);
            Leave(viewModel);
        }
    }

    [Fact]
    public async Task RecordingWritesEachCueingOutputToCsvUnderItsAxis()
    {
        using var motion = await emulator.ConnectAsync();
        await emulator.PlatformOffAsync(motion);
        var viewModel = CreateContainer(motion).Resolve<GameDataViewModel>();
        try
        {
            viewModel.SelectedGameSource = GameSourceLimits2.Default;
            // Clears the cueing state so earlier tests leave no output behind.
            global::MotionHost.Cueing.Cueing.Reset();
            // The game values set by hand: a roll rate alone.
            viewModel.ManuallyRollRate = 30;
            // Hand-set values feed the cueing without a game connected.
            viewModel.IsManuallySetGameData = true;

            viewModel.IsRecording = true;
            Assert.True(GameSourceLimits2.Default.IsRecording);
            var file = viewModel.RecordingFile;
            // Files go to a Motion folder under the user's Documents.
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Motion"), Path.GetDirectoryName(file));
            // More than 30 lines means the header and at least 30 rows.
            await WaitUntil(() => File.ReadLines(file).Count() > 30, what: "recorded rows");
            viewModel.IsRecording = false;
            var rows = File.ReadAllLines(file);
            var frames = motion.ReceiveCount + 5;
            await WaitUntil(() => motion.ReceiveCount >= frames, what: "status frames");
            // Five status frames later the file has not grown, so recording has stopped.
            Assert.Equal(rows.Length, File.ReadAllLines(file).Length);

            var header = rows[0].Split(',');
            Assert.Equal(["Roll", "Pitch", "Yaw", "Surge", "Sway", "Heave"], header);
            // Parsed with the invariant culture so the check does not depend on the test machine's
            // locale.
            var values = rows.Skip(1).Select(r => r.Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToArray();
            Assert.All(values, v => Assert.Equal(6, v.Length));
            // The roll rate alone must lift the Roll column above 0.5 in some row, while every
            // other column stays within 0.001 of zero.
            Assert.Contains(values, v => v[Array.IndexOf(header, "Roll")] > 0.5f);
            foreach (var axis in new[] { "Pitch", "Yaw", "Surge", "Sway", "Heave" })
                Assert.All(values, v => Assert.Equal(0, v[Array.IndexOf(header, axis)], 0.001f));
            // The platform is off: the values are recorded, not sent.
            Assert.Equal(eState.STATE_OFF, emulator.Platform.StatusWord);
        }
        finally
        {
            Leave(viewModel);
        }
    }

    [Fact]
    public async Task TheRealtimePlotDrawsTheSwitchedOnGameValuesUpToSixAtATime()
    {
        using var ride = new NoLimits2Peer { PitchDegrees = 10 };
        using var motion = await emulator.ConnectAsync();
        await emulator.PlatformOffAsync(motion);
        var container = CreateContainer(motion);
        var viewModel = container.Resolve<GameDataViewModel>();
        var plot = container.Resolve<GameRealtimePlottingViewModel>();
        GameSourceLimits2.Default.Port = ride.Port;
        try
        {
            // The plot window opens; its view gives the model its message boxes.
            plot.MessageBoxManager = new MessageBoxManager();
            plot.ViewActivated = true;
            // Nine switches, one per game value, in this order.
            Assert.Equal(["Roll", "LangResPitch", "Yaw", "LangResGameDataRollRate", "LangResGameDataPitchRate", "LangResGameDataYawRate",
                "LangResGameDataSurgeAcc", "LangResGameDataSwayAcc", "LangResGameDataHeaveAcc"], plot.GameSeriesSwitches.Select(s => s.Title));
            var pitch = plot.GameSeriesSwitches[1];
            Toggle(pitch, true);
            Assert.Equal("LangResPitch", pitch.LineSeries.Title);
            Assert.Contains(pitch.LineSeries, plot.PlotModel.Series);

            viewModel.SelectedGameSource = GameSourceLimits2.Default;
            viewModel.TryConnectToGame = true;
            // Waits until the latest point is near the ride's 10° pitch.
            await WaitUntil(() => pitch.LineSeries.Points.Count > 0 && pitch.LineSeries.Points[^1].Y > 9.9, what: "the pitch drawn");
            // Freezing updates keeps the points from changing while they are checked.
            plot.ContinuousUpdates = false;
            // Neighbouring points sit 0.01 apart on the time axis.
            Assert.All(pitch.LineSeries.Points.Zip(pitch.LineSeries.Points.Skip(1)), p => Assert.Equal(0.01, p.Second.X - p.First.X, 1e-9));

            // Six series at most: the seventh is switched back off with a message.
            foreach (var other in plot.GameSeriesSwitches.Where(s => s != pitch).Take(5))
                Toggle(other, true);
            // Pitch plus five more make the six allowed.
            Assert.Equal(6, plot.PlotModel.Series.Count);
            var seventh = plot.GameSeriesSwitches[^1];
            Toggle(seventh, true);
            Assert.False(seventh.IsOn);
            // The refused switch gets no series at all.
            Assert.Null(seventh.LineSeries);
            Assert.Equal("LangResAMaximumOf6SeriesCanBeSelectedAtTheSameTime", plot.MessageBoxManager.MessageBoxes.Single().Message);

            // Switched off, a series leaves the plot empty for the next one.
            var series = pitch.LineSeries;
            // Switching pitch off takes its series out of the plot and clears its points.
            Toggle(pitch, false);
            Assert.DoesNotContain(series, plot.PlotModel.Series);
            Assert.Empty(series.Points);
            Toggle(seventh, true);
            // The freed series object is handed to the next switch turned on.
            Assert.Same(series, seventh.LineSeries);
        }
        finally
        {
            // Reset and deactivation leave the shared plot empty for later tests.
            plot.Reset();
            plot.ViewActivated = false;
            Leave(viewModel);
        }

        // Sets the switch and then calls ToggleSwitchChanged, so each change goes through the
        // model's own check.
        void Toggle(GameSeriesSwitch seriesSwitch, bool on)
        {
            seriesSwitch.IsOn = on;
            plot.ToggleSwitchChanged(seriesSwitch);
        }
    }
}
