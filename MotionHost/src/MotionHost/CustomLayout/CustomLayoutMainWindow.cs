/*
 * Hosts the AvalonDock main window. The constructor wires the view models and gives the shell view
 * model two callbacks that query or change the live dock layout. It then restores the saved
 * per-user layout, or the embedded default, and subscribes to aggregator events that open panes or
 * the settings window. On Loaded it maximizes the window, navigates Prism regions and hooks the
 * main window's message loop, so WM_HOTKEY messages reach the global hotkey service; that service
 * raises events mapped to the descend and run commands. Closing saves the layout unless a reset
 * deleted it this run, and Closed unhooks everything and shuts the application down.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using AvalonDock.Layout;
using AvalonDock.Layout.Serialization;
using MahApps.Metro.Controls;
using MessageBox.Shared;
using MessageBox.WPF;
using MotionHost.ViewModels;
using MotionHost.ViewModels.Settings;
using MotionHost.ViewModels.Tools;
using MotionHost.DevTools.E2E;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Navigation.Regions;
using Serilog;
using System.Windows;
using System.Windows.Input;
using System.Windows.Resources;
using MotionHost.E2E;
using MotionHost.Modules.GameData.ViewModels;
using MotionHost.Tools.ActuatorLoadReports;
using MotionHost.Tools.Joystick;
using MotionHost.Tools.LinkDiagnostics;

namespace MotionHost.CustomLayout;

public partial class CustomLayoutMainWindow: MetroWindow
{
    private readonly IRegionManager _regionManager;
    private readonly IEventAggregator _ea;
    /// <summary>
    /// Serves as the CommandToolbar's DataContext and is also driven by the global hotkeys, which
    /// receive their registration flags on Loaded.
    /// </summary>
    private readonly CommandButtonsViewModel _commandButtonsViewModel;
    private readonly IGlobalHotKeyService _hotKeyService;
    private readonly CustomLayoutShellViewModel _customLayoutShellViewModel;
    /// <summary>
    /// Kept to resolve the single-instance tool windows and to build the E2E host on Loaded.
    /// </summary>
    private readonly IContainerProvider _container;

    /// <summary>
    /// CustomLayout.xml 的存储文件路径
    /// </summary>
    private static string LayoutFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Torlalin", "MotionHost", "CustomLayout.xml");

    /// <summary>
    /// WndProc 消息钩子,在 Closed 时移除
    /// </summary>
    private System.Windows.Interop.HwndSource? _hWndSource;

    /// <summary>
    /// 链接诊断单例窗口承载器(点一次打开 / 再点激活已开窗口,关闭时释放引用)
    /// </summary>
    private readonly SingletonWindowHost<LinkDiagnosticsWindow, LinkDiagnosticsViewModel> _linkDiagnosticsWindowHost =
        new();

    /// <summary>
    /// 工装载荷报告单例窗口承载器(点一次打开 / 再点激活已开窗口,关闭时释放引用)
    /// </summary>
    private readonly SingletonWindowHost<ActuatorLoadReportsWindow, ActuatorLoadReportsViewModel>
        _actuatorLoadReportsWindowHost = new();

    /// <summary>
    /// 设置子窗口的唯一实例,重复显示会激活/切换页
    /// </summary>
    private SettingsWindow? _settingsWindow;

    /// <summary>
    /// 重置布局成功后置真:本次运行关窗时不再保存 CustomLayout.xml,
    /// 避免把刚删除的文件写回去
    /// </summary>
    private bool _skipLayoutSave;

    public CustomLayoutMainWindow(
        IRegionManager regionManager,
        IEventAggregator ea,
        CommandButtonsViewModel commandButtonsViewModel,
        IGlobalHotKeyService hotKeyService,
        CustomLayoutShellViewModel customLayoutShellViewModel,
        CustomLayoutMainWindowViewModel viewModel,
        IContainerProvider container)
    {
        this._regionManager = regionManager;
        this._ea = ea;
        this._commandButtonsViewModel = commandButtonsViewModel;
        this._hotKeyService = hotKeyService;
        this._customLayoutShellViewModel = customLayoutShellViewModel;
        this._container = container;
        // DockingManagerControl, CommandToolbar and ContentControl are null until
        // InitializeComponent runs, so every statement below that touches them must come after it.
        this.InitializeComponent();
        this.DataContext = viewModel;
        CommandToolbar.DataContext = this._commandButtonsViewModel;
        ContentControl.Content = MessageBoxViewer.Default;
        MessageBoxViewer.Default.Attach(MessageBoxManager.Default);
        // Searches the whole layout tree, docked or floating, for an anchorable with that
        // ContentId; a null Layout makes the comparison null == true, which is false.
        _customLayoutShellViewModel.IsPaneInLayout = contentId =>
        {
            return DockingManagerControl.Layout?
                .Descendents().OfType<LayoutAnchorable>().Any(a => a.ContentId == contentId) == true;
        };
        _customLayoutShellViewModel.FloatPane = FloatPane;
        // The layout is restored in the constructor, before the window is loaded or any aggregator
        // event is subscribed.
        LoadLayout();

        _ea.GetEvent<ShowSettingsWindowEvent>().Subscribe(ShowSettingsWindow);

        _ea.GetEvent<ShowGameRealtimePlottingEvent>().Subscribe(ShowGameRealtimePlottingPane);

        // Prism's default ThreadOption delivers on the publisher's thread, which is why the
        // maintenance handlers check dispatcher access themselves.
        _ea.GetEvent<ShowMaintenanceWindowEvent>().Subscribe(OnDeviceEnteredMaintenance);
        
        Loaded += CustomLayoutMainWindow_Loaded;
    }

    /// <summary>
    /// Off the UI thread, the method re-posts itself asynchronously and returns; the pane is shown
    /// by that later UI-thread call.
    /// </summary>
    private void ShowMaintenancePane()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(ShowMaintenancePane));
            return;
        }

        _customLayoutShellViewModel.ShowPane("Maintenance");
    }


    /// <summary>
    /// Re-posting to the UI thread makes the nested ShowMaintenancePane call pass its own access
    /// check and run at once, so Joystick is hidden before Maintenance is shown.
    /// </summary>
    private void OnDeviceEnteredMaintenance()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(OnDeviceEnteredMaintenance));
            return;
        }

        _customLayoutShellViewModel.HidePane("Joystick");
        ShowMaintenancePane();
    }

    /// <summary>把指定 pane 从 Dock 容器复浮成独立浮窗(已浮 / 缺失则静默放弃)</summary>
    private void FloatPane(string contentId)
    {
        // The float is always queued, even on the UI thread, so it runs after the current
        // dispatcher operation. An unknown ContentId gives null, and Float is then skipped by the
        // null-conditional call.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            LayoutAnchorable? anchorable = DockingManagerControl.Layout?
                .Descendents().OfType<LayoutAnchorable>()
                .FirstOrDefault(a => a.ContentId == contentId);
            if (anchorable?.FindParent<LayoutFloatingWindow>() != null)
            {
                return;
            }

            anchorable?.Float();
        }));
    }

    /// <summary>
    /// At most one settings window exists: the Closed handler clears the field, so the next request
    /// builds a new window. A repeat request keeps the existing view model and only sets
    /// SelectedIndex when Page has a value; for example, Page 2 switches the open window to index
    /// 2.
    /// </summary>
    private void ShowSettingsWindow(ShowSettingsWindowRequest request)
    {
        if (_settingsWindow == null)
        {
            _settingsWindow = new SettingsWindow();
            _settingsWindow.Closed += (_, _) => { _settingsWindow = null; };
            _settingsWindow.Owner = this;
            _settingsWindow.Show();
            _settingsWindow.DataContext = request.CreateViewModel();
        }
        else
        {
            // A minimized window is restored to Normal before Activate brings it forward.
            if (_settingsWindow.WindowState == WindowState.Minimized)
            {
                _settingsWindow.WindowState = WindowState.Normal;
            }

            _settingsWindow.Activate();

            if (request.Page is { } selectedIndex
                && _settingsWindow.DataContext is SettingsWindowViewModel vm)
            {
                vm.SelectedIndex = selectedIndex;
            }
        }
    }

    private void ShowGameRealtimePlottingPane()
    {
        _customLayoutShellViewModel.ShowPane("GameRealtimePlotting");
    }

    /// <summary>
    /// 优先从 %AppData%\Torlalin\MotionHost\CustomLayout.xml 读取以还原用户上次的位置和大小;
    /// 文件不存在或反序列化失败时退回到内置 DefaultLayout.xml
    /// </summary>
    private void LoadLayout()
    {
        // A successful restore returns early, which skips both the embedded default and
        // HideDefaultHiddenPanes, so the saved file alone decides which panes appear.
        if (File.Exists(LayoutFile))
        {
            try
            {
                using FileStream fs = File.OpenRead(LayoutFile);
                DeserializeLayout(fs);
                return;
            }
            catch (Exception ex)
            {
                // The unreadable file stays on disk and is overwritten at closing, unless a reset
                // has set _skipLayoutSave.
                Log.Warning(ex, "CustomLayout.xml 反序列化失败, 改用内置默认布局");
            }
        }

        try
        {
            StreamResourceInfo? info =
                Application.GetResourceStream(
                    new Uri("/MotionHost;component/CustomLayout/DefaultLayout.xml", UriKind.Relative));
            // Without the embedded resource, the DockingManager keeps the layout it received from
            // InitializeComponent.
            if (info == null)
            {
                return;
            }

            using Stream stream = info.Stream;
            DeserializeLayout(stream);
            // Only the embedded default is followed by hiding the panes that start hidden.
            _customLayoutShellViewModel.HideDefaultHiddenPanes();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "内置默认布局加载失败, 退回代码搭的骨架布局");
        }
    }

    // 每个 pane 在 LayoutSerializationCallback 里动态解析成 viewmodel;
    // ContentId 对不上现有 pane 则取消该 anchorable
    private void DeserializeLayout(Stream stream)
    {
        // The callback must be attached before Deserialize replaces the DockingManager's layout.
        // An exception from Deserialize propagates to the catch blocks in LoadLayout.
        var serializer = new XmlLayoutSerializer(DockingManagerControl);
        serializer.LayoutSerializationCallback += (_, e) =>
        {
            PaneViewModel? pane = _customLayoutShellViewModel.EnsurePane(e.Model.ContentId);
            if (pane != null)
            {
                e.Content = pane;
            }
            else
            {
                e.Cancel = true;
            }
        };
        serializer.Deserialize(stream);
    }

    /// <summary>
    /// 重置布局: 先询问确认,确认后删除 CustomLayout.xml 存档,
    /// 下次启动退回内置 DefaultLayout.xml。
    /// </summary>
    private void ResetLayoutMenuItem_OnClick(object sender, RoutedEventArgs e)
    {
        // The confirmation does not block: ShowMessageBox returns at once, and ResetLayout runs
        // only from the OK action. GetResource is invoked null-conditionally, so without a
        // resolver the texts are null.
        var confirm = new MessageBoxViewModel
        {
            Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResConfirmResetLayout") as string,
            WarningMessage = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResWantToResetLayout") as string,
        };
        confirm.ButtonBehaviors.Add(new ButtonBehavior
        {
            ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResCancel") as string,
            IsCancel = true,
            ClickAction = () => MessageBoxManager.Default.CloseMessageBox(confirm),
        });
        confirm.ButtonBehaviors.Add(new ButtonBehavior
        {
            ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResOK") as string,
            IsDefault = true,
            IsWarning = true,
            ClickAction = async () =>
            {
                // The close is awaited first, so the restart prompt from ResetLayout appears only
                // after the confirmation box is gone.
                await MessageBoxManager.Default.CloseMessageBox(confirm);
                ResetLayout();
            },
        });
        MessageBoxManager.Default.ShowMessageBox(confirm);
    }

    /// <summary>
    /// 删除 CustomLayout.xml 并提示重启。删除成功后关窗时跳过存盘,
    /// 否则关窗时的保存会把刚删除的文件写回;删除失败则不提示重启。
    /// </summary>
    private void ResetLayout()
    {
        try
        {
            // A file that is already absent still counts as success and sets the flag.
            if (File.Exists(LayoutFile))
            {
                File.Delete(LayoutFile);
            }

            _skipLayoutSave = true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "删除 CustomLayout.xml 失败, 布局重置未生效");
            return;
        }

        var prompt = new MessageBoxViewModel
        {
            Message = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResResetLayoutRestartPrompt") as string,
        };
        prompt.ButtonBehaviors.Add(new ButtonBehavior
        {
            ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResOK") as string,
            IsDefault = true,
            ClickAction = () => MessageBoxManager.Default.CloseMessageBox(prompt),
        });
        MessageBoxManager.Default.ShowMessageBox(prompt);
    }

    /// <summary>
    /// 把 DockingManager 当前布局序列化到 %AppData%\Torlalin\MotionHost\CustomLayout.xml,
    /// 失败时只打日志,不阻塞关窗;随后停用所有摇杆视图
    /// </summary>
    private void CustomLayoutMainWindow_OnClosing(object? sender, CancelEventArgs e)
    {
        // The folder under ApplicationData may not exist yet, so it is created before Serialize
        // writes the file. Exceptions are only logged and e.Cancel is never set.
        if (!_skipLayoutSave)
        {
            try
            {
                string? dir = Path.GetDirectoryName(LayoutFile);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                var serializer = new XmlLayoutSerializer(DockingManagerControl);
                serializer.Serialize(LayoutFile);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "CustomLayout.xml 序列化保存失败");
            }
        }

        // Joystick views are deactivated whether or not the layout was saved.
        foreach (JoystickView jv in _customLayoutShellViewModel.Tools.Select(t => t.Content).OfType<JoystickView>())
        {
            jv.Deactivate();
        }
    }

    private void CustomLayoutMainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        StartupTimer.Mark("CustomLayoutMainWindow_Loaded 开始");
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WindowState = WindowState.Maximized;
        // The print region gets its view registered, the status bar region is navigated directly,
        // and the 3D view waits until its region exists.
        _regionManager.RegisterViewWithRegion(NavigateAddresses.PrintRegion, typeof(PrintView));
        _regionManager.RequestNavigate(NavigateAddresses.StatusBarRegion, NavigateAddresses.StatusBarView);
        NavigateToThreeDViewWhenRegionReady();

        // Hotkeys hook Application.Current.MainWindow's handle rather than necessarily this
        // window's. With no main window there is no message hook, no hotkey registration and no
        // F11 binding.
        if (Application.Current.MainWindow != null)
        {
            IntPtr handle = new System.Windows.Interop.WindowInteropHelper(Application.Current.MainWindow).Handle;
            _hWndSource = System.Windows.Interop.HwndSource.FromHwnd(handle);
            _hWndSource?.AddHook(WndProc);

            // The per-hotkey registration results are copied to the command view model after
            // TryRegisterAll, so it sees which hotkeys actually registered.
            _hotKeyService.TryRegisterAll(handle);
            _commandButtonsViewModel.DescendHotkeyRegistered = _hotKeyService.DescendRegistered;
            _commandButtonsViewModel.RunHotkeyRegistered = _hotKeyService.RunRegistered;
            _hotKeyService.HotKeyPressed += HotKeyService_HotKeyPressed;
            this.InputBindings.Add(new InputBinding(new DelegateCommand(SwitchWindowState), new KeyGesture(Key.F11)));
        }

        StartupTimer.Mark("CustomLayoutMainWindow_Loaded 全部完成");

        // When the startup arguments request E2E, the run starts after loading completes and its
        // task is discarded rather than awaited.
        if (E2ECommandLine.IsRequested(App.StartupArgs))
        {
            _ = E2ECommandLine.RunAndExitAsync(new WpfE2EHost(this, _container), _container, App.StartupArgs);
        }
    }

    /// <summary>
    /// ThreeDViewRegion 已存在则立即导航到 ThreeDView;
    /// 否则监听 Regions 集合,一旦含目标名字就触发导航.
    /// </summary>
    private void NavigateToThreeDViewWhenRegionReady()
    {
        if (_regionManager.Regions.ContainsRegionWithName(NavigateAddresses.ThreeDViewRegion))
        {
            _regionManager.RequestNavigate(NavigateAddresses.ThreeDViewRegion, NavigateAddresses.ThreeDView);
            return;
        }

        _regionManager.Regions.CollectionChanged += OnRegionsCollectionChanged;
    }

    /// <summary>
    /// Setting handled stops HwndSource from passing WM_HOTKEY to later hooks or the default
    /// procedure. Other messages leave handled false, so the zero return is not used for them.
    /// </summary>
    private nint WndProc(nint hWnd, int msg, nint wideParam, nint longParam, ref bool handled)
    {
        // WM_HOTKEY=0x0312=786
        if (msg == 786)
        {
            _hotKeyService.OnWmHotKey(wideParam);
            handled = true;
        }

        return default;
    }

    /// <summary>
    /// Each hotkey executes its command only when CanExecute allows; any other enum value is
    /// ignored.
    /// </summary>
    private void HotKeyService_HotKeyPressed(object? sender, GlobalHotKey e)
    {
        switch (e)
        {
            case GlobalHotKey.Descend:
            {
                if (_commandButtonsViewModel.DescendCommand.CanExecute())
                {
                    _commandButtonsViewModel.DescendCommand.Execute();
                }

                break;
            }
            case GlobalHotKey.Run:
            {
                if (_commandButtonsViewModel.RunCommand.CanExecute())
                {
                    _commandButtonsViewModel.RunCommand.Execute();
                }

                break;
            }
        }
    }

    /// <summary>
    /// Only toggles between Maximized and Normal, so F11 does nothing while the window is
    /// minimized.
    /// </summary>
    private void SwitchWindowState()
    {
        if (WindowState == WindowState.Maximized)
        {
            WindowState = WindowState.Normal;
        }
        else if (WindowState == WindowState.Normal)
        {
            WindowState = WindowState.Maximized;
        }
    }

    private void LinkDiagnostics_OnClick(object sender, RoutedEventArgs e)
    {
        _linkDiagnosticsWindowHost.Show(
            _container,
            window =>
            {
                // With the owner set before Show, the tool window stays above the main window and
                // closes with it.
                window.Owner = this;
                window.Show();
            });
    }

    private void ActuatorLoadReports_OnClick(object sender, RoutedEventArgs e)
    {
        // Same pattern as link diagnostics, but with its own host, so each tool keeps a separate
        // single instance.
        _actuatorLoadReportsWindowHost.Show(
            _container,
            window =>
            {
                window.Owner = this;
                window.Show();
            });
    }

    /// <summary>
    /// Unsubscribes before disposing the hotkey service, then removes the message hook. Shutdown(0)
    /// ends the application with exit code 0 whenever this window closes, whatever ShutdownMode is
    /// set.
    /// </summary>
    private void CustomLayoutMainWindow_OnClosed(object? sender, EventArgs e)
    {
        _hotKeyService.HotKeyPressed -= HotKeyService_HotKeyPressed;
        _hotKeyService.Dispose();
        _hWndSource?.RemoveHook(WndProc);
        Application.Current.Shutdown(0);
    }

    /// <summary>
    /// Runs on every Regions change until the 3D region appears, then detaches itself, so
    /// navigation is requested exactly once.
    /// </summary>
    private void OnRegionsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (!_regionManager.Regions.ContainsRegionWithName(NavigateAddresses.ThreeDViewRegion))
        {
            return;
        }

        _regionManager.Regions.CollectionChanged -= OnRegionsCollectionChanged;
        _regionManager.RequestNavigate(NavigateAddresses.ThreeDViewRegion, NavigateAddresses.ThreeDView);
    }
}
