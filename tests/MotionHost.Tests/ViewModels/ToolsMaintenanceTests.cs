/*
 * Takes the maintenance view model through a full cycle on the emulated platform. An attempt from
 * power off is refused. After power-up, entry follows a confirmation. One leg is then enabled and
 * jogged, and a controller restart ends maintenance. Resource lookup returns the key, so message
 * boxes and toasts are matched by their resource keys and clicked in the shared message box
 * manager. Dispose closes any boxes still open, so the next test starts with none.
 */
using MotionHost.Core.Enums;
using MotionHost.Tests.Emulator;
using MotionHost.ViewModels;
using MotionHost.ViewModels.Toasts;
using Prism.Ioc;
using static MotionHost.Tests.TestEnvironment;
using static MotionHost.Tests.ViewModels.ViewModelsHost;

namespace MotionHost.Tests.ViewModels;

/// <summary>The maintenance window against the emulated platform.</summary>
[Collection(nameof(EmulatorCollection))]
public sealed class ToolsMaintenanceTests(EmulatorHost emulator) : IDisposable
{
    [Fact]
    public async Task MaintenanceIsEnteredFromPowerOnALegIsJoggedAndTheControllerRestarted()
    {
        using var motion = await emulator.ConnectAsync();
        // Starting from OFF makes the first entry attempt the refused case.
        await emulator.PlatformOffAsync(motion);
        var maintenance = CreateContainer(motion).Resolve<MaintenanceViewModel>();
        // The restart reports through toasts, which are checked later, so a manager must be set
        // before then.
        maintenance.ToastManager = new ToastManager();
        await WaitUntil(() => motion.StatusWord == eState.STATE_OFF, what: "OFF");

        // From power off the window only says where maintenance can be entered from.
        Assert.True(maintenance.EnterMaintenanceModeCommand.CanExecute());
        maintenance.EnterMaintenanceModeCommand.Execute();
        // Clicking OK dismisses the hint, and the mode stays unchanged.
        OpenMessageBoxes().Single(b => b.Message == "LangResMaintenanceEntryStateHint").Click("LangResOK");
        Assert.False(maintenance.IsInMaintenance);

        motion.PowerUp();
        await WaitUntil(() => motion.StatusWord == eState.STATE_PoweredUp, what: "PoweredUp");
        maintenance.EnterMaintenanceModeCommand.Execute();
        // Single() with no predicate also asserts that the confirmation is the only box open.
        var confirm = OpenMessageBoxes().Single();
        Assert.Equal("LangResMaintenanceEnterConfirmMessage", confirm.WarningMessage);
        confirm.Click("LangResEnterMaintenanceMode");
        await WaitUntil(() => maintenance.IsInMaintenance, what: "maintenance");
        Assert.False(maintenance.EnterMaintenanceModeCommand.CanExecute());

        // One leg at a time is enabled, and only an enabled leg jogs.
        var leg = maintenance.Legs[1];
        Assert.True(leg.CanEnable);
        Assert.False(leg.PositiveDownCommand.CanExecute());
        // Enabling leg 2 clears leg 1, and enabling leg 1 again clears leg 2.
        leg.Enable = true;
        maintenance.Legs[2].Enable = true;
        Assert.False(leg.Enable);
        leg.Enable = true;
        Assert.False(maintenance.Legs[2].Enable);
        // The test expects Legs[1] to move emulator actuator 1.
        var before = motion.Actuators[1].Stroke;
        leg.Velocity = 10;
        leg.PositiveDownCommand.Execute();
        Assert.True(leg.IsJogging);
        Assert.False(leg.CanEditVelocity);
        await WaitUntil(() => motion.Actuators[1].Stroke > before + 2, what: "stroke 2 to lengthen");
        // The up command ends the jog that the down command started.
        leg.JogUpCommand.Execute();
        Assert.False(leg.IsJogging);

        // Leaving maintenance restarts the controller: no status for a while, then power off.
        Assert.True(maintenance.RestartControllerCommand.CanExecute());
        maintenance.RestartControllerCommand.Execute();
        OpenMessageBoxes().Single().Click("LangResRestartController");
        Assert.Equal("LangResMaintenanceRestartHint", maintenance.ToastManager.Toasts.Single().Text);
        // While restarting, the controller sends no status, so the wait needs both a reconnect and
        // OFF, and allows 20 s.
        await WaitUntil(() => motion.IsConnected && motion.StatusWord == eState.STATE_OFF, 20_000, "the restarted controller");
        Assert.False(maintenance.IsInMaintenance);
    }

    public void Dispose() => CloseAllMessageBoxes();
}
