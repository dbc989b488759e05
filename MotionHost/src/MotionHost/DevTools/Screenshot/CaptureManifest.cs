/*
 * Builds the ordered list of screenshot jobs for the application. Each job pairs a capture step,
 * which puts the UI into a chosen state and returns the Visual to render, with a restore step that
 * undoes that state. Jobs cover the main window at a fixed design size, dialogs shown through a
 * message-box manager, separate tool and settings windows, and cropped close-ups that SnapshotOf
 * draws into a new DrawingVisual. Each job factory keeps its state in captured local variables:
 * the capture step records original values and the objects it opened, and the restore step reads
 * them, puts things back and clears them, so a restore belongs to the capture of the same job.
 * Elements are found by name through VisualTreeSearch, and view models come from the Prism
 * container or from the active views of regions. Every job that captures the main window or a part
 * of it first forces the window to its design size.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using MessageBox.Shared;
using MotionHost.Core;
using MotionHost.Modules.GameData.ViewModels;
using MotionHost.ViewModels;
using MotionHost.ViewModels.MovementCommands;
using Prism.Ioc;
using Prism.Navigation;
using Prism.Navigation.Regions;
using Valteno.ScreenshotKit;

namespace MotionHost.DevTools.Screenshot;

public static class CaptureManifest
{
    /// <summary>
    /// Design size of the main window in device-independent pixels. EnsureMainWindowSize applies it
    /// before every main-window capture, so those pictures and their crops are taken at one fixed
    /// size.
    /// </summary>
    internal const double MainWindowDesignWidth = 1920;
    internal const double MainWindowDesignHeight = 1030;

    /// <summary>
    /// Element names searched in the visual tree. RecordPanelName serves both as a main-window
    /// callout target and as the recording-pane crop. MessageBoxRootName is searched in the main
    /// window or in the maintenance window, depending on which message-box manager showed the
    /// dialog.
    /// </summary>
    private const string StatusBarViewName = "ThisStatusBarView";
    private const string StatusBarDeviceBarName = "StatusBarDeviceBar";
    private const string DeviceComboBoxName = "ComboBoxDevicesList";
    private const string MovementCommandCardsName = "MovementCommandCards";
    private const string RecordPanelName = "RecordPanelToggle";
    private const string MessageBoxRootName = "CustomizeMessageBoxRootBorder";

    /// <summary>
    /// The window state is set to Normal first, because Width and Height have no visible effect
    /// while the window is maximised.
    /// </summary>
    internal static void EnsureMainWindowSize(System.Windows.Window mainWindow)
    {
        mainWindow.WindowState = WindowState.Normal;
        mainWindow.Width = MainWindowDesignWidth;
        mainWindow.Height = MainWindowDesignHeight;
    }

    /// <summary>
    /// Builds the numbered callouts for the main window from a table of element name, callout
    /// number, anchor and direction. Only rows whose element is found become callouts, so the
    /// result can hold anywhere from 0 to 15 entries.
    /// </summary>
    private static IReadOnlyList<Annotation> MainWindowAnnotations(System.Windows.Window mainWindow)
    {
        // The number column is the callout number itself and is not the row position. Here the 15
        // rows happen to run 1 to 15 in order. Row 14 uses RecordPanelName, so it points at the
        // same element that the recording-pane job crops.
        var specs = new (string Name, int No, double AnchorX, double AnchorY, double DirX, double DirY)[]
        {
            ("SidebarExpandToggle", 1, 0.0, 0.5, +20, 0),
            ("ResetCameraButton", 2, 0.5, 0.0, 0, -20),
            ("ModelVisibilityToggle", 3, 0.5, 0.0, 0, -20),
            ("TurntableVisibilityToggle", 4, 0.5, 0.0, 0, -20),
            ("SixDof3DView", 5, 0.5, 0.5, 0, 0),
            ("TopRightMenuButton", 6, 0.0, 1.0, -20, +20),
            ("PoseValuesPanel", 7, 0.0, 0.1, -20, 0),
            ("ActuatorValuesPanel", 8, 0.0, 0.1, -20, 0),
            ("CommandButtonsViewRegion", 9, 0.5, 0.0, 0, -20),
            ("DeviceListArea", 10, 0.5, 0.0, 0, -20),
            ("AddDeviceButton", 11, 1.0, 0.5, +20, 0),
            ("ConnectToggleSwitch", 12, 0.5, 0.0, 0, -20),
            ("StatusViewRegion", 13, 0.0, 0.95, -20, 0),
            (RecordPanelName, 14, 0.0, 0.5, +20, 0),
            ("ScrollingStatus", 15, 0.0, 0.5, -20, 0),
        };

        // Capacity is sized to the table, but the list ends shorter whenever a lookup fails.
        var list = new List<Annotation>(specs.Length);
        foreach (var (name, no, ax, ay, dx, dy) in specs)
        {
            // Elements that are not found are skipped, so a missing control only drops its callout
            // and does not fail the capture.
            var target = VisualTreeSearch.FindDescendant(mainWindow, name);
            // Unlike JoystickAnnotations, this check only tests for null. An element that is found
            // but hidden still gets a callout here.
            if (target is not null)
                list.Add(new Annotation(target, no, ax, ay, dx, dy));
        }

        return list;
    }

    /// <summary>
    /// Returns the jobs in a fixed order. Each helper call creates its own closure variables, so
    /// two jobs built by the same helper, such as the eight settings jobs, never share a window or
    /// view-model reference. The main-window job passes null as its restore step, because its
    /// capture step changes only the window size. Every file name in the list is distinct.
    /// movement-commands and movement-jog both target JogView and differ only in cardsOnly.
    /// </summary>
    public static IReadOnlyList<CaptureJob> BuildJobs(System.Windows.Window mainWindow, IContainerProvider container)
    {
        return
        [
            new CaptureJob(
                "main-window",
                _ =>
                {
                    EnsureMainWindowSize(mainWindow);
                    return Task.FromResult<Visual>(mainWindow);
                },
                null,
                400,
                false,
                _ => Task.FromResult(MainWindowAnnotations(mainWindow))),
            DialogJob<AboutViewModel>("about", mainWindow, container, "AboutView", "About",
                [new ButtonSpec("LangResOK", IsDefault: true)]),
            DialogJob<IOSettingsViewModel>("io-settings", mainWindow, container, "IOSettingsView", "LangResTitleFirmwareUpdate",
                [new ButtonSpec("GoBack", IsCancel: true), new ButtonSpec("Read"), new ButtonSpec("Write")]),

            SettingsWindowJob("settings-motion", pageIndex: 0, container),
            SettingsWindowJob("settings-sdo", pageIndex: 1, container, vm => vm.PrepareSdoForCapture()),
            SettingsWindowJob("settings-device", pageIndex: 2, container),
            SettingsWindowJob("settings-device-external-io", pageIndex: 2, container, innerTabName: "DeviceSettingsTabs", innerTabIndex: 1),
            SettingsWindowJob("settings-device-midi", pageIndex: 2, container, innerTabName: "DeviceSettingsTabs", innerTabIndex: 2),
            SettingsWindowJob("settings-language", pageIndex: 3, container),
            SettingsWindowJob("settings-firmware", pageIndex: 4, container),
            SettingsWindowJob("settings-license", pageIndex: 5, container),
            WindowJob<MotionCompensationWindow, MotionHost.ViewModels.MotionCompensation.MotionCompensationViewModel>("motion-compensation", container),

            WarningHistoryJob(mainWindow, container),
            TwinCatSettingsJob(mainWindow),
            FilePlayMtcJob("file-play-mtc-unchecked", false, mainWindow, container),
            FilePlayMtcJob("file-play-mtc-checked", true, mainWindow, container),
            MovementPaneJob("movement-commands", "JogView", mainWindow, container, cardsOnly: true),
            MovementPaneJob("movement-jog", "JogView", mainWindow, container),
            MovementPaneJob("movement-p2p", "P2PView", mainWindow, container),
            MovementPaneJob("movement-sine", "SineView", mainWindow, container),
            MovementPaneJob("movement-step", "StepSignalView", mainWindow, container),
            MovementPaneJob("movement-sea-wave", "SeaWaveView", mainWindow, container),
            MovementPaneJob("movement-reversing-sequence", "ReversingSequenceView", mainWindow, container),
            MovementPaneJob("movement-file-play", "FilePlayView", mainWindow, container),
            WindowJob<MotionHost.MovementCommands.GameData.GameDataWindow, GameDataViewModel>("movement-game-data", container),
            MovementPaneJob("movement-gamepad", "GamepadView", mainWindow, container),
            WindowJob<MotionHost.Tools.Maintenance.MaintenanceWindow, MaintenanceViewModel>("maintenance", container),
            MaintenanceEnterConfirmJob(container),
            CueingParametersJob(mainWindow, container),
            RecordingPaneJob(mainWindow, container),
            MtcStatusPanelJob(mainWindow, container),
            RealtimePlottingJob(container),
            JoystickJob(container),

            DeviceListJob(mainWindow),
            AddDeviceJob(mainWindow, container),

            ElementJob("connect-connected", StatusBarViewName, mainWindow),
            ElementJob("command-buttons", "CommandButtonsViewRegion", mainWindow),
            ElementJob("status-panels", "StatusViewRegion", mainWindow),
        ];
    }

    /// <summary>
    /// Builds a close-up of one named main-window element at its own size. FindElementOrThrow
    /// throws when the name is absent, so this job ends with an exception instead of producing an
    /// empty picture.
    /// </summary>
    private static CaptureJob ElementJob(string fileName, string elementName, System.Windows.Window mainWindow)
    {
        return new CaptureJob(fileName,
            _ =>
            {
                EnsureMainWindowSize(mainWindow);
                return Task.FromResult<Visual>(SnapshotOf(FindElementOrThrow(mainWindow, elementName)));
            });
    }

    /// <summary>
    /// Returns the named descendant of root, or throws InvalidOperationException whose message
    /// includes the element name. Capture steps use this for elements they cannot do without, and
    /// use a plain FindDescendant for optional ones.
    /// </summary>
    private static FrameworkElement FindElementOrThrow(Visual root, string elementName)
    {
        return VisualTreeSearch.FindDescendant(root, elementName)
               ?? throw new InvalidOperationException($"可视化树里找不到名为 {elementName} 的控件, 这张局部特写跳过。");
    }

    /// <summary>
    /// Draws element into a new DrawingVisual whose size is the crop size. Without a crop, the size
    /// is the element's ActualWidth × ActualHeight. The theme background is painted first and the
    /// element's VisualBrush on top, so transparent parts of the element show the background
    /// instead of nothing.
    /// </summary>
    private static Visual SnapshotOf(FrameworkElement element, Rect? crop = null)
    {
        Rect full = new(0, 0, element.ActualWidth, element.ActualHeight);
        Rect c = crop ?? full;
        // dest always starts at the origin. The crop's offset is carried only by the brush
        // Viewbox, and the resulting visual is exactly the crop size.
        Rect dest = new(0, 0, c.Width, c.Height);

        // Stretch None keeps the element at its own scale instead of fitting it to dest, and
        // top-left alignment pins its content to dest's corner.
        VisualBrush brush = new(element) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top };
        // A zero-sized element would cause division by zero, so in that case the crop is ignored
        // and the brush shows the whole element.
        if (crop is { } region && full.Width > 0 && full.Height > 0)
        {
            // Viewbox takes relative units here, so the crop is divided by the element size. For
            // example, a crop of (100, 0, 400, 300) on an 800×600 element becomes (0.125, 0, 0.5,
            // 0.5).
            brush.Viewbox = new Rect(region.X / full.Width, region.Y / full.Height, region.Width / full.Width, region.Height / full.Height);
        }

        // The background and the brush are drawn into the same dest rectangle, and in that order,
        // so the brush is painted over the background.
        DrawingVisual visual = new();
        using (DrawingContext dc = visual.RenderOpen())
        {
            dc.DrawRectangle(ScreenshotBackground, null, dest);
            dc.DrawRectangle(brush, null, dest);
        }

        return visual;
    }

    /// <summary>
    /// Finds the horizontal extent of a message-box dialog's visible parts and returns a crop of
    /// that width and the full dialog height. Worked example on an 800×500 dialog whose parts span
    /// x 200 to 600: inflating gives 140 to 660, the intersect leaves it unchanged, and the result
    /// is (140, 0, 520, 500). If the parts span 20 to 780, inflating gives -40 to 840 and the
    /// intersect clamps it to 0 to 800.
    /// </summary>
    private static Rect? DialogContentCrop(FrameworkElement dialogRoot)
    {
        // Each PART_ name is looked up separately. Any subset may be present, depending on whether
        // the dialog has a message, a warning, custom content or buttons.
        string[] lineNames = ["PART_Title", "PART_MessageTextBlock", "PART_WarningMessageTextBlock",
            "PART_CustomizeContentControl", "PART_ButtonsControl"];

        // Starting from Rect.Empty makes the first Union return the first line's bounds unchanged.
        Rect bounds = Rect.Empty;
        foreach (string name in lineNames)
        {
            FrameworkElement? line = VisualTreeSearch.FindDescendant(dialogRoot, name);
            // Lines that are collapsed or not laid out are skipped, so they do not pull the union
            // toward the origin.
            if (line is null || !line.IsVisible || line.ActualWidth <= 0) continue;

            // TransformBounds maps each part's local box into dialogRoot coordinates, so parts
            // nested at different depths are united in one coordinate space.
            Rect bounded = line.TransformToVisual(dialogRoot).TransformBounds(new Rect(0, 0, line.ActualWidth, line.ActualHeight));
            bounds = Rect.Union(bounds, bounded);
        }

        // When no line is found, null is returned and the caller snapshots the whole dialog
        // without cropping.
        if (bounds.IsEmpty) return null;

        // The text lines are tight around their content, so 60 px of horizontal margin is added on
        // each side before clamping to the dialog.
        bounds.Inflate(60, 0);
        // The intersect keeps the inflated bounds inside the dialog. It can only come out empty if
        // the dialog itself has no size, and that case also yields null.
        bounds = Rect.Intersect(bounds, new Rect(0, 0, dialogRoot.ActualWidth, dialogRoot.ActualHeight));
        // Only the width is cropped. The full dialog height is kept, so the title bar and bottom
        // padding stay in the picture.
        return bounds.IsEmpty ? null : new Rect(bounds.X, 0, bounds.Width, dialogRoot.ActualHeight);
    }

    /// <summary>
    /// Opens the device combo box drop-down and draws the device bar and the drop-down together
    /// into one picture. The device bar is required and throws if missing. The combo box is
    /// optional: if it is not found or is not a ComboBox, nothing is opened and only the bar is
    /// drawn.
    /// </summary>
    private static CaptureJob DeviceListJob(System.Windows.Window mainWindow)
    {
        // The combo box is held outside the lambdas so the restore step can close the same
        // drop-down.
        ComboBox? comboBox = null;
        return new CaptureJob(
            "connect-device-list",
            async ct =>
            {
                EnsureMainWindowSize(mainWindow);
                FrameworkElement deviceBar = FindElementOrThrow(mainWindow, StatusBarDeviceBarName);
                comboBox = VisualTreeSearch.FindDescendant(deviceBar, DeviceComboBoxName) as ComboBox;
                if (comboBox is not null)
                {
                    comboBox.IsDropDownOpen = true;
                    await Task.Delay(400, ct);
                }

                // 下拉弹出层挂在模板的 PART_Popup 上。
                FrameworkElement? popupContent = (comboBox?.Template?.FindName("PART_Popup", comboBox) as Popup)?.Child as FrameworkElement;
                // The popup is drawn directly below the device bar, left-aligned with the combo
                // box, because its real screen position lies outside the bar's visual and a
                // VisualBrush of the bar alone would not show it.
                Rect deviceBarFull = new(0, 0, deviceBar.ActualWidth, deviceBar.ActualHeight);
                // The drop-down is placed with its x at the combo box's left edge in bar
                // coordinates and its y at the bar's height, so it sits directly under the bar. If
                // the popup has no child, or the child has no size, the result is Rect.Empty and
                // only the bar is drawn. The null-forgiving comboBox is sound here, because
                // popupContent can only be non-null when it was reached through a non-null
                // comboBox.
                Rect popupPlacement = popupContent is not null && popupContent.ActualWidth > 0 && popupContent.ActualHeight > 0
                    ? new Rect(comboBox!.TransformToVisual(deviceBar).Transform(new Point(0, 0)).X, deviceBarFull.Height, popupContent.ActualWidth, popupContent.ActualHeight)
                    : Rect.Empty;

                // The canvas grows to fit both the bar and the popup. For example, a 600×40 bar
                // with a 300×200 popup starting at x 400 gives a canvas of 700×240.
                Rect canvas = new(0, 0, Math.Max(deviceBarFull.Width, popupPlacement.IsEmpty ? 0 : popupPlacement.Right), deviceBarFull.Height + (popupPlacement.IsEmpty ? 0 : popupPlacement.Height));
                // Drawing order is background, then bar, then drop-down. Both brushes use Stretch
                // None, so the bar and the drop-down keep their natural scale.
                DrawingVisual visual = new();
                using (DrawingContext dc = visual.RenderOpen())
                {
                    dc.DrawRectangle(ScreenshotBackground, null, canvas);
                    dc.DrawRectangle(new VisualBrush(deviceBar) { Stretch = Stretch.None }, null, deviceBarFull);
                    if (!popupPlacement.IsEmpty)
                        dc.DrawRectangle(new VisualBrush(popupContent!) { Stretch = Stretch.None }, null, popupPlacement);
                }

                return visual;
            },
            async ct =>
            {
                // Closes only the drop-down this job opened, then clears the reference so the next
                // run starts with a fresh lookup.
                if (comboBox is not null) comboBox.IsDropDownOpen = false;
                comboBox = null;
                await Task.Delay(200, ct);
            });
    }

    /// <summary>
    /// Shows the manual add-device dialog through the default message-box manager and captures only
    /// that dialog, cropped by DialogContentCrop. The new AddDeviceViewModel shares the status
    /// bar's ManuallyAddedDevices collection instance when it is available. messageBoxVm is kept so
    /// the restore step can close this same dialog.
    /// </summary>
    private static CaptureJob AddDeviceJob(System.Windows.Window mainWindow, IContainerProvider container)
    {
        MessageBoxViewModel? messageBoxVm = null;
        return new CaptureJob(
            "connect-add-device",
            async ct =>
            {
                EnsureMainWindowSize(mainWindow);
                // The view is resolved by its registration name as a plain object and gets its
                // data context through the platform's SetDataContext hook. If that hook is null,
                // this code leaves the view's data context unset.
                object view = container.Resolve<object>("AddDeviceView");
                ObservableCollection<ManuallyAddedDeviceConnectionInfo> devices =
                    TryGetActiveViewModel<StatusBarViewModel>(container, MotionHost.ViewModels.NavigateAddresses.StatusBarRegion)?.DeviceSelector.ManuallyAddedDevices
                    ?? [];
                AddDeviceViewModel viewModel = new() { ManuallyAddedDevices = devices };
                // When the status bar view model is unavailable, an empty list is used so the
                // dialog still renders.
                CrossPlatform.CurrentPlatform.SetDataContext?.Invoke(view, viewModel);

                messageBoxVm = new MessageBoxViewModel
                {
                    Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResManuallyAddDevice") as string,
                    Message = "",
                    CustomizeContent = view,
                };

                // The only button is a default OK button, and its ClickAction closes this same
                // dialog through the closure over messageBoxVm.
                messageBoxVm.ButtonBehaviors.Add(new ButtonBehavior
                {
                    ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResOK") as string,
                    IsDefault = true,
                    ClickAction = () => MessageBoxManager.Default.CloseMessageBox(messageBoxVm),
                });

                MessageBoxManager.Default.ShowMessageBox(messageBoxVm);
                await Task.Delay(600, ct);
                // The dialog root is searched under the main window, because the default manager's
                // dialog appears in the main window's visual tree.
                FrameworkElement dialog = FindElementOrThrow(mainWindow, MessageBoxRootName);
                // The 600 ms delay before this point lets the message box template load, so the
                // named dialog root exists when it is searched for.
                return SnapshotOf(dialog, DialogContentCrop(dialog));
            },
            async ct =>
            {
                if (messageBoxVm is not null)
                {
                    // Closing is awaited before the reference is cleared, so a later restore with
                    // no open dialog does nothing.
                    await MessageBoxManager.Default.CloseMessageBox(messageBoxVm);
                    messageBoxVm = null;
                }

                await Task.Delay(200, ct);
            });
    }

    /// <summary>
    /// The theme brush is used when the application defines it. Otherwise a fixed dark grey is
    /// used.
    /// </summary>
    private static Brush ScreenshotBackground =>
        System.Windows.Application.Current?.TryFindResource("MahApps.Brushes.ThemeBackground") as Brush
        ?? new SolidColorBrush(Color.FromRgb(37, 37, 37));

    /// <summary>
    /// Expands the movement commands pane, selects the card and navigates the inner region to
    /// viewName, then captures either the card strip (when cardsOnly is set) or the sub-page. The
    /// capture step throws if the commands view region has no active view, because of First, or if
    /// that view's DataContext is not a MovementCommandsViewModel, because of the cast.
    /// </summary>
    private static CaptureJob MovementPaneJob(string fileName, string viewName, System.Windows.Window mainWindow, IContainerProvider container, bool cardsOnly = false)
    {
        // Shared by the capture and restore steps. It keeps its default of false until the capture
        // step records the real value.
        bool originalIsExpanded = false;
        return new CaptureJob(
            fileName,
            async ct =>
            {
                EnsureMainWindowSize(mainWindow);
                IRegionManager regionManager = container.Resolve<IRegionManager>();
                FrameworkElement movementCommandsView = (FrameworkElement)regionManager.Regions[MotionHost.ViewModels.NavigateAddresses.MovementCommandsViewRegion].ActiveViews.First();
                MovementCommandsViewModel commandsVm = (MovementCommandsViewModel)movementCommandsView.DataContext;
                // The original expand state is saved so the restore step can put it back. The pane
                // must be expanded for the sub-page to be visible at all.
                originalIsExpanded = commandsVm.IsExpanded;
                commandsVm.IsExpanded = true;
                await NavigateMovementPaneAsync(regionManager, movementCommandsView, viewName, ct);
                // cardsOnly switches the picture from the navigated page to the strip of command
                // cards. Either way, the navigation has already happened, so the selected card
                // matches viewName.
                if (cardsOnly)
                    return SnapshotOf(FindElementOrThrow(movementCommandsView, MovementCommandCardsName));
                return SnapshotOfMovementSubPage(regionManager, movementCommandsView);
            },
            async ct =>
            {
                // The restore step looks the view up again and tolerates its absence, because a
                // failed capture may leave the region empty.
                FrameworkElement? movementCommandsView = container.Resolve<IRegionManager>().Regions[MotionHost.ViewModels.NavigateAddresses.MovementCommandsViewRegion].ActiveViews.FirstOrDefault() as FrameworkElement;
                if (movementCommandsView?.DataContext is MovementCommandsViewModel vm)
                    vm.IsExpanded = originalIsExpanded;

                await Task.Delay(200, ct);
            },
            600);
    }

    /// <summary>
    /// Crops the active sub-page to its measured content height. For a page with ActualHeight 900
    /// and DesiredSize.Height 520, the crop is (0, 0, ActualWidth, 520), which SnapshotOf turns
    /// into a Viewbox height of 520/900, about 0.578.
    /// </summary>
    private static Visual SnapshotOfMovementSubPage(IRegionManager regionManager, FrameworkElement movementCommandsView)
    {
        // Layout is forced so that DesiredSize and ActualWidth reflect the page that was just
        // navigated to.
        movementCommandsView.UpdateLayout();
        // The sub-page comes from the inner MovementCommandsRegion, which is separate from the
        // outer MovementCommandsViewRegion that holds the pane itself.
        FrameworkElement? inner = regionManager.Regions[MotionHost.ViewModels.NavigateAddresses.MovementCommandsRegion].ActiveViews.FirstOrDefault() as FrameworkElement;
        // If the sub-page is missing, not measured, or not under the commands view, the whole
        // commands view is used instead. Otherwise the crop uses DesiredSize.Height so that the
        // empty area below the page content is left out.
        return inner is null || inner.DesiredSize.Height <= 0 || !inner.IsDescendantOf(movementCommandsView)
            ? SnapshotOf(movementCommandsView)
            : SnapshotOf(inner, new Rect(0, 0, inner.ActualWidth, inner.DesiredSize.Height));
    }

    /// <summary>
    /// Selects the matching card, requests navigation and waits for the callback or 2 s, whichever
    /// comes first. Task.WhenAny does not rethrow when the delay is cancelled, so cancellation just
    /// ends the wait early and the method returns normally.
    /// </summary>
    private static async Task NavigateMovementPaneAsync(IRegionManager regionManager, FrameworkElement movementCommandsView, string viewName, CancellationToken ct)
    {
        // The card is checked as well as navigated, so the highlighted card in the picture matches
        // the page shown.
        RadioButton? targetCard = FindCommandCard(movementCommandsView, viewName);
        if (targetCard is not null) targetCard.IsChecked = true;

        TaskCompletionSource navigated = new();
        // The callback ignores the navigation result, so a failed navigation also ends the wait.
        // TrySetResult tolerates the callback firing more than once.
        regionManager.RequestNavigate(MotionHost.ViewModels.NavigateAddresses.MovementCommandsRegion, viewName, _ => navigated.TrySetResult());
        // The wait is capped at 2 s so that a navigation callback that never comes cannot stall
        // the run.
        await Task.WhenAny(navigated.Task, Task.Delay(2000, ct));
    }

    /// <summary>
    /// Recursive depth-first search below root for a RadioButton whose CommandParameter is the
    /// string viewName. Root itself is not tested. Each child is tested before its own descendants,
    /// and a non-matching RadioButton is still searched inside. Returns the first match, or null,
    /// in which case no card is checked but navigation still proceeds.
    /// </summary>
    private static RadioButton? FindCommandCard(DependencyObject root, string viewName)
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is RadioButton card && card.CommandParameter as string == viewName) return card;
            RadioButton? deeper = FindCommandCard(child, viewName);
            if (deeper is not null) return deeper;
        }

        return null;
    }

    /// <summary>
    /// Shows the cueing view in a dialog with a new CueingViewModel loaded from the default game
    /// source's default settings, and captures the whole main window. The title is the resource
    /// text followed by the game name in parentheses. If the resource is missing, string
    /// concatenation treats null as empty, so the title becomes just the parenthesised name.
    /// </summary>
    private static CaptureJob CueingParametersJob(System.Windows.Window mainWindow, IContainerProvider container)
    {
        MessageBoxViewModel? messageBoxVm = null;
        return new CaptureJob(
            "cueing-parameters",
            _ =>
            {
                EnsureMainWindowSize(mainWindow);
                object view = container.Resolve<object>("CueingView");
                CueingViewModel cueingVm = new();
                cueingVm.ReloadFromGameSettings(GameSourceXPlane.Default.NewDefaultGameSettings());
                CrossPlatform.CurrentPlatform.SetDataContext?.Invoke(view, cueingVm);

                messageBoxVm = new MessageBoxViewModel
                {
                    Title = (CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResCueingParameters") as string) + "(" + GameSourceXPlane.Default.GameName + ")",
                    Message = "",
                    CustomizeContent = view,
                    HorizontalScrollBarVisibility = MessageBox.Shared.ScrollBarVisibility.Disabled,
                    VerticalScrollBarVisibility = MessageBox.Shared.ScrollBarVisibility.Disabled,
                };

                // Adds the three action buttons, then a cancel Close button. Every button's
                // ClickAction only closes the dialog, and none of them runs the action its label
                // names.
                foreach (string key in new[] { "LangResReset", "LangResApply", "LangResApplyAndSave" })
                    messageBoxVm.ButtonBehaviors.Add(new ButtonBehavior
                    {
                        ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke(key) as string,
                        ClickAction = () => MessageBoxManager.Default.CloseMessageBox(messageBoxVm),
                    });

                messageBoxVm.ButtonBehaviors.Add(new ButtonBehavior
                {
                    ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResClose") as string,
                    IsCancel = true,
                    ClickAction = () => MessageBoxManager.Default.CloseMessageBox(messageBoxVm),
                });

                MessageBoxManager.Default.ShowMessageBox(messageBoxVm);
                // The whole main window is returned, so the dialog is captured in place over it.
                return Task.FromResult<Visual>(mainWindow);
            },
            async ct =>
            {
                if (messageBoxVm is not null)
                {
                    await MessageBoxManager.Default.CloseMessageBox(messageBoxVm);
                    messageBoxVm = null;
                }

                await Task.Delay(200, ct);
            },
            600);
    }

    /// <summary>
    /// Makes the record panel visible through DesktopMainViewModel, waits 300 ms and crops the
    /// panel element. If the main view model cannot be found, visibility is not changed, and
    /// FindElementOrThrow then throws if the panel is not in the tree.
    /// </summary>
    private static CaptureJob RecordingPaneJob(System.Windows.Window mainWindow, IContainerProvider container)
    {
        bool originalVisible = false;
        return new CaptureJob(
            "recording-pane",
            async ct =>
            {
                EnsureMainWindowSize(mainWindow);
                if (TryGetActiveViewModel<DesktopMainViewModel>(container, MotionHost.ViewModels.NavigateAddresses.MainViewRegion) is { } mainVm)
                {
                    // The previous visibility is saved before it is forced on, so the restore step
                    // can put it back.
                    originalVisible = mainVm.IsRecordPanelVisible;
                    mainVm.IsRecordPanelVisible = true;
                }

                await Task.Delay(300, ct);
                return SnapshotOf(FindElementOrThrow(mainWindow, RecordPanelName));
            },
            async ct =>
            {
                if (TryGetActiveViewModel<DesktopMainViewModel>(container, MotionHost.ViewModels.NavigateAddresses.MainViewRegion) is { } mainVm)
                    mainVm.IsRecordPanelVisible = originalVisible;

                await Task.Delay(200, ct);
            },
            600);
    }

    /// <summary>
    /// Turns on the shared MidiService.Default and the MTC status view, then crops the
    /// MtcStatusPanel element. MIDI is enabled even when the status view model is not found. The
    /// restore step undoes the two changes in reverse order, view first and MIDI last.
    /// </summary>
    private static CaptureJob MtcStatusPanelJob(System.Windows.Window mainWindow, IContainerProvider container)
    {
        bool originalMidiEnabled = false;
        bool originalMtcVisible = false;
        return new CaptureJob(
            "mtc-status-panel",
            async ct =>
            {
                EnsureMainWindowSize(mainWindow);
                MotionHost.Modules.Mtc.ViewModels.MidiService midi = MotionHost.Modules.Mtc.ViewModels.MidiService.Default;
                originalMidiEnabled = midi.IsEnabled;
                midi.IsEnabled = true;
                if (TryGetActiveViewModel<StatusViewModel>(container, MotionHost.ViewModels.NavigateAddresses.StatusViewRegion) is { } statusVm)
                {
                    originalMtcVisible = statusVm.IsMtcViewVisible;
                    statusVm.IsMtcViewVisible = true;
                }

                await Task.Delay(300, ct);
                return SnapshotOf(FindElementOrThrow(mainWindow, "MtcStatusPanel"));
            },
            async ct =>
            {
                if (TryGetActiveViewModel<StatusViewModel>(container, MotionHost.ViewModels.NavigateAddresses.StatusViewRegion) is { } statusVm)
                    statusVm.IsMtcViewVisible = originalMtcVisible;

                MotionHost.Modules.Mtc.ViewModels.MidiService.Default.IsEnabled = originalMidiEnabled;
                await Task.Delay(200, ct);
            },
            600);
    }

    /// <summary>
    /// Resolves the plotting window from the container, shows it and returns the window itself as
    /// the visual.
    /// </summary>
    private static CaptureJob RealtimePlottingJob(IContainerProvider container)
    {
        MotionHost.Tools.RealtimePlottingWindow? window = null;
        return new CaptureJob(
            "realtime-plotting",
            async ct =>
            {
                window = container.Resolve<MotionHost.Tools.RealtimePlottingWindow>();
                window.Show();
                await Task.Delay(300, ct);
                return window;
            },
            async ct =>
            {
                // The restore step hides the window rather than closing it, then drops this job's
                // reference to it.
                window?.Hide();
                window = null;
                await Task.Delay(200, ct);
            },
            700);
    }

    /// <summary>
    /// Shows the joystick window, waits for its client to connect, forces Run mode and enables it,
    /// then captures the window. It throws at each point where the picture would lack content. The
    /// Annotate lambda reads the shared window variable when it is invoked, so it sees whatever the
    /// capture step assigned, and a null window yields no callouts.
    /// </summary>
    private static CaptureJob JoystickJob(IContainerProvider container)
    {
        MotionHost.Tools.Joystick.JoystickWindow? window = null;
        MotionHost.Modules.Joystick.ViewModels.JoystickWindowViewModel? vm = null;
        bool originalIsEnable = false;
        MotionHost.Modules.Joystick.ViewModels.OperateModes originalOperateMode = MotionHost.Modules.Joystick.ViewModels.OperateModes.Run;
        return new CaptureJob(
            "joystick",
            async ct =>
            {
                vm = container.Resolve<MotionHost.Modules.Joystick.ViewModels.JoystickWindowViewModel>();
                window = container.Resolve<MotionHost.Tools.Joystick.JoystickWindow>();
                // The view model is assigned to the window here, so the window and the checks
                // below use the same resolved instance.
                window.DataContext = vm;
                window.Show();

                // The loop waits up to 40 × 200 ms = 8 s for the joystick client to connect before
                // giving up.
                for (int i = 0; i < 40 && !vm.Joystick6AxesClient.IsConnected; i++)
                    await Task.Delay(200, ct);

                // Without a connection, the areas for callouts 5 and 6 are not shown, so this
                // capture is skipped.
                if (!vm.Joystick6AxesClient.IsConnected)
                    throw new InvalidOperationException("摇杆未连接, 本张跳过 —— 未启用时手册 8.1 的 5/6 号标注所指的两块内容不显示, 出的图跟表格对不上。");

                // The original mode and enable state are saved before being changed, so the
                // restore step can put them back.
                originalOperateMode = vm.OperateMode;
                vm.OperateMode = MotionHost.Modules.Joystick.ViewModels.OperateModes.Run;
                originalIsEnable = vm.IsEnable;
                vm.IsEnable = true;
                // Enabling can be refused by the view model. IsManualModeSelected staying false
                // means that happened, and the picture would lack content.
                if (!vm.IsManualModeSelected)
                {
                    throw new InvalidOperationException("摇杆启用失败(平台不在底位 / 摇杆未回零之类), 本张跳过。具体原因见窗口里弹出的提示。");
                }

                await Task.Delay(300, ct);
                // UpdateLayout forces a layout pass, so element sizes and visibility are current
                // for the recheck and for the capture.
                window.UpdateLayout();
                // The state is checked again after the delay because the enable state can be
                // switched off while the window settles.
                if (!vm.IsManualModeSelected)
                    throw new InvalidOperationException("摇杆启用后又被关掉了(分布式命令冲突?), 本张跳过 —— 出的图会缺 5/6 号标注。");

                return window;
            },
            async ct =>
            {
                // The enable state is restored before the mode, the reverse of the order they were
                // set in.
                if (vm is not null)
                {
                    vm.IsEnable = originalIsEnable;
                    vm.OperateMode = originalOperateMode;
                }

                vm = null;
                // Unlike the plotting window, this window is closed, and both references are
                // cleared so a later run resolves fresh instances.
                window?.Close();
                window = null;
                await Task.Delay(200, ct);
            },
            700,
            CloseBefore: true,
            Annotate: _ => Task.FromResult(JoystickAnnotations(window)));
    }

    /// <summary>
    /// Builds the callouts for the joystick window. A null window gives an empty list. The number
    /// column does not follow row order: the sixth row, the filter-cutoff title, is callout 9, and
    /// the rows after it carry 6 to 8.
    /// </summary>
    private static IReadOnlyList<Annotation> JoystickAnnotations(System.Windows.Window? joystickWindow)
    {
        if (joystickWindow is null)
            return [];

        var specs = new (string Name, int No, double AnchorX, double AnchorY, double DirX, double DirY)[]
        {
            ("Joystick6AxisValues", 1, 0.0, 0.0, +20, +20),
            ("JoystickKnobValues", 2, 0.0, 0.0, +20, +20),
            ("JoystickEnableToggle", 3, 1.0, 0.5, +25, 0),
            ("TextBlockTitleCommands", 4, 0.0, 0.5, -24, 0),
            ("TextBlockTitleVelocityScale", 5, 0.0, 0.5, -24, 0),
            ("TextBlockTitleFilterCutoff", 9, 0.0, 0.5, -24, 0),
            ("ToggleButtonRecord", 6, 0.0, 0.5, -25, 0),
            ("PlotViewKnob", 7, 0.0, 0.0, +25, +25),
            ("JoystickConnectionBadges", 8, 0.0, 0.5, -22, 0),
        };

        var list = new List<Annotation>(specs.Length);
        foreach (var (name, no, ax, ay, dx, dy) in specs)
        {
            FrameworkElement? target = VisualTreeSearch.FindDescendant(joystickWindow, name);
            // Hidden targets are skipped so that callouts never point at empty space.
            if (target is not null && target.IsVisible)
                list.Add(new Annotation(target, no, ax, ay, dx, dy));
        }
        return list;
    }

    /// <summary>
    /// Returns the DataContext of a region's first active view as T. It returns null when the
    /// region is not registered, when it has no active view, when that view is not a
    /// FrameworkElement, or when its DataContext is not a T.
    /// </summary>
    private static T? TryGetActiveViewModel<T>(IContainerProvider container, string regionName) where T : class
    {
        IRegionManager regionManager = container.Resolve<IRegionManager>();
        // Checking ContainsRegionWithName first means a missing region gives null instead of
        // indexing a region that is not there.
        if (!regionManager.Regions.ContainsRegionWithName(regionName))
            return null;

        if (regionManager.Regions[regionName].ActiveViews.FirstOrDefault() is not FrameworkElement view)
            return null;

        return view.DataContext as T;
    }

    /// <summary>
    /// Sets up the pane as MovementPaneJob does, but also turns MIDI on and navigates to the
    /// file-play page. It then sets that page's position source active or inactive according to
    /// mtcChecked, which gives the checked and unchecked pictures. The restore step undoes the
    /// changes in the order position source, MIDI, then pane expansion.
    /// </summary>
    private static CaptureJob FilePlayMtcJob(string fileName, bool mtcChecked, System.Windows.Window mainWindow, IContainerProvider container)
    {
        bool originalMidiEnabled = false;
        bool originalIsExpanded = false;
        return new CaptureJob(
            fileName,
            async ct =>
            {
                EnsureMainWindowSize(mainWindow);
                IRegionManager regionManager = container.Resolve<IRegionManager>();
                MotionHost.Modules.Mtc.ViewModels.MidiService midi = MotionHost.Modules.Mtc.ViewModels.MidiService.Default;
                // MIDI is enabled so that the MTC controls on the file-play page are available.
                // The original value is restored afterwards.
                originalMidiEnabled = midi.IsEnabled;
                midi.IsEnabled = true;
                FrameworkElement movementCommandsView = (FrameworkElement)regionManager.Regions[MotionHost.ViewModels.NavigateAddresses.MovementCommandsViewRegion].ActiveViews.First();
                MovementCommandsViewModel commandsVm = (MovementCommandsViewModel)movementCommandsView.DataContext;
                originalIsExpanded = commandsVm.IsExpanded;
                commandsVm.IsExpanded = true;
                await NavigateMovementPaneAsync(regionManager, movementCommandsView, "FilePlayView", ct);
                // The cast requires the inner region's first active view after navigation to carry
                // a FilePlayViewModel. A null PositionSource is tolerated and simply leaves that
                // setting untouched.
                FrameworkElement filePlayView = (FrameworkElement)regionManager.Regions[MotionHost.ViewModels.NavigateAddresses.MovementCommandsRegion].ActiveViews.First();
                MotionHost.Script.IPlaybackPositionSource? positionSource = ((FilePlayViewModel)filePlayView.DataContext).ScriptPlayer.PositionSource;
                if (positionSource is not null)
                    positionSource.IsActive = mtcChecked;

                return SnapshotOfMovementSubPage(regionManager, movementCommandsView);
            },
            async ct =>
            {
                IRegionManager regionManager = container.Resolve<IRegionManager>();
                FrameworkElement? filePlayView = regionManager.Regions[MotionHost.ViewModels.NavigateAddresses.MovementCommandsRegion].ActiveViews.FirstOrDefault() as FrameworkElement;
                // The restore step always sets the position source to inactive rather than to a
                // saved value.
                if (filePlayView?.DataContext is FilePlayViewModel filePlayVm && filePlayVm.ScriptPlayer.PositionSource is { } positionSource)
                    positionSource.IsActive = false;

                MotionHost.Modules.Mtc.ViewModels.MidiService.Default.IsEnabled = originalMidiEnabled;

                FrameworkElement? movementCommandsView = regionManager.Regions[MotionHost.ViewModels.NavigateAddresses.MovementCommandsViewRegion].ActiveViews.FirstOrDefault() as FrameworkElement;
                if (movementCommandsView?.DataContext is MovementCommandsViewModel commandsVm)
                    commandsVm.IsExpanded = originalIsExpanded;

                await Task.Delay(200, ct);
            },
            600);
    }

    /// <summary>
    /// Creates a new MaintenanceWindow bound to a resolved MaintenanceViewModel and shows the
    /// enter-maintenance confirmation through that view model's own MessageBoxManager. It then
    /// crops the dialog with DialogContentCrop. Both buttons only close the confirmation.
    /// </summary>
    private static CaptureJob MaintenanceEnterConfirmJob(IContainerProvider container)
    {
        MotionHost.ViewModels.MaintenanceViewModel? vm = null;
        MotionHost.Tools.Maintenance.MaintenanceWindow? window = null;
        MessageBoxViewModel? confirm = null;
        return new CaptureJob(
            "maintenance-enter-confirm",
            async ct =>
            {
                vm = container.Resolve<MotionHost.ViewModels.MaintenanceViewModel>();
                window = new MotionHost.Tools.Maintenance.MaintenanceWindow { DataContext = vm };
                window.Show();
                await Task.Delay(300, ct);

                confirm = new MessageBoxViewModel
                {
                    Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResMaintenanceEnterConfirmTitle") as string,
                    WarningMessage = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResMaintenanceEnterConfirmMessage") as string,
                };
                confirm.ButtonBehaviors.Add(new ButtonBehavior
                {
                    ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResCancel") as string,
                    IsCancel = true,
                    ClickAction = () => vm.MessageBoxManager.CloseMessageBox(confirm),
                });
                confirm.ButtonBehaviors.Add(new ButtonBehavior
                {
                    ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResEnterMaintenanceMode") as string,
                    IsWarning = true,
                    ClickAction = () => vm.MessageBoxManager.CloseMessageBox(confirm),
                });
                // The confirmation goes through vm.MessageBoxManager instead of the default
                // manager, which is why its root is searched inside the maintenance window instead
                // of the main window.
                vm.MessageBoxManager.ShowMessageBox(confirm);
                await Task.Delay(600, ct);

                FrameworkElement root = FindElementOrThrow(window, MessageBoxRootName);
                return SnapshotOf(root, DialogContentCrop(root));
            },
            async ct =>
            {
                // The confirmation is closed before the window, and all three references are
                // cleared so each run builds fresh ones.
                if (vm is not null && confirm is not null)
                    await vm.MessageBoxManager.CloseMessageBox(confirm);

                confirm = null;
                vm = null;
                window?.Close();
                window = null;
                await Task.Delay(200, ct);
            },
            500);
    }

    /// <summary>
    /// Shows the warning history in a dialog over the main window and captures the whole window.
    /// The history list is copied with ToArray before it is reversed, so the view model gets its
    /// own array and not the live list.
    /// </summary>
    private static CaptureJob WarningHistoryJob(System.Windows.Window mainWindow, IContainerProvider container)
    {
        MessageBoxViewModel? messageBoxVm = null;
        return new CaptureJob(
            "warning-history",
            _ =>
            {
                EnsureMainWindowSize(mainWindow);
                object view = container.Resolve<object>("WarningHisView");
                MotionBase motion = container.Resolve<MotionBase>();
                // The history is reversed so that the newest warning is listed first.
                WarningHisViewModel viewModel = new(motion.WarningHisList.ToArray().Reverse().ToArray(), motion.WarningCodeTable);
                CrossPlatform.CurrentPlatform.SetDataContext?.Invoke(view, viewModel);

                messageBoxVm = new MessageBoxViewModel
                {
                    Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResWarningDetails") as string,
                    CustomizeContent = view,
                };

                messageBoxVm.ButtonBehaviors.Add(new ButtonBehavior
                {
                    ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResOK") as string,
                    IsDefault = true,
                    ClickAction = () => MessageBoxManager.Default.CloseMessageBox(messageBoxVm),
                });

                MessageBoxManager.Default.ShowMessageBox(messageBoxVm);
                return Task.FromResult<Visual>(mainWindow);
            },
            async ct =>
            {
                if (messageBoxVm is not null)
                {
                    await MessageBoxManager.Default.CloseMessageBox(messageBoxVm);
                    messageBoxVm = null;
                }

                await Task.Delay(200, ct);
            },
            500,
            CloseBefore: true);
    }

    /// <summary>
    /// Opens the motion controller settings popup for the given controller type through the popup
    /// registry, and captures it in place over the main window. The view model it needs for closing
    /// is caught from the MessageBoxShown event.
    /// </summary>
    private static CaptureJob TwinCatSettingsJob(System.Windows.Window mainWindow)
    {
        MessageBoxViewModel? captured = null;
        return new CaptureJob(
            "twincat-settings",
            async ct =>
            {
                EnsureMainWindowSize(mainWindow);
                // The handler is attached before Open, so a dialog shown during the Open call
                // itself is also caught.
                MessageBoxManager.Default.MessageBoxShown += OnMessageBoxShown;
                try
                {
                    // The popup is opened indirectly through the registry, so its view model is
                    // taken from the MessageBoxShown event. Only the first dialog shown is kept.
                    CrossPlatform.MotionControllerSettingsPopupRegistry.Open(MotionControllerTypes.TwinCat);
                    // The loop polls for up to 40 × 50 ms = 2 s.
                    for (int i = 0; i < 40 && captured is null; i++)
                        await Task.Delay(50, ct);
                }
                finally
                {
                    // The handler is removed in finally so that a cancelled wait does not leave it
                    // attached for later dialogs.
                    MessageBoxManager.Default.MessageBoxShown -= OnMessageBoxShown;
                }

                // A null captured here means no dialog appeared within the 2 s poll, or the wait
                // was cancelled before one did. The job throws instead of capturing a main window
                // with no popup.
                if (captured is null)
                    throw new InvalidOperationException("TwinCAT 设置弹窗没能在预期时间内打开(TwinCAT 模块可能未注册)。");

                return mainWindow;
            },
            async ct =>
            {
                if (captured is not null)
                {
                    await MessageBoxManager.Default.CloseMessageBox(captured);
                    captured = null;
                }

                await Task.Delay(200, ct);
            },
            500);

        // Local handler that shares captured with both steps. It keeps only the first dialog shown
        // while it is attached.
        void OnMessageBoxShown(object? sender, MessageBoxViewModel vm)
        {
            if (captured is null) captured = vm;
        }
    }

    /// <summary>
    /// Generic dialog job. It resolves the view by its registration name and the view model from
    /// the container, shows them in a dialog with one button per ButtonSpec, and captures the whole
    /// main window. A null titleResourceKey gives a null title, and every button only closes the
    /// dialog.
    /// </summary>
    private static CaptureJob DialogJob<TViewModel>(string fileName, System.Windows.Window mainWindow, IContainerProvider container,
        string viewKey, string? titleResourceKey, params ButtonSpec[] buttons)
    {
        MessageBoxViewModel? messageBoxVm = null;
        return new CaptureJob(
            fileName,
            _ =>
            {
                EnsureMainWindowSize(mainWindow);
                object view = container.Resolve<object>(viewKey);
                TViewModel viewModel = container.Resolve<TViewModel>();
                CrossPlatform.CurrentPlatform.SetDataContext?.Invoke(view, viewModel);

                messageBoxVm = new MessageBoxViewModel
                {
                    Title = titleResourceKey is { } key ? CrossPlatform.CurrentPlatform.GetResource?.Invoke(key) as string : null,
                    Message = "",
                    CustomizeContent = view,
                };

                foreach (ButtonSpec spec in buttons)
                {
                    messageBoxVm.ButtonBehaviors.Add(new ButtonBehavior
                    {
                        ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke(spec.ResourceKey) as string,
                        IsDefault = spec.IsDefault,
                        IsCancel = spec.IsCancel,
                        ClickAction = () => MessageBoxManager.Default.CloseMessageBox(messageBoxVm),
                    });
                }

                MessageBoxManager.Default.ShowMessageBox(messageBoxVm);
                return Task.FromResult<Visual>(mainWindow);
            },
            async ct =>
            {
                if (messageBoxVm is not null)
                {
                    await MessageBoxManager.Default.CloseMessageBox(messageBoxVm);
                    messageBoxVm = null;
                }

                await Task.Delay(200, ct);
            },
            500);
    }

    /// <summary>
    /// Creates a new TWindow through the new() constraint on each capture, binds a
    /// container-resolved view model, shows it and returns the window as the visual. The restore
    /// step closes it and drops the reference.
    /// </summary>
    private static CaptureJob WindowJob<TWindow, TViewModel>(string fileName, IContainerProvider container)
        where TWindow : System.Windows.Window, new()
    {
        TWindow? window = null;
        return new CaptureJob(
            fileName,
            _ =>
            {
                TViewModel viewModel = container.Resolve<TViewModel>();
                window = new TWindow { DataContext = viewModel };
                window.Show();
                return Task.FromResult<Visual>(window);
            },
            async ct =>
            {
                window?.Close();
                window = null;
                await Task.Delay(200, ct);
            },
            500);
    }

    /// <summary>
    /// Opens a new SettingsWindow at pageIndex, optionally selecting a tab of a named inner
    /// TabControl. For example, settings-device-midi uses page 2 and tab 2 of DeviceSettingsTabs.
    /// The three device jobs share page 2 and differ only in the inner tab: unset, 1 and 2. Only
    /// settings-sdo passes a prepare action.
    /// </summary>
    private static CaptureJob SettingsWindowJob(string fileName, int pageIndex, IContainerProvider container,
        Action<SettingsWindowViewModel>? prepare = null, string? innerTabName = null, int innerTabIndex = 0)
    {
        SettingsWindow? window = null;
        return new CaptureJob(
            fileName,
            async ct =>
            {
                SettingsWindowViewModel viewModel = container.Resolve<SettingsWindowViewModel>();
                window = new SettingsWindow { DataContext = viewModel };
                // The prepare step runs before the page index is selected and before the window is
                // shown, so the page first renders with the prepared state.
                prepare?.Invoke(viewModel);
                viewModel.SelectedIndex = pageIndex;
                window.Show();
                // The inner tab is looked up right after Show. If the TabControl is not in the
                // visual tree yet, the lookup fails and the default tab stays selected.
                if (innerTabName is not null &&
                    VisualTreeSearch.FindDescendant(window, innerTabName) is TabControl tabControl)
                {
                    tabControl.SelectedIndex = innerTabIndex;
                }

                // The wait for the page to be ready is capped at 30 s. Toasts raised while loading
                // are cleared afterwards so they do not appear in the picture.
                await Task.WhenAny(viewModel.WaitPageReadyForCaptureAsync(), Task.Delay(30000, ct));
                // Toasts are cleared after the wait, whether the page reported ready or the 30 s
                // limit ran out.
                viewModel.ToastManager.Clear();
                return window;
            },
            async ct =>
            {
                window?.Close();
                window = null;
                await Task.Delay(200, ct);
            },
            500);
    }

    /// <summary>
    /// Describes one dialog button: the resource key of its label plus default and cancel flags,
    /// both false unless set.
    /// </summary>
    private readonly record struct ButtonSpec(string ResourceKey, bool IsDefault = false, bool IsCancel = false);
}
