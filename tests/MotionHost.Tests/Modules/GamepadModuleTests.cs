/*
 * Joins the gamepad module into a container with a MotionBase on the shared emulator, and drives a
 * Gamepad by setting its Input and polling it as a plugged-in pad would be read. The tests follow
 * the session through the view model's IsWorking and IsConnected, the platform's StatusWord and
 * the DOFs' actual values. They cover start, stop and return to neutral, the dead zone, the roll
 * limit, a session ended by another sender, speed steps and the card's visibility.
 */
using Gamepad;
using MotionHost.Core;
using MotionHost.Core.Enums;
using MotionHost.Modules.Gamepad.ViewModels;
using MotionHost.Tests.Emulator;
using MotionHost.ViewModels.MovementCommands;
using Prism.Ioc;
using Prism.Modularity;
using static Gamepad.Constants;
using static MotionHost.Tests.TestEnvironment;
using static MotionHost.Tests.ViewModels.ViewModelsHost;

namespace MotionHost.Tests.Modules;

/// <summary>
/// The gamepad module joined as the program joins it (GamepadModule adds its card to the movement
/// commands; the container builds the gamepad page), a pad plugged in at index 0, the platform
/// emulated.
/// </summary>
[Collection(nameof(EmulatorCollection))]
public sealed class GamepadModuleTests(EmulatorHost emulator)
{
    private static ContainerExtension Join(MotionBase motion)
    {
        var container = CreateContainer(motion);
        IModule module = new GamepadModule();
        module.RegisterTypes(container);
        module.OnInitialized(container);
        return container;
    }

    /// <summary>
    /// Connects, switches the platform off, powers it up and moves to neutral, the state both
    /// session tests start from.
    /// </summary>
    private async Task<MotionBase> NeutralAsync()
    {
        var motion = await emulator.ConnectAsync();
        await emulator.PlatformOffAsync(motion);
        motion.PowerUp();
        await WaitUntil(() => motion.StatusWord == eState.STATE_PoweredUp, what: "PoweredUp");
        await motion.NeutralAndWait();
        return motion;
    }

    /// <summary>Holds <paramref name="input"/> on the pad and reads it, as the next poll does.</summary>
    private static void Hold(global::Gamepad.Gamepad pad, GamepadData input)
    {
        pad.Input = input;
        pad.PollGamepadState();
    }

    private static void Press(global::Gamepad.Gamepad pad, ButtonFlags button)
    {
        // A held poll followed by an empty one gives each Press a single down-then-up change of
        // the button.
        Hold(pad, new GamepadData { Buttons = button });
        Hold(pad, default);
    }

    [Fact]
    public async Task SticksTriggersAndTheDPadMoveThePoseEachFrameAndStartAndBackStartStopAndReturnToNeutral()
    {
        using var motion = await NeutralAsync();
        var container = Join(motion);
        var card = container.Resolve<MovementCommandsViewModel>().Categories.Single(c => c.ViewName == "GamepadView");
        Assert.True(card.IsVisible);
        var vm = container.Resolve<GamepadViewModel>();
        var pad = vm.Gamepad;
        var working = new List<bool>();
        // Each IsWorking change is recorded in order, under a lock because the change can arrive
        // off the test thread.
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.IsWorking)) lock (working) working.Add(vm.IsWorking); };
        try
        {
            // The view model reports IsConnected only after the pad is plugged in.
            pad.IsPluggedIn = true;
            await WaitUntil(() => vm.IsConnected, what: "the pad");
            Press(pad, ButtonFlags.Start);
            await WaitUntil(() => vm.IsWorking && motion.StatusWord == eState.STATE_Running, what: "the gamepad session running");

            // Left stick right, left trigger and D-pad up: roll, yaw and heave grow frame by frame.
            Hold(pad, new GamepadData { LeftThumbStickPosition = new(short.MaxValue, 0), LeftTriggerPressure = 255, Buttons = ButtonFlags.DPadUp });
            // Full right on the left stick reads as LStickX 15.
            Assert.True(vm.LStickX == 15 && vm.IsLeftTriggerPressed && vm.IsButtonDigitalPadUpPressed);
            await WaitUntil(() => motion.DOFs[0].ActualValue > 1 && motion.DOFs[2].ActualValue > 1 && motion.DOFs[5].ActualValue > 20, what: "roll, yaw and heave");
            // DOFs 1 and 3 are driven by nothing held here and must stay within 0.05 of zero.
            Assert.True(MathF.Abs(motion.DOFs[1].ActualValue) < 0.05f && MathF.Abs(motion.DOFs[3].ActualValue) < 0.05f);
            // Right stick up-left and the right trigger: surge and sway, yaw back.
            Hold(pad, new GamepadData { RightThumbStickPosition = new(short.MinValue, short.MaxValue), RightTriggerPressure = 255 });
            // Yaw falling below zero shows the right trigger turning it the other way.
            await WaitUntil(() => motion.DOFs[3].ActualValue > 20 && motion.DOFs[4].ActualValue > 20 && motion.DOFs[2].ActualValue < 0, what: "surge, sway and yaw back");
            Hold(pad, default);

            // Back: the platform goes to neutral, then the session goes on from there.
            Press(pad, ButtonFlags.Back);
            // Three IsWorking changes, true at start, then false for the trip to neutral, then
            // true again, with 20 seconds allowed.
            await WaitUntil(() => { lock (working) return working.Count == 3; }, 20_000, "back to neutral and on");
            Assert.Equal([true, false, true], working);
            await WaitUntil(() => motion.StatusWord == eState.STATE_Running, what: "running again");
            // After the return every DOF is within 0.1 of zero.
            Assert.All(motion.DOFs, d => Assert.Equal(0, d.ActualValue, 0.1f));

            // Start again ends the session: the pose holds.
            Press(pad, ButtonFlags.Start);
            // Checked straight after Press with no wait, so the session must end within the poll
            // itself.
            Assert.False(vm.IsWorking);
            Hold(pad, new GamepadData { LeftThumbStickPosition = new(short.MaxValue, 0) });
            // Twenty more status frames with the stick held and roll still near zero show that the
            // pose no longer follows the pad.
            var frames = motion.ReceiveCount;
            await WaitUntil(() => motion.ReceiveCount > frames + 20, what: "status frames");
            Assert.Equal(0, motion.DOFs[0].ActualValue, 0.1f);
        }
        finally
        {
            // Unplugged and stopped in finally so that a failed test leaves no pad polling into
            // the next one.
            pad.IsPluggedIn = false;
            pad.Stop();
            await emulator.PlatformOffAsync(motion);
        }
    }

    [Fact]
    public async Task SmallDeflectionsAreIgnoredThePoseStopsAtTheLimitsAndAnotherSenderEndsTheSession()
    {
        using var motion = await NeutralAsync();
        var vm = Join(motion).Resolve<GamepadViewModel>();
        var pad = vm.Gamepad;
        try
        {
            pad.IsPluggedIn = true;
            // A roll limit of 1.5 makes the limit visible within the range checked below.
            motion.MaxRoll = 1.5f;
            Press(pad, ButtonFlags.Start);
            await WaitUntil(() => vm.IsWorking && motion.StatusWord == eState.STATE_Running, what: "the gamepad session running");

            // Inside the dead zone (3000 of 32767) the stick does nothing.
            Hold(pad, new GamepadData { LeftThumbStickPosition = new(2900, 0) });
            // Fifty status frames with 2900, under the 3000 dead zone, must leave roll within 0.01
            // of zero.
            var frames = motion.ReceiveCount;
            await WaitUntil(() => motion.ReceiveCount > frames + 50, what: "status frames");
            Assert.Equal(0, motion.DOFs[0].ActualValue, 0.01f);

            // Full tilt: the roll rises to the limit (the filter overshoots it a little) and no further.
            Hold(pad, new GamepadData { LeftThumbStickPosition = new(short.MaxValue, 0) });
            await WaitUntil(() => motion.DOFs[0].ActualValue > 1.4f, what: "roll at the limit");
            frames = motion.ReceiveCount;
            await WaitUntil(() => motion.ReceiveCount > frames + 100, what: "status frames");
            // 100 frames after roll passes 1.4 it must still lie between 1.4 and 1.6 around the
            // 1.5 limit.
            Assert.InRange(motion.DOFs[0].ActualValue, 1.4f, 1.6f);

            // Another pane sends a pose: the gamepad gives the platform up.
            Hold(pad, default);
            // Each poll sends a zero pose as another sender until the gamepad gives the platform
            // up; the wait ends once IsWorking is false.
            await WaitUntil(() =>
            {
                if (!vm.IsWorking) return true;
                motion.Move(0, 0, 0, 0, 0, 0);
                return false;
            }, what: "the session to end");
        }
        finally
        {
            pad.IsPluggedIn = false;
            pad.Stop();
            await emulator.PlatformOffAsync(motion);
        }
    }

    [Fact]
    public async Task SpeedStepsByHalvesBetweenAHalfAndTenAndTheCardHidesWhileFollowingStrokes()
    {
        using var motion = await emulator.ConnectAsync();
        var container = Join(motion);
        var card = container.Resolve<MovementCommandsViewModel>().Categories.Single(c => c.ViewName == "GamepadView");
        var vm = container.Resolve<GamepadViewModel>();
        var pad = vm.Gamepad;
        try
        {
            pad.IsPluggedIn = true;
            Press(pad, ButtonFlags.Y);
            // One Y press giving 1.5 means the speed starts at 1.0.
            Assert.Equal(1.5f, vm.Speed);
            for (var i = 0; i < 25; i++) Press(pad, ButtonFlags.Y);
            // 25 more half steps from 1.5 would reach 14, so 10 shows the upper clamp.
            Assert.Equal(10f, vm.Speed);
            for (var i = 0; i < 25; i++) Press(pad, ButtonFlags.A);
            // 25 A presses from 10 would reach -2.5, so 0.5 shows the lower clamp.
            Assert.Equal(0.5f, vm.Speed);

            // The platform is powered off and up again; the card is visible while PoweredUp and
            // hides only once in follow-up.
            await emulator.PlatformOffAsync(motion);
            motion.PowerUp();
            await WaitUntil(() => motion.StatusWord == eState.STATE_PoweredUp, what: "PoweredUp");
            Assert.True(card.IsVisible);
            await motion.FollowUpAndWait();
            await WaitUntil(() => !card.IsVisible, what: "the card hidden in follow-up");
            await emulator.PlatformOffAsync(motion);
            await WaitUntil(() => card.IsVisible, what: "the card back");
        }
        finally
        {
            pad.IsPluggedIn = false;
            pad.Stop();
            await emulator.PlatformOffAsync(motion);
        }
    }
}
