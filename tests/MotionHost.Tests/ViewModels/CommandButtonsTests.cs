/*
 * Drives CommandButtonsViewModel against the shared emulated platform and checks which commands
 * can run in each platform state. Each test connects, turns the platform off, and resolves the
 * buttons from a container built around the connected MotionBase. It then executes commands and
 * polls StatusWord with WaitUntil, because state changes arrive through status frames rather than
 * at once. The second test adds a local IMotionInterlock to show how blocking and an unknown state
 * word gate the commands.
 */
using MotionHost.Core;
using MotionHost.Core.Enums;
using MotionHost.Tests.Emulator;
using MotionHost.ViewModels;
using Prism.Ioc;
using static MotionHost.Tests.TestEnvironment;
using static MotionHost.Tests.ViewModels.ViewModelsHost;

namespace MotionHost.Tests.ViewModels;

/// <summary>The command buttons of the main screen against the emulated platform.</summary>
[Collection(nameof(EmulatorCollection))]
public class CommandButtonsTests(EmulatorHost emulator)
{
    [Fact]
    public async Task TheButtonsPowerUpRaiseRunLowerAndStopThePlatform()
    {
        using var motion = await emulator.ConnectAsync();
        // The test starts from OFF because the emulator is shared across the collection, and an
        // earlier test may have left it powered.
        await emulator.PlatformOffAsync(motion);
        var buttons = CreateContainer(motion).Resolve<CommandButtonsViewModel>();
        await WaitUntil(() => motion.StatusWord == eState.STATE_OFF, what: "OFF");

        // Motor power off: only the power switch and the emergency stop.
        Assert.True(buttons.ServoToggleCommand.CanExecute());
        Assert.True(buttons.EmergCommand.CanExecute());
        Assert.False(buttons.RunCommand.CanExecute());
        Assert.False(buttons.NeutralCommand.CanExecute());
        Assert.False(buttons.DescendCommand.CanExecute());

        buttons.ServoToggleCommand.Execute();
        await WaitUntil(() => motion.StatusWord == eState.STATE_PoweredUp, what: "PoweredUp");
        Assert.True(buttons.RunCommand.CanExecute());
        Assert.True(buttons.NeutralCommand.CanExecute());
        Assert.True(buttons.DescendCommand.CanExecute());
        Assert.True(buttons.ServoToggleCommand.CanExecute());

        buttons.NeutralCommand.Execute();
        await WaitUntil(() => motion.StatusWord == eState.STATE_Zeroing, what: "the rise to neutral");
        Assert.False(buttons.ServoToggleCommand.CanExecute());
        // The rise takes seconds; the platform is put at neutral to go on.
        emulator.Platform.StatusWord = eState.STATE_Neutral;
        await WaitUntil(() => motion.StatusWord == eState.STATE_Neutral, what: "Neutral");

        buttons.RunCommand.Execute();
        await WaitUntil(() => motion.StatusWord == eState.STATE_Running, what: "Running");
        buttons.DescendCommand.Execute();
        // Either state is accepted because the descent may already be over by the time a frame is
        // read.
        await WaitUntil(() => motion.StatusWord is eState.STATE_MovingToNeutral or eState.STATE_Neutral, what: "the way down");
        buttons.EmergCommand.Execute();
        await WaitUntil(() => motion.StatusWord == eState.STATE_Emergency, what: "Emergency");
        // In Emergency the power switch is not offered.
        Assert.False(buttons.ServoToggleCommand.CanExecute());

        await emulator.PlatformOffAsync(motion);
        motion.Disconnect();
        // Once disconnected, even the emergency stop can no longer execute.
        Assert.False(buttons.EmergCommand.CanExecute());
        Assert.False(buttons.RunCommand.CanExecute());
    }

    [Fact]
    public async Task AnInterlockBlocksRunAndNeutralButNotDescendAndAnUnknownStateOffersThePowerSwitch()
    {
        using var motion = await emulator.ConnectAsync();
        await emulator.PlatformOffAsync(motion);
        var buttons = CreateContainer(motion).Resolve<CommandButtonsViewModel>();
        motion.PowerUp();
        await WaitUntil(() => motion.StatusWord == eState.STATE_PoweredUp, what: "PoweredUp");
        var canExecuteChanges = 0;
        // The assertions run right after Block with no wait, so the buttons must re-evaluate
        // synchronously from the interlock's IsBlockingChanged event.
        buttons.RunCommand.CanExecuteChanged += (_, _) => canExecuteChanges++;

        var interlock = new Interlock();
        motion.AddInterlock(interlock);
        interlock.Block();
        Assert.True(canExecuteChanges > 0);
        Assert.False(buttons.RunCommand.CanExecute());
        Assert.False(buttons.NeutralCommand.CanExecute());
        // Descend stays available under the block, while Run and Neutral do not.
        Assert.True(buttons.DescendCommand.CanExecute());

        // A state word the host does not know: the power switch is offered only while unblocked.
        emulator.Platform.StatusWord = (eState)200;
        await WaitUntil(() => !motion.IsStatusWordValid, what: "the unknown state");
        Assert.False(buttons.ServoToggleCommand.CanExecute());
        interlock.Release();
        // Release alone brings back both the switch and Run at once, even with the state word
        // still unknown.
        Assert.True(buttons.ServoToggleCommand.CanExecute());
        Assert.True(buttons.RunCommand.CanExecute());

        await emulator.PlatformOffAsync(motion);
    }

    /// <summary>
    /// Each method sets IsBlocking before raising IsBlockingChanged, so handlers read the new
    /// value.
    /// </summary>
    private sealed class Interlock : IMotionInterlock
    {
        public bool IsBlocking { get; private set; }
        public string Reason => "test interlock";
        public event EventHandler? IsBlockingChanged;

        public void Block() { IsBlocking = true; IsBlockingChanged?.Invoke(this, EventArgs.Empty); }
        public void Release() { IsBlocking = false; IsBlockingChanged?.Invoke(this, EventArgs.Empty); }
    }
}
