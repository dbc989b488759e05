/*
 * Joins the MIDI timecode module the way the program does and checks the whole chain from a MIDI
 * input device to the script player on the emulated platform. The device is chosen and enabled
 * through the MTC settings page. Timecode then flows through the service into the clock and
 * position source, and that source drives the player's playhead and the status bar's texts. The
 * tests also cover hot-plugging, clock snapping and staleness on its own, and the simulator
 * source, which is read when the module registers. Every test returns the device choice and the
 * simulator flag to disabled.
 */
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Multimedia;
using MotionHost.Core;
using MotionHost.Core.Enums;
using MotionHost.Modules.Mtc.ViewModels;
using MotionHost.Script;
using MotionHost.Tests.Emulator;
using MotionHost.ViewModels;
using MotionHost.ViewModels.MovementCommands;
using Prism.Ioc;
using Prism.Modularity;
using static MotionHost.Tests.TestEnvironment;
using static MotionHost.Tests.ViewModels.ViewModelsHost;

namespace MotionHost.Tests.Modules;

/// <summary>
/// The MIDI timecode module joined as the program joins it (MtcModule registers into the shell's
/// container), fed by a plugged-in MIDI input device, with its script player on the emulated
/// platform.
/// </summary>
[Collection(nameof(EmulatorCollection))]
public sealed class MtcModuleTests(EmulatorHost emulator) : IDisposable
{
    /// <summary>
    /// A fresh folder for each test instance holds the generated pose script.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("MotionHostMtc_").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static ContainerExtension Join(MotionBase motion)
    {
        var container = CreateContainer(motion);
        IModule module = new MtcModule();
        // Types are registered before OnInitialized, the order Prism modules run in, so
        // initialisation can resolve what was just registered.
        module.RegisterTypes(container);
        module.OnInitialized(container);
        return container;
    }

    /// <summary>The user's choice in the MTC settings page, committed with OK.</summary>
    private static MtcSettingsViewModel Choose(IContainerProvider container, string? device, bool enabled)
    {
        var settings = container.Resolve<MtcSettingsViewModel>();
        // The device list is refreshed first, so the choice is made against the devices currently
        // present.
        settings.RefreshDevicesCommand.Execute();
        settings.TempSelectedDevice = device;
        settings.TempIsEnabled = enabled;
        // Apply commits the temporary choice, as OK does in the page. It is then persisted and
        // read by the next Join, so every test resets the choice in finally.
        settings.Apply();
        return settings;
    }

    [Fact]
    public async Task MidiTimecodeDrivesTheScriptPlayerAndTheStatusBarShowsItsTimeAndRate()
    {
        const string name = "MTC follow input";
        var device = InputDevice.Add(name);
        using var motion = await emulator.ConnectAsync();
        var container = Join(motion);
        var player = container.Resolve<ScriptPlayer>();
        // With the simulator not chosen, the module gives the player the MTC source.
        var source = Assert.IsType<MtcPositionSource>(player.PositionSource);
        try
        {
            Assert.Contains(name, Choose(container, name, enabled: true).AvailableDevices);
            // The status bar finds the module's status by its assembly-qualified name.
            var status = container.Resolve<StatusBarViewModel>().Mtc;
            Assert.Same(container.Resolve<MtcStatusViewModel>(), status);
            Assert.True(status.IsConnected);
            // The file-play page's MTC check box.
            container.Resolve<FilePlayViewModel>().ScriptPlayer.PositionSource!.IsActive = true;
            Assert.True(source.IsActive && player.IsExternallyDriven);

            await emulator.PlatformOffAsync(motion);
            motion.PowerUp();
            await WaitUntil(() => motion.StatusWord == eState.STATE_PoweredUp, what: "PoweredUp");
            // Pitch rises 0 -> 4° over 2 s, 100 mm up.
            var path = Path.Combine(_dir, "pose.csv");
            // 200 rows at 100 a second, pitch 0.02° a row: row 100 (1 s) is 2°, row 40 (0.4 s) is
            // 0.8°.
            File.WriteAllLines(path, ["Pitch,Roll,Yaw,Sway,Surge,Heave", .. Enumerable.Range(0, 200).Select(i => $"{i * 0.02f},0,0,0,0,100")]);
            player.OpenScript(ScriptReader.Read(path));
            await player.PlayAsync();
            Assert.True(player.IsPlaying);

            // 01:00 at 25 fps: the playhead holds at frame 100 once the source falls silent.
            device.SendTimeCode(0, 0, 1, 0, MidiTimeCodeType.TwentyFive);
            Assert.True(source.IsAvailable);
            Assert.Equal("25 fps", status.FrameRateText);
            await WaitUntil(() => player.Index == 100 && MathF.Abs(motion.DOFs[1].ActualValue - 2) < 0.05f, what: "frame 100 and its pitch");
            Assert.Equal("00:00:01:00", status.CurrentTimeText);

            // A jump back snaps the playhead to the new time.
            var snaps = 0;
            source.Snap += (_, _) => snaps++;
            // Ten frames at 25 fps is 0.4 s, well behind the playhead. The jump raises one Snap at
            // once and moves the playhead to index 40.
            device.SendTimeCode(0, 0, 0, 10, MidiTimeCodeType.TwentyFive);
            Assert.Equal(1, snaps);
            await WaitUntil(() => player.Index == 40 && MathF.Abs(motion.DOFs[1].ActualValue - 0.8f) < 0.05f, what: "frame 40 and its pitch");
            Assert.True(player.IsPlaying);

            // Silence: no longer receiving, the time stays at the last frame.
            await WaitUntil(() => !source.IsAvailable, what: "the timecode to go stale");
            // When the source goes stale the time text keeps the last frame, but the rate text is
            // cleared.
            Assert.Equal(("00:00:00:10", ""), (status.CurrentTimeText, status.FrameRateText));
        }
        finally
        {
            player.Stop();
            Choose(container, name, enabled: false);
            InputDevice.Remove(name);
            await emulator.PlatformOffAsync(motion);
        }
    }

    [Fact]
    public async Task TheChosenDeviceOpensWhenPluggedInClosesWhenUnpluggedAndDisablingDeactivatesTheSource()
    {
        const string name = "MTC hot-plug input";
        using var motion = new MotionBase();
        var container = Join(motion);
        var service = container.Resolve<MidiService>();
        var source = container.Resolve<MtcPositionSource>();
        var status = container.Resolve<MtcStatusViewModel>();
        try
        {
            // Chosen while absent: not connected, but the choice stays in the list.
            var settings = Choose(container, name, enabled: true);
            Assert.False(service.IsConnected);
            Assert.Contains(name, settings.AvailableDevices);
            Assert.Equal("--:--:--:--", status.CurrentTimeText);

            var device = InputDevice.Add(name);
            await WaitUntil(() => service.IsConnected, what: "the device to be opened");
            // On opening, the service starts listening and turns on timecode events.
            Assert.True(device.IsListeningForEvents && device.RaiseMidiTimeCodeReceived);
            device.SendTimeCode(0, 0, 2, 0, MidiTimeCodeType.Thirty);
            Assert.True(source.IsAvailable);
            // Two seconds at 30 fps. The tolerance allows for extrapolation since the frame
            // arrived.
            Assert.Equal(2, service.Clock.CurrentSeconds, 0.3);

            InputDevice.Remove(name);
            await WaitUntil(() => !service.IsConnected, what: "the device to be closed");
            // Unplugging closes the device and resets the clock to 0.
            Assert.Equal(0, service.Clock.CurrentSeconds);
            Assert.False(source.IsAvailable);

            InputDevice.Add(name);
            await WaitUntil(() => service.IsConnected, what: "the device to be reopened");
            source.IsActive = true;
            Assert.True(source.IsActive);
            // Disabling closes the device and deactivates the source. After that, setting IsActive
            // is refused until MTC is enabled again.
            Choose(container, name, enabled: false);
            Assert.False(service.IsConnected);
            Assert.False(source.IsActive);
            source.IsActive = true;
            Assert.False(source.IsActive);
        }
        finally
        {
            Choose(container, name, enabled: false);
            InputDevice.Remove(name);
        }
    }

    [Fact]
    public async Task TheClockSnapsOnlyOnAJumpAndHoldsTheLastFrameAfterSilence()
    {
        var clock = new MtcClock();
        var snaps = 0;
        clock.Snap += (_, _) => snaps++;
        Assert.Equal(0, clock.CurrentSeconds);

        // 01:00:02:12 at 24 fps is 3602.5 s; the first frame never snaps.
        clock.Ingest(1, 0, 2, 12, MidiTimeCodeType.TwentyFour);
        Assert.Equal((1, 0, 2, 12), clock.CurrentTimeCode);
        // Steady frames about 42 ms apart run with the extrapolation.
        for (var f = 13; f < 20; f++)
        {
            // 40 ms is close to the 41.7 ms of a frame at 24 fps, so each frame lands near the
            // extrapolated time and does not snap.
            await Task.Delay(40);
            clock.Ingest(1, 0, 2, f, MidiTimeCodeType.TwentyFour);
        }
        Assert.Equal(0, snaps);
        // A jump from second 2 to second 10 moves past what extrapolation predicts, so exactly one
        // Snap is raised.
        clock.Ingest(1, 0, 10, 0, MidiTimeCodeType.TwentyFour);
        Assert.Equal(1, snaps);

        await WaitUntil(() => !clock.IsReceiving, what: "the clock to go stale");
        // After going stale the time holds at 01:00:10:00 = 3610 s exactly, with no extrapolation.
        Assert.Equal(3610, clock.CurrentSeconds);
        // A tick does not make a stale clock receive again.
        clock.Tick();
        Assert.False(clock.IsReceiving);

        // After a reset the next frame is a cold start again, at its own rate.
        clock.Reset();
        Assert.Equal(0, clock.CurrentSeconds);
        // After Reset, a frame is a cold start again and does not snap, even at a new rate.
        clock.Ingest(0, 0, 0, 29, MidiTimeCodeType.ThirtyDrop);
        Assert.Equal(1, snaps);
        Assert.True(clock.IsReceiving);
        Assert.Equal(MidiTimeCodeType.ThirtyDrop, clock.FrameRate);
        // Frame 29 at 29.97 fps is about 0.97 s.
        Assert.Equal(29 / 29.97, clock.CurrentSeconds, 0.1);
    }

    [Fact]
    public async Task TheSimulatorPlaysWithoutADeviceAndOnceAppliedIsTheSourceTheContainerHandsOut()
    {
        using var motion = new MotionBase();
        var chooser = Join(motion).Resolve<MtcSimulatorViewModel>();
        try
        {
            chooser.IsEnabledAsSourceTemp = true;
            // The simulator choice is persisted and only takes effect when the module next
            // registers, so a second Join is needed.
            chooser.ApplyCommand.Execute();

            // The choice is read when the module registers: the next start hands out the simulator.
            var container = Join(motion);
            var source = Assert.IsType<SimulatedPositionSource>(container.Resolve<IPlaybackPositionSource>());
            // The container hands out the simulator as IPlaybackPositionSource, and the player
            // uses that same instance.
            Assert.Same(source, container.Resolve<ScriptPlayer>().PositionSource);
            var simulator = container.Resolve<MtcSimulatorViewModel>();
            Assert.True(simulator.IsEnabledAsSourceTemp);

            simulator.Seek(10);
            // The simulator's time text shows seconds with hundredths, not frames.
            Assert.Equal("00:00:10.00", simulator.CurrentTimeText);
            simulator.PlayCommand.Execute();
            Assert.True(simulator.IsRunning);
            await WaitUntil(() => simulator.CurrentSeconds > 10.2, what: "the simulator to play");

            // Twice the speed, then backwards, each from where the playhead was.
            simulator.DoubleSpeedCommand.Execute();
            Assert.Equal(2.0, Rate(source), 0.3);
            simulator.ReverseCommand.Execute();
            Assert.True(simulator.IsReverse);
            // Reverse keeps the doubled speed and flips its sign.
            Assert.Equal(-2.0, Rate(source), 0.3);

            simulator.PauseCommand.Execute();
            var paused = source.GetTargetSeconds();
            Assert.Equal(0, Rate(source));
            // While paused the target time does not move.
            Assert.Equal(paused, source.GetTargetSeconds());
            simulator.Seek(-1.5);
            // A negative time is shown with a leading minus.
            Assert.Equal("-00:00:01.50", simulator.CurrentTimeText);
        }
        finally
        {
            // Turned off again so later tests' Joins get the MTC source.
            chooser.IsEnabledAsSourceTemp = false;
            chooser.ApplyCommand.Execute();
        }
    }

    /// <summary>Seconds of playhead per second of time, over 300 ms.</summary>
    private static double Rate(IPlaybackPositionSource source)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // The rate is measured over at least 300 ms. It is divided by the Stopwatch's measured
        // time rather than the nominal 300 ms, because the sleeps can overshoot.
        var start = source.GetTargetSeconds();
        while (clock.ElapsedMilliseconds < 300) Thread.Sleep(10);
        return (source.GetTargetSeconds() - start) / clock.Elapsed.TotalSeconds;
    }
}
