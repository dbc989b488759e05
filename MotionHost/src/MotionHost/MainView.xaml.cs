/*
 * Hosts the main shell view and opens its tool windows. The constructor loads the XAML, shows an
 * optional logo file from the program folder, fills menu headers from resource keys, and
 * subscribes to aggregator events that open the script viewer, settings, realtime plotting and
 * maintenance windows. Menu clicks and those events all end in ShowOwned, so each tool window is
 * owned by the window that contains this view. Most tools go through SingletonWindowHost fields,
 * while settings and the two plotting windows are tracked in nullable fields here. Two developer
 * actions, screenshots and an end-to-end run, are gated by static flags and started without
 * awaiting.
 */
using System.Windows;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System;
using System.Threading.Tasks;
using MotionHost.ViewModels;
using Prism.Events;
using MotionHost.Modules.Joystick.ViewModels;
using MotionHost.Modules.GameData.ViewModels;
using MotionHost.MovementCommands.GameData.GameRealtimePlotting;
using Prism.Ioc;
using Prism.Navigation.Regions;
using MotionHost.ViewModels.Tools;
using MotionHost.Tools;
using MotionHost.ViewModels.MotionCompensation;

namespace MotionHost;

/// <summary>
/// MainView.xaml 的交互逻辑
/// </summary>
public partial class MainView
{
    private readonly IRegionManager _regionManager;
    private readonly IEventAggregator _ea;
    private readonly IContainerProvider _container;
    /// <summary>
    /// Holds the settings window only while it is open; its Closed handler clears the field, so a
    /// later request builds a new window.
    /// </summary>
    private SettingsWindow? _settingsWindow;
    /// <summary>
    /// Resolved from the container on the first request and then kept for every later request.
    /// </summary>
    private GameRealtimePlottingWindow? _gameRealtimePlottingWindow;
    private Tools.RealtimePlottingWindow? _realtimePlottingWindow;
    /// <summary>
    /// One host per tool window type, pairing the window with its view model type; every one is
    /// shown through ShowOwned.
    /// </summary>
    private readonly SingletonWindowHost<Tools.Joystick.JoystickWindow, JoystickWindowViewModel> _joystickWindowHost = new();
    private readonly SingletonWindowHost<MovementCommands.GameData.GameDataWindow, GameDataViewModel> _gameDataWindowHost = new();
    private readonly SingletonWindowHost<Tools.Maintenance.MaintenanceWindow, MaintenanceViewModel> _maintenanceWindowHost = new();
    private readonly SingletonWindowHost<MotionCompensationWindow, MotionCompensationViewModel> _motionCompensationWindowHost = new();
    private readonly SingletonWindowHost<Tools.LinkDiagnostics.LinkDiagnosticsWindow, ViewModels.Tools.LinkDiagnosticsViewModel> _linkDiagnosticsWindowHost = new();
    private readonly SingletonWindowHost<Tools.ActuatorLoadReports.ActuatorLoadReportsWindow, ViewModels.Tools.ActuatorLoadReportsViewModel> _actuatorLoadReportsWindowHost = new();
    private readonly SingletonWindowHost<Tools.MtcSimulator.MtcSimulatorWindow, Modules.Mtc.ViewModels.MtcSimulatorViewModel> _mtcSimulatorWindowHost = new();
    private readonly SingletonWindowHost<Tools.CinemaSeat.CinemaSeatWindow, Modules.CinemaSeat.ViewModels.CinemaSeatWindowViewModel> _cinemaSeatWindowHost = new();
    private readonly SingletonWindowHost<Tools.CinemaSeat.CinemaSeatSimulatorWindow, MotionHost.Modules.CinemaSeat.ViewModels.CinemaSeatSimulatorViewModel> _cinemaSeatSimulatorWindowHost = new();

    public MainView(IRegionManager regionManager, IEventAggregator ea, IContainerProvider container)
    {
        StartupTimer.Mark("MainView ctor 开始");

        _regionManager = regionManager;
        _ea = ea;
        _container = container;
        // Must run before the named elements are used, because ImageCustomLogo and MoreMenu below
        // are created by it.
        StartupTimer.Measure("MainView.InitializeComponent", InitializeComponent);

        // 根目录自定义 Logo（相对软件目录）
        string logoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CustomLogo.png");
        // Without the file, the image keeps whatever source the XAML gives it.
        if (File.Exists(logoPath))
        {
            ImageCustomLogo.Source = new BitmapImage(new Uri(logoPath));
        }

        // 动态设置菜单项文本
        UpdateContextMenuHeader(MoreMenu);
        // Each ShowScriptViewerEvent opens a new, separate window titled from the view model;
        // earlier script viewer windows are not reused.
        _ea.GetEvent<ShowScriptViewerEvent>().Subscribe((vm) =>
        {
            var view = new ScriptViewer { DataContext = vm };
            var window = new MahApps.Metro.Controls.MetroWindow
            {
                Content = view,
                Title = vm.Title,
                TitleCharacterCasing = System.Windows.Controls.CharacterCasing.Normal,
            };
            ShowOwned(window);
        });
        _ea.GetEvent<ShowSettingsWindowEvent>().Subscribe(ShowSettingsWindow);
        _ea.GetEvent<ShowGameRealtimePlottingEvent>().Subscribe(ShowGameRealtimePlottingWindow);
        // A maintenance request goes to OnDeviceEnteredMaintenance rather than straight to
        // ShowMaintenanceWindow, so the joystick and game data windows are closed first.
        _ea.GetEvent<ShowMaintenanceWindowEvent>().Subscribe(OnDeviceEnteredMaintenance);
        // Re-running the header update on each language change relabels the whole menu in the new
        // language.
        _ea.GetEvent<LanguageChangedEvent>().Subscribe(_ => UpdateContextMenuHeader(MoreMenu));

        StartupTimer.Mark("MainView ctor 完成");
    }

    private void ShowSettingsWindow(ShowSettingsWindowRequest request)
    {
        if (_settingsWindow is null)
        {
            _settingsWindow = new();
            // Clearing the field on close is what lets the next request reach this branch again,
            // instead of activating a closed window.
            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
            ShowOwned(_settingsWindow);
            // The view model is attached after the window is shown, and this branch returns early,
            // so request.Page is applied only when the window was already open.
            _settingsWindow.DataContext = request.CreateViewModel();
            return;
        }
        else
        {
            if (_settingsWindow.WindowState == WindowState.Minimized)
            {
                _settingsWindow.WindowState = WindowState.Normal;
            }
            _settingsWindow.Activate();
        }
        // The page switch needs both a SettingsWindowViewModel as DataContext and a page index in
        // the request; otherwise the window is only brought forward.
        if (_settingsWindow.DataContext is SettingsWindowViewModel vm && request.Page is { } page)
        {
            vm.SelectedIndex = page;
        }
    }
  
    private void ShowGameRealtimePlottingWindow()
    {
        _gameRealtimePlottingWindow ??= _container.Resolve<GameRealtimePlottingWindow>();

        // A visible window is restored from minimized and activated rather than shown a second
        // time.
        if (_gameRealtimePlottingWindow.IsVisible)
        {
            if (_gameRealtimePlottingWindow.WindowState == WindowState.Minimized)
            {
                _gameRealtimePlottingWindow.WindowState = WindowState.Normal;
            }
            _gameRealtimePlottingWindow.Activate();
        }
        else
        {
            ShowOwned(_gameRealtimePlottingWindow);
        }
    }

    private void ShowOwned(Window window)
    {
        // GetWindow finds the Window containing this view; owned windows stay above it and are
        // minimized and closed with it.
        window.Owner = System.Windows.Window.GetWindow(this);
        window.Show();
    }

    private void ButtonMenu_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.ContextMenu is { } menu)
        {
            // Opens the button's context menu on a normal left click, not only on right click.
            menu.IsOpen = true;
        }
    }

    /// <summary>
    /// 动态更新菜单项文本
    /// </summary>
    private static void UpdateContextMenuHeader(ItemsControl itemsControl)
    {
        // Walks the menu tree depth first; items that are not MenuItem, such as separators, are
        // skipped, and submenus are handled by recursion.
        foreach (var item in itemsControl.Items)
        {
            if (item is not MenuItem childMenuItem)
                continue;

            UpdateMenuItemHeader(childMenuItem);

            if (childMenuItem.Items.Count > 0)
            {
                UpdateContextMenuHeader(childMenuItem);
            }
        }
    }

    private static void UpdateMenuItemHeader(MenuItem menuItem)
    {
        // Tag holds the resource key; items with no key or a blank key keep their XAML header.
        if (menuItem.Tag is not string resourceKey ||
            string.IsNullOrWhiteSpace(resourceKey))
            return;

        // A missing GetResource delegate, or a lookup that does not return a string, also leaves
        // the header unchanged.
        if (CrossPlatform.CurrentPlatform.GetResource?.Invoke(resourceKey) is not string title)
            return;

        // SetCurrentValue changes the shown header without replacing a binding or local value set
        // on Header.
        menuItem.SetCurrentValue(HeaderedItemsControl.HeaderProperty, title);
    }

    private void Joystick_OnClick(object sender, RoutedEventArgs e)
    {
        _joystickWindowHost.Show(_container, ShowOwned);
    }

    private void GameData_OnClick(object sender, RoutedEventArgs e)
    {
        _gameDataWindowHost.Show(_container, ShowOwned);
    }

    private void Maintenance_OnClick(object sender, RoutedEventArgs e)
    {
        ShowMaintenanceWindow();
    }

    private void ShowMaintenanceWindow()
    {
        // Aggregator events can arrive off the UI thread; the call is then queued to the
        // dispatcher and returns at once, and the queued call takes the normal path.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(ShowMaintenanceWindow);
            return;
        }

        _maintenanceWindowHost.Show(_container, ShowOwned);
    }

    private void OnDeviceEnteredMaintenance()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(OnDeviceEnteredMaintenance);
            return;
        }

        // Closes the joystick and game data windows before the maintenance window opens.
        _joystickWindowHost.Close();
        _gameDataWindowHost.Close();
        ShowMaintenanceWindow();
    }

    private void MotionCompensation_OnClick(object sender, RoutedEventArgs e)
    {
        _motionCompensationWindowHost.Show(_container, ShowOwned);
    }

    private void ShowRealtimePlottingWindow_OnClick(object sender, RoutedEventArgs e)
    {
        // Later clicks reuse the resolved window, and ShowOwned is called on each click.
        _realtimePlottingWindow ??= _container.Resolve<Tools.RealtimePlottingWindow>();
        ShowOwned(_realtimePlottingWindow);
    }

    private void LinkDiagnostics_OnClick(object sender, RoutedEventArgs e)
    {
        _linkDiagnosticsWindowHost.Show(_container, ShowOwned);
    }

    private void ActuatorLoadReports_OnClick(object sender, RoutedEventArgs e)
    {
        _actuatorLoadReportsWindowHost.Show(_container, ShowOwned);
    }

    private void MtcSimulator_OnClick(object sender, RoutedEventArgs e)
    {
        _mtcSimulatorWindowHost.Show(_container, ShowOwned);
    }

    private void CinemaSeat_OnClick(object sender, RoutedEventArgs e)
    {
        _cinemaSeatWindowHost.Show(_container, ShowOwned);
    }

    private void CinemaSeatSimulator_OnClick(object sender, RoutedEventArgs e)
    {
        _cinemaSeatSimulatorWindowHost.Show(_container, ShowOwned);
    }

    private void GenerateScreenshots_OnClick(object sender, RoutedEventArgs e)
    {
        // The command does nothing unless the screenshot tool flag is set.
        if (!DesktopMainViewModel.IsScreenshotToolEnabled)
            return;

        // The task is discarded, so the click returns at once and any exception from the run is
        // not observed here.
        _ = ScreenshotTask();
    }

    private void RunE2EAcceptance_OnClick(object sender, RoutedEventArgs e)
    {
        if (!DesktopMainViewModel.IsE2EToolEnabled)
            return;

        _ = E2ETask();
    }

    private async Task ScreenshotTask()
    {
        // Waits 3000 ms; the containing window is then looked up again, and the run is skipped if
        // the view is no longer in a window.
        await Task.Delay(3000);
        var window = System.Windows.Window.GetWindow(this);
        if (window is not null)
        {
            await MotionHost.DevTools.Screenshot.ScreenshotHost.RunAsync(window, _container);
        }
    }

    private async Task E2ETask()
    {
        // Waits 1000 ms, then wraps the containing window in a WPF host and passes it, with the
        // container, to the session runner.
        await Task.Delay(1000);

        var window = System.Windows.Window.GetWindow(this);
        if (window is not null)
        {
            var host = new MotionHost.DevTools.E2E.WpfE2EHost(window, _container);
            await MotionHost.E2E.E2ESession.RunAsync(host, _container);
        }
    }
}
