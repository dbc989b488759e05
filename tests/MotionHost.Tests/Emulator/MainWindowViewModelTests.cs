/*
 * Tests the emulator window's model over the shared emulated platform and turntable taken from the
 * collection fixture. Each test builds its own model over the fixture's emulators, then drives
 * them through a connected MotionBase or through the model's switches. It polls with WaitUntil
 * until the window's strings and values match the emulators' live state. The fixture is shared, so
 * every switch a test flips (auto mode, DI1, the turntable) is put back in a finally block,
 * leaving the defaults for later tests.
 */
using Emulator;
using Emulator.Parameters.Turntable;
using MotionHost.Core;
using MotionHost.Core.Enums;
using static MotionHost.Tests.TestEnvironment;

namespace MotionHost.Tests.Emulator;

/// <summary>
/// The emulator window's model over the emulated platform and turntable, joined as MainWindow
/// joins them: what the window shows, and what its switches change in the emulators.
/// </summary>
[Collection(nameof(EmulatorCollection))]
public class MainWindowViewModelTests(EmulatorHost emulator)
{
    [Fact]
    public async Task TheWindowShowsTheStateTheHostDrivesThePlatformToAndTheTurntable()
    {
        var vm = new MainWindowViewModel(emulator.Platform, emulator.Turntable);
        var poseUpdates = 0;
        vm.UDPDataReceived += (_, _) => Interlocked.Increment(ref poseUpdates);
        using var motion = await emulator.ConnectAsync();
        // Forcing OFF first lets PowerUp start from a known state, whatever the previous test
        // left.
        await emulator.PlatformOffAsync(motion);

        motion.PowerUp();
        // The substate, heave and turntable status are compared with the emulators' live values
        // rather than constants, so the condition holds whatever pose the platform settles in.
        await WaitUntil(() => vm.StatusWord == StatusWordConverter.StatusWordToString(eState.STATE_PoweredUp)
                              && vm.SubState == StatusWordConverter.MotionStateToString(emulator.Platform.SubState)
                              && vm.Heave == emulator.Platform.Pos[5]
                              && vm.TurntableStatusWord == StatusWordConverter.StatusWordToString(emulator.Turntable.StatusWord),
            what: "the powered-up platform and the turntable in the window");
        // The settled platform rests below neutral, so its heave is not the model's initial 0.
        Assert.NotEqual(0f, vm.Heave);
        // The counter is raised on the event's thread, hence Interlocked on write and
        // Volatile.Read here.
        Assert.True(Volatile.Read(ref poseUpdates) > 0, "the 3D view's pose updates");

        motion.PowerOff();
        await WaitUntil(() => vm.StatusWord == StatusWordConverter.StatusWordToString(eState.STATE_OFF), what: "OFF in the window");
    }

    [Fact]
    public async Task DigitalInputsReachTheHostAndLeavingAutoModeSilencesTheStatusFrames()
    {
        var vm = new MainWindowViewModel(emulator.Platform, emulator.Turntable);
        using var motion = await emulator.ConnectAsync();
        try
        {
            vm.DI1 = true;
            // DI1 alone shows as 1 in the host's DIword, so this proves the input travelled in the
            // status frames.
            await WaitUntil(() => motion.DIword == 1, what: "DI1 in the status frames");

            // Leaving auto mode also stops the turntable's sending, checked at once.
            vm.IsUDPMode = false;
            Assert.False(emulator.Turntable.CanSendMsg);
            // A frame already on its way still lands; after that the platform sends nothing.
            await Task.Delay(50);
            // Sampled after a 50 ms grace period, then compared 200 ms later: any change means the
            // platform still sends.
            var frames = motion.ReceiveCount;
            await Task.Delay(200);
            Assert.Equal(frames, motion.ReceiveCount);
        }
        finally
        {
            // Restored in finally so a failed assert can't leave the shared emulators silent for
            // the next tests.
            vm.IsUDPMode = true;
            vm.DI1 = false;
        }
        // DIword back at 0 shows both that frames flow again and that DI1 was cleared.
        await WaitUntil(() => motion.DIword == 0, what: "status frames again, DI1 off");
    }

    [Fact]
    public void TheTurntableSwitchStopsAndRestartsTheTurntableAndKeepsTheChoice()
    {
        var vm = new MainWindowViewModel(emulator.Platform, emulator.Turntable);
        try
        {
            vm.TurntableEnabled = false;
            Assert.False(emulator.Turntable.IsRunning);
            // A freshly loaded settings object shows the switch saved the choice, not only changed
            // the in-memory Default.
            Assert.False(SavedTurntableAddresses().Enabled);
        }
        finally
        {
            vm.TurntableEnabled = true;
        }
        Assert.True(emulator.Turntable.IsRunning);
        Assert.True(SavedTurntableAddresses().Enabled);
    }

    /// <summary>
    /// A new instance loaded from storage, so the asserts see what was written to disk rather than
    /// the shared Default object.
    /// </summary>
    private static TurntableIPAddressSettings SavedTurntableAddresses()
    {
        var saved = new TurntableIPAddressSettings();
        saved.Load();
        return saved;
    }
}
