/*
 * Exercises DesktopMainViewModel through a Prism container built either on the shared emulated
 * platform or, where no link is needed, on an unconnected MotionBase. The first test registers a
 * plain View under each card name and adds the movement region by hand, so navigation works
 * without a window. Popups are recorded in the PopupService's Opened list. Message boxes are taken
 * from OpenMessageBoxes and answered with Click. Platform state changes are awaited with
 * WaitUntil, since they arrive through status frames.
 */
using MotionHost.Core;
using MotionHost.Core.Enums;
using MotionHost.Tests.Emulator;
using MotionHost.ViewModels;
using MotionHost.ViewModels.MovementCommands;
using Prism.Events;
using Prism.Ioc;
using Prism.Navigation.Regions;
using static MotionHost.Tests.TestEnvironment;
using static MotionHost.Tests.ViewModels.ViewModelsHost;

namespace MotionHost.Tests.ViewModels;

/// <summary>The desktop main screen: movement cards, tools menu and the commands behind it.</summary>
[Collection(nameof(EmulatorCollection))]
public class MainViewTests(EmulatorHost emulator)
{
    /// <summary>
    /// The exact card order the screen must show, including the module card the test adds at
    /// display order 4.
    /// </summary>
    private static readonly string[] CardViews =
        ["JogView", "P2PView", "SineView", "FilePlayView", "GameDataView", "SeaWaveView", "ReversingSequenceView", "StepSignalView", "StrokesPercentView"];

    [Fact]
    public async Task TheMainScreenShowsItsCardsAndToolsAndOpensWhatTheyName()
    {
        using var motion = await emulator.ConnectAsync();
        await emulator.PlatformOffAsync(motion);
        var popups = new PopupService();
        var container = CreateContainer(motion, popups);
        // Each card name resolves to a plain View, so the region can navigate to it.
        foreach (var view in CardViews) container.Register<object, View>(view);
        var regions = container.Resolve<IRegionManager>();
        // The region is added by hand because no window creates it here.
        regions.Regions.Add(new Region(NavigateAddresses.MovementCommandsRegion));
        var main = container.Resolve<DesktopMainViewModel>();

        // A module adds its card between the built-in ones, shown while the platform has power.
        main.MovementCommandsViewModel.AddCategory(new MovementCategoryItem
        {
            HeaderProvider = () => "LangResGameData_Caps",
            ViewName = "GameDataView",
            DisplayOrder = 4,
            VisibilityPredicate = () => motion.StatusWord != eState.STATE_OFF,
        });
        // DisplayOrder 4 puts GameDataView after FilePlayView. The container resolves the same
        // MovementCommandsViewModel that holds the added card.
        var cards = container.Resolve<MovementCommandsViewModel>().Categories;
        Assert.Equal(CardViews, cards.Select(c => c.ViewName));
        var gameData = cards.Single(c => c.ViewName == "GameDataView");
        await WaitUntil(() => motion.StatusWord == eState.STATE_OFF, what: "OFF");
        Assert.False(gameData.IsVisible);
        motion.PowerUp();
        // Once the platform leaves OFF, the card shows through its predicate with no further call
        // from the test.
        await WaitUntil(() => gameData.IsVisible, what: "the card to show");

        // Choosing a card shows its view below the cards.
        var region = regions.Regions[NavigateAddresses.MovementCommandsRegion];
        main.MovementCommandsViewModel.NavigateCommand.Execute("P2PView");
        var p2p = Assert.Single(region.ActiveViews);
        main.MovementCommandsViewModel.NavigateCommand.Execute("SineView");
        Assert.NotSame(p2p, Assert.Single(region.ActiveViews));
        // Going back in the region's journal brings back the same P2P view instance, not a new
        // one.
        region.NavigationService.Journal.GoBack();
        Assert.Same(p2p, Assert.Single(region.ActiveViews));

        Assert.Equal(
            ["LangResMenuSettings", "LangResMenuIO", "LangResMenuSelfCheck", "LangResMenuMaintenanceWindow", "LangResEnterMaintenanceMode",
             "LangResRestartController", "LangResReset", "LangResMenuLinkDiagnostics", "LangResMenuActuatorLoadReports", "LangResShowLogsAndSettingsDir"],
            main.ToolsMenu.Select(i => i.Header));

        ShowSettingsWindowRequest? request = null;
        container.Resolve<IEventAggregator>().GetEvent<ShowSettingsWindowEvent>().Subscribe(r => request = r);
        main.SettingsCommand.Execute();
        // A null Page asks for the settings window with no page chosen.
        Assert.Null(Assert.IsType<ShowSettingsWindowRequest>(request).Page);

        main.LinkDiagnosticsCommand.Execute();
        main.ActuatorLoadReportsCommand.Execute();
        main.MaintenanceWindowCommand.Execute();
        Assert.Equal(["OpenLinkDiagnostics", "OpenActuatorLoadReports", "OpenMaintenance"], popups.Opened);

        // The IO command's task ends only after its box is closed, so it is awaited after the
        // GoBack click.
        var io = main.IOCommand.Execute();
        var ioBox = OpenMessageBoxes().Single();
        Assert.IsType<IOSettingsViewModel>(((View)ioBox.CustomizeContent!).DataContext);
        ioBox.Click("LangResGoBack");
        await io;

        main.LicenseCommand.Execute();
        var licenceBox = OpenMessageBoxes().Single();
        Assert.Equal("LangResLicenseTitle", licenceBox.Title);
        Assert.IsType<LicenseViewModel>(((View)licenceBox.CustomizeContent!).DataContext);
        licenceBox.Click("LangResGoBack");

        main.HelpCommand.Execute();
        var about = Assert.IsType<AboutViewModel>(((View)OpenMessageBoxes().Single().CustomizeContent!).DataContext);
        Assert.Equal("Version:1.2.3.9000", about.Version);
        Assert.Equal($"Build Date:{new DateOnly(2024, 8, 22)}", about.BuildDate);
        OpenMessageBoxes().Single().Click("LangResOK");

        // Self-check starts from a powered platform and blocks a second start while it runs.
        await WaitUntil(() => motion.StatusWord == eState.STATE_PoweredUp, what: "PoweredUp");
        // Self-check needs PoweredUp, so that state is awaited first. The Emergency call then
        // aborts the running check.
        main.SelfCheckCommand.Execute();
        await WaitUntil(() => motion.IsSelfChecking, what: "the self-check");
        Assert.False(main.SelfCheckCommand.CanExecute());
        motion.Emergency();
        await WaitUntil(() => !motion.IsSelfChecking, what: "the self-check to be aborted");

        // Reset asks first; confirmed, the controller restarts, so its link drops and comes back.
        main.ResetCommand.Execute();
        // Only the Reset button in the prompt restarts the controller. The link's drop and return
        // are polled with long limits.
        OpenMessageBoxes().Single().Click("LangResReset");
        Assert.Empty(OpenMessageBoxes());
        await WaitUntil(() => !motion.IsConnected, 10_000, "the controller to restart");
        await WaitUntil(() => motion.IsConnected, 15_000, "the controller to come back");
        await emulator.PlatformOffAsync(motion);
    }

    [Fact]
    public void CardsAndMenuFollowTheLanguageAndTheLicencePopupOpensItsSettingsPage()
    {
        using var motion = new MotionBase();
        var container = CreateContainer(motion);
        var main = container.Resolve<DesktopMainViewModel>();
        var changed = new List<string?>();
        main.MovementCommandsViewModel.Categories[0].PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        main.ToolsMenu[0].PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        var events = container.Resolve<IEventAggregator>();

        // One language change raises Header once on the first card and once on the first tools
        // item.
        events.GetEvent<LanguageChangedEvent>().Publish("en");
        Assert.Equal(["Header", "Header"], changed);

        ShowSettingsWindowRequest? request = null;
        events.GetEvent<ShowSettingsWindowEvent>().Subscribe(r => request = r);
        events.GetEvent<ShowLicensePopupEvent>().Publish();
        // The licence popup event opens settings at page 5.
        Assert.Equal(5, request?.Page);

        // Not connected: self-check and reset are off.
        Assert.False(main.SelfCheckCommand.CanExecute());
        Assert.False(main.ResetCommand.CanExecute());
    }

    [Fact]
    public async Task SelfCheckFromAnOffPlatformSaysWhyInsteadOfStarting()
    {
        using var motion = await emulator.ConnectAsync();
        await emulator.PlatformOffAsync(motion);
        var main = CreateContainer(motion).Resolve<DesktopMainViewModel>();
        await WaitUntil(() => motion.StatusWord == eState.STATE_OFF, what: "OFF");

        // From OFF the command still executes, but it answers with a message box, and the
        // self-check does not start.
        main.SelfCheckCommand.Execute();
        var blocked = OpenMessageBoxes().Single();
        Assert.Equal("LangResStartBlockedOff", blocked.Message);
        Assert.False(motion.IsSelfChecking);
        blocked.Click("LangResOK");

        main.ResetCommand.Execute();
        // Cancel closes the reset prompt and leaves the link up.
        OpenMessageBoxes().Single().Click("LangResCancel");
        Assert.Empty(OpenMessageBoxes());
        Assert.True(motion.IsConnected);
    }
}
