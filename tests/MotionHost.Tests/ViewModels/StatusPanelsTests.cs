/*
 * Checks the status panels, the print log and the warning history against the emulated platform
 * and turntable. Each view model is resolved from a container over the connected MotionBase. The
 * tests drive the platform with PowerUp, Neutral and PowerOff, and poll with WaitUntil because the
 * emulator answers asynchronously. FreezeAsync holds the emulator's freeze input until the host's
 * warning history reaches a given count.
 */
using MotionHost.Core;
using MotionHost.Core.Enums;
using MotionHost.Devices;
using MotionHost.Tests.Emulator;
using MotionHost.ViewModels;
using MotionHost.ViewModels.Settings;
using Prism.Ioc;
using static MotionHost.Tests.TestEnvironment;
using static MotionHost.Tests.ViewModels.ViewModelsHost;

namespace MotionHost.Tests.ViewModels;

/// <summary>The status panels and the warning history against the emulated devices.</summary>
[Collection(nameof(EmulatorCollection))]
public class StatusPanelsTests(EmulatorHost emulator)
{
    [Fact]
    public async Task ThePanelsFollowThePlatformAndTheTurntable()
    {
        using var motion = await emulator.ConnectAsync();
        await emulator.PlatformOffAsync(motion);
        var container = CreateContainer(motion);
        var status = container.Resolve<StatusViewModel>();
        var print = container.Resolve<PrintViewModel>();

        // Powering up and then going to neutral starts the rise to neutral.
        motion.PowerUp();
        await WaitUntil(() => motion.StatusWord == eState.STATE_PoweredUp, what: "PoweredUp");
        motion.Neutral();
        await WaitUntil(() => motion.StatusWord == eState.STATE_Ascending, what: "the rise");
        // Index 5 is the heave panel, compared with the emulator's Pos[5].
        var heave = status.DOFsViewModel.MotionBase.DOFs[5];
        // Requires more than 5 above the bottom pose and the panel within 2 of the emulator, so a
        // panel stuck at the start would fail.
        await WaitUntil(() => emulator.Platform.Pos[5] > motion.BottomPose[5] + 5 && Math.Abs(heave.ActualValue - emulator.Platform.Pos[5]) < 2,
            what: "the heave panel to follow the rise");

        // Self-check from where neutral cannot be reached is aborted; the print panel tells both.
        await emulator.PlatformOffAsync(motion);
        await WaitUntil(() => motion.StatusWord == eState.STATE_OFF, what: "OFF");
        await motion.SelfCheckAsync();
        Assert.Equal(["LangResSelfChecking", "LangResSelfCheckingAborted"], print.Messages);
        print.ClearCommand.Execute();
        Assert.Empty(print.Messages);

        var turntable = status.TurntableStatusViewModel.TurntableClient;
        Assert.Same(TurntableClient.Default, turntable);
        // PointAtTurntable aims the shared default client at the emulated turntable, and enabling
        // it connects.
        EmulatorHost.PointAtTurntable(turntable).IsEnable = true;
        try
        {
            await WaitUntil(() => turntable.IsConnected && turntable.StatusWord == emulator.Turntable.StatusWord, what: "the turntable status");
        }
        finally
        {
            // The shared default client is disabled so later tests do not find it connected.
            turntable.IsEnable = false;
        }
    }

    [Fact]
    public void PanelSwitchesAreSavedAndReadBack()
    {
        using var motion = new MotionBase();
        var container = CreateContainer(motion);
        var status = container.Resolve<StatusViewModel>();
        // Flipping the current value makes the test independent of whatever was saved before.
        var visible = status.IsDOFViewsVisible;

        status.IsDOFViewsVisible = !visible;
        status.IsPrintViewVisible = !status.IsPrintViewVisible;
        // The DOF switch also activates or deactivates the DOFs view model.
        Assert.Equal(!visible, status.DOFsViewModel.IsActive);

        var saved = new MainSettings();
        saved.Load();
        Assert.Equal(!visible, saved.IsDOFViewsVisible);
        Assert.Equal(status.IsPrintViewVisible, saved.IsPrintViewVisible);
        // A second resolve reads the saved switch back.
        var again = container.Resolve<StatusViewModel>();
        Assert.Equal(!visible, again.IsDOFViewsVisible);
        Assert.Equal(!visible, again.DOFsViewModel.IsActive);
        // Restores the DOF switch; the print-view switch is left flipped.
        status.IsDOFViewsVisible = visible;
    }

    [Fact]
    public async Task TheWarningHistoryListsEachNewWarningNewestFirstWithItsCodeTableText()
    {
        using var motion = await emulator.ConnectAsync();
        await emulator.PlatformOffAsync(motion);
        var statusBar = CreateContainer(motion).Resolve<StatusBarViewModel>();

        // The freeze input raises the motion-frozen warning, once at OFF and once powered up. After
        // the first, a stop and then a start command re-arm the platform and the warning clears.
        await FreezeAsync(motion, 1);
        // PowerOff returns the id of the message it sends, and LastMessageId matching it shows the
        // stop was answered.
        var stop = motion.PowerOff();
        await WaitUntil(() => motion.LastMessageId == stop, what: "the stop");
        motion.Neutral();
        await WaitUntil(() => motion.WarningCode == 0, what: "the warning to clear");
        motion.PowerUp();
        await WaitUntil(() => motion.StatusWord == eState.STATE_PoweredUp, what: "PoweredUp");
        await FreezeAsync(motion, 2);

        statusBar.ShowWarningInfoCommand.Execute();
        var box = OpenMessageBoxes().Single();
        var history = (WarningHisViewModel)((View)box.CustomizeContent!).DataContext!;
        // Newest first: the powered-up freeze comes before the one at OFF.
        Assert.Equal([eState.STATE_PoweredUp, eState.STATE_OFF], history.WarningHisList.Select(w => w.StatusWord));
        var newest = history.WarningHisList[0];
        Assert.Equal($"0x{MotionBase.WarningMotionFrozen:X}", newest.WarningCodeStr);
        var entry = motion.WarningCodeTable.Entries.Single(e => e.Code == MotionBase.WarningMotionFrozen);
        // Details hold the code table's text in one of its two languages.
        Assert.Contains(newest.Details, new[] { entry.Message, entry.MessageCn });
        // The status text ends with the numeric state value in parentheses.
        Assert.EndsWith($"({(ushort)eState.STATE_PoweredUp})", newest.StatusWordStr);

        // One box at a time: a second click while it is open opens nothing.
        statusBar.ShowWarningInfoCommand.Execute();
        Assert.Single(OpenMessageBoxes());
        box.Click("LangResOK");
        Assert.Empty(OpenMessageBoxes());
        await emulator.PlatformOffAsync(motion);
    }

    /// <summary>Holds the freeze input until the host has the warning in its history.</summary>
    private async Task FreezeAsync(MotionBase motion, int historyCount)
    {
        // Bit 1 (0x02) is the input this helper uses as the freeze input.
        emulator.Platform.DigitalInputs |= 0x02;
        try
        {
            await WaitUntil(() => motion.WarningHisList.Count == historyCount, what: "the warning");
        }
        finally
        {
            // Clears only that bit, even if the poll fails, leaving any other inputs as they were.
            emulator.Platform.DigitalInputs &= unchecked((byte)~0x02);
        }
    }
}
