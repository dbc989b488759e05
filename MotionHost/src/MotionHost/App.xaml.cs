using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using MessageBox.Shared;
using MotionHost.Core;
using MotionHost.AppServices.Services;
using MotionHost.CustomLayout;
using MotionHost.Desktop.Windows.HotKey;
using MotionHost.E2E;
using MotionHost.LoadStatistics;
using MotionHost.Maintenance;
using MotionHost.Modules.CinemaSeat.ViewModels;
using MotionHost.Modules.GameData.ViewModels;
using MotionHost.Modules.Gamepad.ViewModels;
using MotionHost.Modules.Joystick.ViewModels;
using MotionHost.Modules.Mtc.ViewModels;
using MotionHost.Modules.TwinCAT.ViewModels;
using MotionHost.MovementCommands;
using MotionHost.MovementCommands.GameData;
using MotionHost.MovementCommands.GameData.GameRealtimePlotting;
using MotionHost.RecordPlay;
using MotionHost.Script;
using MotionHost.ThreeD;
using MotionHost.Tools;
using MotionHost.ViewModels;
using MotionHost.ViewModels.MotionCompensation;
using MotionHost.ViewModels.MovementCommands;
using MotionHost.ViewModels.Platform;
using MotionHost.ViewModels.RecordPlay;
using MotionHost.ViewModels.Settings;
using MotionHost.ViewModels.Tools;
using Prism.DryIoc;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Mvvm;
using Serilog;
using Torlalin;
using ValteNo.CommonModule;

namespace MotionHost;

/// <summary>
/// The program: one instance per user session; logging, crash reports, the platform hooks the
/// view models call, the container's registrations, the modules and the shell (the classic
/// window or the custom layout, as MainSettings says), then the background services.
/// </summary>
public partial class App : PrismApplication
{
    /// <summary>
    /// Without a "Global\" prefix the name lives in the session namespace, which makes the limit
    /// one instance per user session.
    /// </summary>
    private const string SingleInstanceMutexName = "Torlalin.MotionHost.SingleInstance";

    private static readonly string DataDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Torlalin", "MotionHost");

    private Mutex? _singleInstanceMutex;
    private ExceptionReporter? _exceptionReporter;

    /// <summary>The command line (--e2e and its options); the shells read it once loaded.</summary>
    public static IReadOnlyList<string> StartupArgs { get; private set; } = [];

    protected override void OnStartup(StartupEventArgs e)
    {
        StartupArgs = e.Args;
        StartupTimer.Mark("App.OnStartup");

        // The first instance owns the mutex from here on. ReleaseMutex in OnExit must run on this
        // same thread, which is the UI thread.
        _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out bool isFirstInstance);
        if (!isFirstInstance)
        {
            // A second instance never owned the mutex, so it only disposes the handle. Under --e2e
            // its exit code tells the runner another instance is running.
            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = null;
            Shutdown(E2ECommandLine.IsRequested(StartupArgs) ? E2ECommandLine.ExitAnotherInstanceRunning : 0);
            // Returns before base.OnStartup, so no container, modules or shell exist. OnExit
            // relies on _singleInstanceMutex being null to skip teardown.
            return;
        }

        // Logging comes first so every later step can log. Platform hooks must be set before
        // base.OnStartup, because registrations, modules and the shell are built inside it.
        ConfigureLogging();
        AttachExceptionReporter();
        LoadSettings();
        StartupTimer.IsEnabled = DevToolSettings.Default.EnableStartupTiming;
        SetPlatformHooks();
        ActuatorLoadLogger.ReportDirectory = Path.Combine(DataDirectory, "LoadReports");

        base.OnStartup(e);
    }

    private static void ConfigureLogging()
    {
        // One file per launch, named to the millisecond. It rolls at 1 GiB (1,073,741,824 bytes),
        // and the 31-file retention counts only rolled files of this launch's name.
        FileLoggerV2.LogDir = Path.Combine(DataDirectory, "Logs");
        Directory.CreateDirectory(FileLoggerV2.LogDir);
        Log.Logger = new LoggerConfiguration()
            .WriteTo.File(
                path: Path.Combine(FileLoggerV2.LogDir, $"Log_{DateTime.Now:yyyyMMdd_HHmmss_fff}.log"),
                fileSizeLimitBytes: 1024 * 1024 * 1024,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 31)
            .WriteTo.Sink(new BreadcrumbsSink())
            .CreateLogger();
        Log.Information("MotionHost {Version} starting, args: {Args}",
            Assembly.GetExecutingAssembly().GetName().Version, string.Join(' ', StartupArgs));
    }

    private void AttachExceptionReporter()
    {
        _exceptionReporter = new ExceptionReporter(OutputMode.File, Path.Combine(DataDirectory, "CrashReports"));
        ExceptionReporting.Attach(_exceptionReporter);
        // e.Handled is left false, so WPF's default handling still follows. The report send is not
        // awaited.
        DispatcherUnhandledException += (_, e) =>
        {
            Log.Error(e.Exception, "[ExceptionReporter] Unhandled UI exception");
            _ = _exceptionReporter.SendAsync(ExceptionReporting.ToDto(e.Exception, "Error"));
        };
    }

    // The settings whose Default does not load itself, after moving files from the old folders;
    // the script folders move once the input settings that name them are loaded.
    private static void LoadSettings()
    {
        // The migration runs before the loads, so the loads read files already moved into place.
        LegacySettingsMigration.Run();
        SettingsResetReport.Load(MainSettings.Default, "MainSettings.json");
        SettingsResetReport.Load(IOSettings.Default, "IOSettings.json");
        SettingsResetReport.Load(SignalSettings.Default, "SignalSettings.json");
        ScriptDirectoryMigration.Run();
    }

    private void SetPlatformHooks()
    {
        ViewModels.CrossPlatform.CurrentPlatform.GetResource = FindResourceOnUiThread;
        ViewModels.CrossPlatform.CurrentPlatform.UIDispatcherInvoke = action => Dispatcher.Invoke(action);
        // BeginInvoke returns before the action runs; the synchronous hook above blocks until it
        // has run.
        ViewModels.CrossPlatform.CurrentPlatform.UIDispatcherInvokeAsync = action => Dispatcher.BeginInvoke(action);
        ViewModels.CrossPlatform.CurrentPlatform.CreateOpenFileDialog = () => new Win32OpenFileDialogWrap();
        ViewModels.CrossPlatform.CurrentPlatform.CreateOpenFolderDialog = () => new Win32OpenFolderDialogWrap();
        ViewModels.CrossPlatform.CurrentPlatform.CreateSaveFileDialog = () => new Win32SaveFileDialogWrap();
        ViewModels.CrossPlatform.CurrentPlatform.GetDeviceId = DeviceHelper.GetDeviceId;
        ViewModels.CrossPlatform.CurrentPlatform.SetClipboardText = Clipboard.SetText;
        ViewModels.CrossPlatform.CurrentPlatform.ChangeLanguage = LanguageChanger.ChangeLanguage;
        ViewModels.CrossPlatform.CurrentPlatform.SetDataContext = (view, viewModel) => ((FrameworkElement)view).DataContext = viewModel;
        ViewModels.CrossPlatform.CurrentPlatform.ShowScriptViewer = ShowScriptViewer;
        ResourcesProvider.GetResource = FindResourceOnUiThread;

        // Views that refresh once per rendered frame (MTC time, recording) hang on OnFrameUpdate.
        CompositionTarget.Rendering += (_, _) => ViewModels.CrossPlatform.CurrentPlatform.OnFrameUpdate?.Invoke();
    }

    /// <summary>
    /// An off-thread call blocks until the UI thread runs it. A missing key yields null rather than
    /// an exception.
    /// </summary>
    private object? FindResourceOnUiThread(string key)
        => Dispatcher.CheckAccess() ? TryFindResource(key) : Dispatcher.Invoke(() => TryFindResource(key));

    private void ShowScriptViewer(ScriptViewerViewModel viewModel, string title)
    {
        viewModel.Title = title;
        Container.Resolve<IEventAggregator>().GetEvent<ShowScriptViewerEvent>().Publish(viewModel);
    }

    protected override void RegisterTypes(IContainerRegistry containerRegistry)
    {
        ViewModelLocationProvider.SetDefaultViewTypeToViewModelTypeResolver(
            viewType => ViewModelLocation.ViewModelTypeFor(viewType.FullName!));

        containerRegistry.RegisterSingleton<MotionBase>();
        containerRegistry.RegisterInstance(Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0));
        if (OperatingSystem.IsWindows())
            containerRegistry.RegisterSingleton<IGlobalHotKeyService, Win32GlobalHotKeyService>();
        else
            containerRegistry.RegisterSingleton<IGlobalHotKeyService, NoOpGlobalHotKeyService>();
        containerRegistry.RegisterSingleton<IPopupService, PopupService>();
        containerRegistry.RegisterSingleton<ScriptPlayer>();
        containerRegistry.RegisterSingleton<FirmwareUpdater>();
        // The container hands out the static Default, so container users and direct Default users
        // share one object.
        containerRegistry.RegisterSingleton<PoseRecordingService>(() => PoseRecordingService.Default);

        // View models whose state is shared by several views, both shells and the modules.
        containerRegistry.RegisterSingleton<CommandButtonsViewModel>();
        containerRegistry.RegisterSingleton<StatusBarViewModel>();
        containerRegistry.RegisterSingleton<DesktopMainViewModel>();
        containerRegistry.RegisterSingleton<MovementCommandsViewModel>();
        containerRegistry.RegisterSingleton<MaintenanceViewModel>();
        containerRegistry.RegisterSingleton<CustomLayoutShellViewModel>();
        containerRegistry.RegisterSingleton<CustomLayoutMainWindowViewModel>();
        containerRegistry.RegisterSingleton<RealtimePlottingViewModel>();
        containerRegistry.RegisterSingleton<RealtimePlottingWindow>();
        containerRegistry.RegisterSingleton<GameRealtimePlottingWindow>();
        containerRegistry.RegisterSingleton<P2PViewModel>();
        containerRegistry.RegisterSingleton<SineViewModel>();
        containerRegistry.RegisterSingleton<ReversingSequenceViewModel>();
        containerRegistry.RegisterSingleton<FilePlayViewModel>();
        containerRegistry.RegisterSingleton<SeaWaveViewModel>();
        containerRegistry.RegisterSingleton<JogViewModel>();
        containerRegistry.RegisterSingleton<JogActuatorViewModel>();
        containerRegistry.RegisterSingleton<SineActuatorViewModel>();
        containerRegistry.RegisterSingleton<StepSignalViewModel>();
        containerRegistry.RegisterSingleton<RecordingPaneViewModel>();
        containerRegistry.RegisterSingleton<MotionCompensationViewModel>();
        containerRegistry.RegisterSingleton<JoystickWindowViewModel>();
        // Resolves to the same JoystickWindowViewModel singleton, not a second instance.
        containerRegistry.RegisterSingleton<IStrokeScriptPlayback>(c => c.Resolve<JoystickWindowViewModel>());
        containerRegistry.RegisterSingleton<LinkDiagnosticsViewModel>();
        containerRegistry.RegisterSingleton<ActuatorLoadReportsViewModel>();

        // Views navigated to, or resolved by name as message box content.
        SetNavigateAddresses();
        containerRegistry.RegisterForNavigation<LoadingView>();
        containerRegistry.RegisterForNavigation<MainView>();
        containerRegistry.RegisterForNavigation<StatusBarView>();
        containerRegistry.RegisterForNavigation<ThreeDView>();
        containerRegistry.RegisterForNavigation<SixDof3DContainerView>();
        containerRegistry.RegisterForNavigation<FourAxisContainerView>();
        containerRegistry.RegisterForNavigation<MotionSettingsView>();
        containerRegistry.RegisterForNavigation<TwinCATSettingsView>();
        containerRegistry.RegisterForNavigation<SDOView>();
        containerRegistry.RegisterForNavigation<FirmwareUpdateView>();
        containerRegistry.RegisterForNavigation<IOSettingsView>();
        containerRegistry.RegisterForNavigation<LicenseView>();
        containerRegistry.RegisterForNavigation<MaintenanceView>();
        containerRegistry.RegisterForNavigation<JogView>();
        containerRegistry.RegisterForNavigation<JogActuatorView>();
        containerRegistry.RegisterForNavigation<P2PView>();
        containerRegistry.RegisterForNavigation<SineView>();
        containerRegistry.RegisterForNavigation<SineActuatorView>();
        containerRegistry.RegisterForNavigation<StepSignalView>();
        containerRegistry.RegisterForNavigation<SeaWaveView>();
        containerRegistry.RegisterForNavigation<ReversingSequenceView>();
        containerRegistry.RegisterForNavigation<FilePlayView>();
        containerRegistry.RegisterForNavigation<StrokesPercentView>();
        containerRegistry.RegisterForNavigation<GamepadView>();
        containerRegistry.RegisterForNavigation<GameDataView>();
        containerRegistry.RegisterForNavigation<AboutView>();
        containerRegistry.RegisterForNavigation<AddDeviceView>();
        containerRegistry.RegisterForNavigation<CueingView>();
        containerRegistry.RegisterForNavigation<ManualCommandView>();
        containerRegistry.RegisterForNavigation<PasswordInputView>();
        containerRegistry.RegisterForNavigation<WarningHisView>();
    }

    // The view addresses are the views' registration names.
    private static void SetNavigateAddresses()
    {
        ViewModels.NavigateAddresses.MainView = nameof(MainView);
        ViewModels.NavigateAddresses.StatusBarView = nameof(StatusBarView);
        ViewModels.NavigateAddresses.LoadingView = nameof(LoadingView);
        ViewModels.NavigateAddresses.ThreeDView = nameof(ThreeDView);
        ViewModels.NavigateAddresses.SixDof3DContainerView = nameof(SixDof3DContainerView);
        ViewModels.NavigateAddresses.FourAxisContainerView = nameof(FourAxisContainerView);
        ViewModels.NavigateAddresses.MotionSettingsView = nameof(MotionSettingsView);
        ViewModels.NavigateAddresses.TwinCATSettingsView = nameof(TwinCATSettingsView);
        ViewModels.NavigateAddresses.SDOView = nameof(SDOView);
        ViewModels.NavigateAddresses.FirmwareUpdateView = nameof(FirmwareUpdateView);
        ViewModels.NavigateAddresses.IOSettingsView = nameof(IOSettingsView);
        ViewModels.NavigateAddresses.LicenseView = nameof(LicenseView);
        ViewModels.NavigateAddresses.MaintenanceView = nameof(MaintenanceView);
    }

    protected override void ConfigureModuleCatalog(IModuleCatalog moduleCatalog)
    {
        moduleCatalog.AddModule<GameDataModule>();
        moduleCatalog.AddModule<MtcModule>();
        moduleCatalog.AddModule<TwinCATModule>();
        moduleCatalog.AddModule<CinemaSeatModule>();
        moduleCatalog.AddModule<GamepadModule>();
    }

    protected override Window CreateShell()
    {
        LanguageChanger.EA = Container.Resolve<IEventAggregator>();
        // The subscription precedes LoadDefaultLanguage, so a change event raised by that first
        // load also reaches ResourcesProvider.
        LanguageChanger.EA.GetEvent<LanguageChangedEvent>().Subscribe(_ => ResourcesProvider.RaiseLanguageChanged());
        LanguageChanger.LoadDefaultLanguage();
        DeviceLinks.Start(Container);

        // The shell is chosen once, so a change to UseCustomLayoutMode takes effect at the next
        // launch.
        return MainSettings.Default.UseCustomLayoutMode
            ? Container.Resolve<CustomLayoutMainWindow>()
            : Container.Resolve<MainWindow>();
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();

        // The license load is started but not awaited, so the shell does not wait for it.
        _ = LicenseLoader.Start();
        DiscoveryResponder.Default.Start();
        ActuatorLoadLogger.AttachTo(Container.Resolve<MotionBase>());

        if (SettingsResetReport.TryTake(out string title, out string message))
            MessageBoxManager.Default.ShowOkMessage(message, title);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // This is set on every exit, including a second instance that never built anything else.
        ViewModels.CrossPlatform.CurrentPlatform.IsShuttingDown = true;
        if (_singleInstanceMutex is not null)
        {
            // MotionBase is disposed before the log closes, so its shutdown logging is kept. The
            // mutex goes last, so a new instance cannot start while this one is still tearing
            // down.
            DiscoveryResponder.Default.Stop();
            Container.Resolve<MotionBase>().Dispose();
            StartupTimer.Flush();
            _exceptionReporter?.Dispose();
            Log.Information("MotionHost exiting with code {Code}", e.ApplicationExitCode);
            Log.CloseAndFlush();
            _singleInstanceMutex.ReleaseMutex();
            _singleInstanceMutex.Dispose();
        }
        base.OnExit(e);
    }
}
