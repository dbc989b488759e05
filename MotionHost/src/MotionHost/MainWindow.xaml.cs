/*
 * Hosts the main shell window and stages startup so the user sees something before the heavy views
 * are built. The constructor stores the injected services and puts the shared message box viewer
 * into the window. Loaded first shows a cheap loading view and yields to render priority. It then
 * registers the child region views, navigates to the main and status bar views, and defers the 3D
 * view to background priority. It also hooks the window procedure so WM_HOTKEY messages reach the
 * hot key service, whose HotKeyPressed event runs the descend or run command, and closing the
 * window undoes this and shuts the application down.
 */
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using MahApps.Metro.Controls;
using Prism.Events;
using Prism.Ioc;
using Prism.Navigation.Regions;
using MotionHost.ViewModels;
using MotionHost.MovementCommands;
using MotionHost.E2E;
using MotionHost.DevTools.E2E;
using Serilog;

namespace MotionHost
{
    public partial class MainWindow : MetroWindow
    {
        private readonly IRegionManager? _regionManager;

        private readonly IEventAggregator _ea;
        private readonly CommandButtonsViewModel _commandButtonsViewModel;
        private readonly IGlobalHotKeyService _hotKeyService;
        private readonly IContainerProvider _container;
        /// <summary>
        /// Kept so the same source can have WndProc removed again when the window closes.
        /// </summary>
        private System.Windows.Interop.HwndSource? _hWndSource;

        public MainWindow(IRegionManager regionManager, IEventAggregator ea,
            CommandButtonsViewModel commandButtonsViewModel,
            IGlobalHotKeyService hotKeyService,
            IContainerProvider container)
        {
            StartupTimer.Mark("MainWindow ctor 开始(依赖已通过 DI 注入完成)");

            _regionManager = regionManager;
            _ea = ea;
            _commandButtonsViewModel = commandButtonsViewModel;
            _hotKeyService = hotKeyService;

            _container = container;

            StartupTimer.Measure("MainWindow.InitializeComponent (XAML/BAML 加载 + 首次布局资源解析)",
                                 InitializeComponent);

            // The default message box viewer becomes this window's content control content and is
            // attached to the default manager, so it shows inside this window.
            ContentControl.Content = MessageBox.WPF.MessageBoxViewer.Default;
            MessageBox.WPF.MessageBoxViewer.Default.Attach(MessageBox.Shared.MessageBoxManager.Default);

            this.Loaded += MainWindow_Loaded;

            // ContentRendered：窗口内容在屏幕上已经真正绘制完，这是 WPF 暴露给观察者的最接近
            // "用户能看到画面"的可达成信号（Loaded 在 layout Arrange 时就已触发，早于首次绘制完成）。
            this.ContentRendered += (_, _) =>
            {
                StartupTimer.Mark("MainWindow ContentRendered — 窗口内容已实际绘制到屏幕");
                StartupTimer.Flush();
            };
        }

        /// <summary>
        /// async void because it is an event handler; only the first part runs before the await,
        /// and everything after Dispatcher.Yield runs once the loading view has rendered.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            StartupTimer.Mark("MainWindow_Loaded 开始");

            // Centering is set before maximizing, so a later switch back to Normal (F11) starts
            // from a centered position.
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            this.WindowState = WindowState.Maximized;

            // -------- 关键! 先显示一个 WPF LoadingView 加载动画，把主界面显示权先交出去 --------
            // 若这里立刻导航到 MainView，整个 XAML 树（DesktopMainViewModel + 所有
            // 子 region View + 3D 网格）的串行构造会阻塞主窗口的首次显示。
            // LoadingView 几乎零构造开销，导到它就能让窗口立刻出现画面。
            _regionManager!.RequestNavigate(NavigateAddresses.MainViewRegion, NavigateAddresses.LoadingView);
            StartupTimer.Mark("导航到 LoadingView 完成");

            // 让出到 Render 优先级, 让 LoadingView 先渲染出来。
            await Dispatcher.Yield(DispatcherPriority.Render);
            StartupTimer.Mark("Dispatcher.Yield 完成(LoadingView 已实际渲染)");

            // explicitly register the view to the navigation controlled region
            // RegionName is specified at MovementCommandsView.xaml
            _regionManager.RegisterViewWithRegion(NavigateAddresses.MovementCommandsViewRegion,
                                                  typeof(MovementCommandsView));

            // These registrations only record view types against region names; the views are built
            // when their regions come into existence inside MainView, which is navigated to below.
            _regionManager.RegisterViewWithRegion(NavigateAddresses.PrintRegion,
                                                  typeof(PrintView));

            _regionManager.RegisterViewWithRegion(NavigateAddresses.StatusViewRegion,
                                                  typeof(StatusView));

            _regionManager.RegisterViewWithRegion(NavigateAddresses.CommandButtonsViewRegion,
                                                  typeof(CommandButtonsView));

            _regionManager.RegisterViewWithRegion(NavigateAddresses.RecordPlayRegion,
                                                  typeof(MotionHost.RecordPlay.RecordingView));

            StartupTimer.Mark("RegisterViewWithRegion x5 完成(只登记, 真正的 View 构造发生在下面 MainView 挂上可视树时)");

            // 现在 WPF 主界面主体用户已经看到 LoadingView 提示了，可以放心让真正的 XAML 树构造发生
            StartupTimer.Measure("导航到 MainView (DesktopMainViewModel + MainView.xaml + 5 个子 region View 全部构造)",
                () => _regionManager!.RequestNavigate(NavigateAddresses.MainViewRegion,
                                                     NavigateAddresses.MainView));

            // Status bar: device selector + connection indicator.
            StartupTimer.Measure("导航到 StatusBarView (含 DeviceSelectorViewModel 广播搜索发起)",
                () => _regionManager!.RequestNavigate(NavigateAddresses.StatusBarRegion,
                                                     NavigateAddresses.StatusBarView));

            // ThreeDView (3D 网格构建) 移到 Background 优先级执行：
            // 让前面 StatusBar / 热键注册先跑完, 用户焦点不会被 3D 初始化抢走。
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                StartupTimer.Measure("导航到 ThreeDView (3D 网格构建, 已延后到 Background 优先级执行)",
                    NavigateToThreeDViewWhenRegionReady);
                // Queued from inside the Background callback at ApplicationIdle, a lower priority,
                // so the final timing mark runs only after the 3D navigation and any other pending
                // work.
                Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
                    new Action(() =>
                    {
                        StartupTimer.Mark("Dispatcher 进入 ApplicationIdle — UI 线程空闲, 界面真正可操作");
                        StartupTimer.Flush();
                    }));
            }));

            // Hot keys and F11 need a window handle, taken from the application's main window; if
            // none is set, neither is wired up.
            if (System.Windows.Application.Current.MainWindow is not null)
            {
                var winHandle = new System.Windows.Interop.WindowInteropHelper(System.Windows.Application.Current.MainWindow).Handle;
                _hWndSource = System.Windows.Interop.HwndSource.FromHwnd(winHandle);
                // Without this hook WM_HOTKEY messages would never reach WndProc, so registered
                // hot keys would do nothing.
                _hWndSource?.AddHook(WndProc);

                // Registration must come first: the two Registered flags read next report which
                // hot keys actually registered for this handle.
                _hotKeyService.TryRegisterAll(winHandle);
                _commandButtonsViewModel.DescendHotkeyRegistered = _hotKeyService.DescendRegistered;
                _commandButtonsViewModel.RunHotkeyRegistered = _hotKeyService.RunRegistered;
                _hotKeyService.HotKeyPressed += HotKeyService_HotKeyPressed;

                // F11 calls SwitchWindowState through a window-level input binding.
                InputBindings.Add(new InputBinding(new Prism.Commands.DelegateCommand(SwitchWindowState), new KeyGesture(Key.F11)));
            }
            StartupTimer.Mark("MainWindow_Loaded 全部完成(全局热键注册等收尾工作)");
            StartupTimer.Flush();

            // e2e 进程内长跑模式: 所有 View / ViewModel / 设备 / 运动都已就绪后再起, 避免 e2e 命令抢在初始化之前执行。
            // 放在 Loaded 末尾而不是 App.OnStartup, 是因为 Loaded 时 MainWindow.Content 已是 MainView (modules 都导好了)。
            if (E2ECommandLine.IsRequested(App.StartupArgs))
            {
                // Fire-and-forget: the returned task is discarded, so Loaded finishes while the
                // e2e run continues with a WPF host wrapping this window and the container.
                _ = E2ECommandLine.RunAndExitAsync(new WpfE2EHost(this, _container), _container, App.StartupArgs);
            }
        }

        /// <summary>
        /// The 3D region lives inside MainView's tree and may not be registered yet when this runs.
        /// If it exists, navigation happens now. Otherwise the handler waits for the region
        /// collection to change and navigates from OnRegionsCollectionChanged.
        /// </summary>
        private void NavigateToThreeDViewWhenRegionReady()
        {
            if (_regionManager!.Regions.ContainsRegionWithName(NavigateAddresses.ThreeDViewRegion))
            {
                _regionManager.RequestNavigate(NavigateAddresses.ThreeDViewRegion, NavigateAddresses.ThreeDView);
                return;
            }
            Log.Information("[3D] ThreeDViewRegion 尚未注册, 等它出现后再导航");
            _regionManager.Regions.CollectionChanged += OnRegionsCollectionChanged;
        }

        /// <summary>
        /// Called on every change to the region collection and ignores changes until the 3D region
        /// is present.
        /// </summary>
        private void OnRegionsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (!_regionManager!.Regions.ContainsRegionWithName(NavigateAddresses.ThreeDViewRegion))
            {
                return;
            }
            // Unsubscribing before navigating means the navigation is requested once, even if more
            // regions are added later.
            _regionManager.Regions.CollectionChanged -= OnRegionsCollectionChanged;
            Log.Information("[3D] ThreeDViewRegion 已出现, 补一次导航");
            _regionManager.RequestNavigate(NavigateAddresses.ThreeDViewRegion, NavigateAddresses.ThreeDView);
        }

        /// <summary>
        /// Only WM_HOTKEY is handled. Its wParam, the hot key identifier, is passed to the service,
        /// and handled stops further processing of that message. Every other message is left for
        /// WPF, and the return value is always zero.
        /// </summary>
        private IntPtr WndProc(IntPtr hWnd, int msg, IntPtr wideParam, IntPtr longParam, ref bool handled)
        {
            const int WM_HOTKEY = 0x0312;
            if (msg == WM_HOTKEY)
            {
                _hotKeyService.OnWmHotKey(wideParam);
                handled = true;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Each command is checked with CanExecute first, so a hot key does nothing whenever the
        /// matching button would be disabled; other GlobalHotKey values are ignored.
        /// </summary>
        private void HotKeyService_HotKeyPressed(object? sender, GlobalHotKey e)
        {
            switch (e)
            {
                case GlobalHotKey.Descend:
                    if (_commandButtonsViewModel.DescendCommand.CanExecute())
                    {
                        _commandButtonsViewModel.DescendCommand.Execute();
                    }
                    break;

                case GlobalHotKey.Run:
                    if (_commandButtonsViewModel.RunCommand.CanExecute())
                    {
                        _commandButtonsViewModel.RunCommand.Execute();
                    }
                    break;
            }
        }

        /// <summary>
        /// Toggles only between Normal and Maximized; a minimized window is left unchanged.
        /// </summary>
        private void SwitchWindowState()
        {
            if (this.WindowState == WindowState.Normal) this.WindowState = WindowState.Maximized;
            else if (this.WindowState == WindowState.Maximized) this.WindowState = WindowState.Normal;
        }

        /// <summary>
        /// The event is unsubscribed before the service is disposed and the hook removed. Closing
        /// this window then shuts down the whole application.
        /// </summary>
        private void MainWindow_OnClosed(object? sender, EventArgs e)
        {
            _hotKeyService.HotKeyPressed -= HotKeyService_HotKeyPressed;
            _hotKeyService.Dispose();
            _hWndSource?.RemoveHook(WndProc);

            System.Windows.Application.Current.Shutdown();
        }
    }
}
