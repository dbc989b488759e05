using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Navigation.Regions;
using MessageBox.Shared;
using MotionHost.Cueing;
using MotionHost.Core;
using MotionHost.Core.Enums;
using MotionHost.ViewModels.MovementCommands;
using MotionHost.ViewModels.Settings;
using MotionHost.ViewModels.Platform;
using ValteNo.CommonModule;
using MotionHost.ViewModels.ThreeD;

namespace MotionHost.ViewModels
{
    /// <summary>
    /// 为桌面端MainWindow提供数据
    /// </summary>
    public class DesktopMainViewModel : MainViewModelBase
    {
        public MovementCommandsViewModel MovementCommandsViewModel { get; }
        public MaintenanceViewModel MaintenanceViewModel { get; }

        #region 属性

        public static bool IsDebugMode =>
        #if DEBUG
            true;
        #else
            false;
        #endif

        public static bool IsScreenshotToolEnabled => DevToolSettings.Default.EnableScreenshotTool;

        public static bool IsE2EToolEnabled => DevToolSettings.Default.EnableE2ETool;

        #endregion

        private readonly IRegionManager _regionManager;
        private readonly IEventAggregator _ea;

        public DesktopMainViewModel(
            MotionBase motionBase,
            IRegionManager regionManager,
            MovementCommandsViewModel movementCommandsViewModel,
            MaintenanceViewModel maintenanceViewModel,
            IContainerProvider container,
            IEventAggregator ea
        ) : base(motionBase, container)
        {
            StartupTimer.Mark("  ├ DesktopMainViewModel ctor 开始(DI 依赖链已解析完)");
            MovementCommandsViewModel = movementCommandsViewModel;
            MaintenanceViewModel = maintenanceViewModel;
            _regionManager = regionManager;
            _ea = ea;
            MotionBase.ConfigsError += MotionBase_ConfigsError;
            MotionBase.PropertyChanged += MotionBase_PropertyChanged;

            // 语言切换后运行时刷新由 StatusStr 承载;菜单标题靠 ToolMenuItem.HeaderProvider 在菜单打开时懒取,
            // 这里只需 RaiseHeaderChanged 通知绑定刷新(菜单打开中的情况;关闭时下次打开自然取新值)。
            _ea.GetEvent<LanguageChangedEvent>().Subscribe(_ =>
            {
                OnPropertyChanged(nameof(StatusStr));
                foreach (var item in ToolsMenu) item.RaiseHeaderChanged();
            });

            // 订阅显示 Licenses 悬浮面板事件 (路由到设置窗口的自定义区, 复用设置窗口样式/预占空间)
            _ea.GetEvent<ShowLicensePopupEvent>().Subscribe(() => OpenSettings(5));

            InitToolsMenu();
            StartupTimer.Mark("  ├ DesktopMainViewModel ctor 完成");
        }

        #region 工具菜单 (多端复用)

        // 工具条的项目在此统一定义,各 XAML 只做单控件渲染(间距/样式由 BasedOnToolbarCommandsItemsControl 的 ContainerStyle 统一管理)。

        // 运行和日志工具的菜单(右击工具栏 ... 溢出区 / 自定义布局的工具菜单栏)共用同一份项目
        protected override void AddCoreItems()
        {
            AddToolMenuItem(new ToolMenuItem { HeaderProvider = () => Lx("LangResMenuSettings"), Command = SettingsCommand, DisplayOrder = 1 });
            AddToolMenuItem(new ToolMenuItem { HeaderProvider = () => Lx("LangResMenuIO"), Command = IOCommand, DisplayOrder = 3, IsVisible = false });
            AddToolMenuItem(new ToolMenuItem { HeaderProvider = () => Lx("LangResMenuSelfCheck"), Command = SelfCheckCommand, DisplayOrder = 8 });
            AddToolMenuItem(new ToolMenuItem { HeaderProvider = () => Lx("LangResMenuMaintenanceWindow"), Command = MaintenanceWindowCommand, DisplayOrder = 9 });
            AddToolMenuItem(new ToolMenuItem { HeaderProvider = () => Lx("LangResEnterMaintenanceMode"), Command = EnterMaintenanceModeCommand, DisplayOrder = 9 });
            AddToolMenuItem(new ToolMenuItem { HeaderProvider = () => Lx("LangResRestartController"), Command = RestartControllerCommand, DisplayOrder = 10 });
            AddToolMenuItem(new ToolMenuItem { HeaderProvider = () => Lx("LangResReset"), Command = ResetCommand, DisplayOrder = 11 });
            AddToolMenuItem(new ToolMenuItem { HeaderProvider = () => Lx("LangResMenuLinkDiagnostics"), Command = LinkDiagnosticsCommand, DisplayOrder = 12 });
            AddToolMenuItem(new ToolMenuItem { HeaderProvider = () => Lx("LangResMenuActuatorLoadReports"), Command = ActuatorLoadReportsCommand, DisplayOrder = 13 });
            AddToolMenuItem(new ToolMenuItem { HeaderProvider = () => Lx("LangResShowLogsAndSettingsDir"), Command = ShowLogsAndSettingsDirCommand, DisplayOrder = 14 });
        }

        // 当前语言下的资源文案,找不到时回退键名。作 HeaderProvider 在菜单打开时调用,语言切换后下次打开自然取新文案。
        internal static string Lx(string key) => CrossPlatform.CurrentPlatform.GetResource?.Invoke(key) as string ?? key;

        #endregion

        #region 主窗体

        private void MotionBase_ConfigsError(object? sender, Exception e)
        {
            string message = e is ReadParametersViaAdsException adsException
                ? $"{CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResAdsCommunicationError") as string}\r\n{adsException.Message}\r\n{adsException.InnerException?.Message}"
                : e.Message;
            var vm = new MessageBoxViewModel
            {
                Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResFailedToReadTheSettingFiles") as string,
                WarningMessage = message
            };
            vm.ButtonBehaviors.Add(new ButtonBehavior() { ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResOK") as string, IsDefault = true, ClickAction = () => MessageBoxManager.Default.CloseMessageBox(vm) });
            MessageBoxManager.Default.ShowMessageBox(vm);
        }

        /// <summary>
        /// 打开设置
        /// </summary>
        public DelegateCommand SettingsCommand => _settingsCommand ??= new(OpenSettings);
        private DelegateCommand? _settingsCommand;

        private void OpenSettings() => OpenSettings(null);

        private void OpenSettings(int? page) =>
            _ea.GetEvent<ShowSettingsWindowEvent>().Publish(new ShowSettingsWindowRequest
            {
                Page = page,
                CreateViewModel = () =>
                {
                    var vm = _container.Resolve<SettingsWindowViewModel>();
                    if (page.HasValue) vm.SelectedIndex = page.Value;
                    return vm;
                }
            });

        public AsyncDelegateCommand IOCommand => _ioCommand ??= new(IO);
        private AsyncDelegateCommand? _ioCommand;

        private async Task IO()
        {
            var ioContent = _container.Resolve<object>("IOSettingsView");
            var ioSettingsViewModel = _container.Resolve<IOSettingsViewModel>();
            CrossPlatform.CurrentPlatform.SetDataContext?.Invoke(ioContent, ioSettingsViewModel);
            var vm = new MessageBoxViewModel
            {
                Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResTitleIOSettings") as string,
                Message = "",
                CustomizeContent = ioContent,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            };
            var back = new ButtonBehavior
            {
                ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResGoBack") as string,
                IsCancel = true,
                ClickAction = () => MessageBoxManager.Default.CloseMessageBox(vm)
            };
            var readButton = new ButtonBehavior
            {
                ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResRead") as string,
                ClickAction = () => ioSettingsViewModel.ReadCommand.Execute(),
                CanExecute = ioSettingsViewModel.ReadCommand.CanExecute()
            };
            var writeButton = new ButtonBehavior
            {
                ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResWrite") as string,
                ClickAction = () => ioSettingsViewModel.WriteCommand.Execute(),
                CanExecute = ioSettingsViewModel.WriteCommand.CanExecute()
            };
            vm.ButtonBehaviors.Add(back);
            vm.ButtonBehaviors.Add(readButton);
            vm.ButtonBehaviors.Add(writeButton);
            void cbChanged(object? s, EventArgs e) => readButton.CanExecute = ioSettingsViewModel.ReadCommand.CanExecute();
            void cwChanged(object? s, EventArgs e) => writeButton.CanExecute = ioSettingsViewModel.WriteCommand.CanExecute();
            ioSettingsViewModel.ReadCommand.CanExecuteChanged += cbChanged;
            ioSettingsViewModel.WriteCommand.CanExecuteChanged += cwChanged;
            MessageBoxManager.Default.ShowMessageBox(vm).Forget();
            await vm.WaitUntilClosed();
            ioSettingsViewModel.ReadCommand.CanExecuteChanged -= cbChanged;
            ioSettingsViewModel.WriteCommand.CanExecuteChanged -= cwChanged;
        }

        public DelegateCommand SelfCheckCommand => _selfCheckCommand ??= new DelegateCommand(SelfCheck, () => MotionBase is { IsConnected: true, IsSelfChecking: false, IsFrozen: false })
            .ObservesProperty(() => MotionBase.IsConnected)
            .ObservesProperty(() => MotionBase.IsSelfChecking)
            .ObservesProperty(() => MotionBase.IsFrozen);
        private DelegateCommand? _selfCheckCommand;

        private void SelfCheck()
        {
            // 开始前阻塞检查:假闲置/维护/故障,开始会以误导报错失败,自检是唯一出口
            if (MotionBase.GetStartBlockedReason(MotionStartTarget.Origin) is { } blocked)
            {
                MessageBoxManager.Default.ShowOkMessage(blocked);
                return;
            }
            MotionBase.SelfCheckAsync();
        }

        public bool IsNotInMaintenance => !MotionBase.IsInMaintenance;

        public DelegateCommand EnterMaintenanceModeCommand => MaintenanceViewModel.EnterMaintenanceModeCommand;
        public DelegateCommand RestartControllerCommand => MaintenanceViewModel.RestartControllerCommand;

        public DelegateCommand MaintenanceWindowCommand => _maintenanceWindowCommand ??= new(
            () => _container.Resolve<IPopupService>().OpenMaintenance());
        private DelegateCommand? _maintenanceWindowCommand;

        public DelegateCommand ResetCommand => _resetCommand ??= new DelegateCommand(Reset, () => MotionBase.IsConnected)
            .ObservesProperty(() => MotionBase.IsConnected);
        private DelegateCommand? _resetCommand;
        private void Reset()
        {
            var vm = new MessageBoxViewModel
            {
                Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResConfirmReset") as string,
                WarningMessage = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResWantToReset") as string
            };
            vm.ButtonBehaviors.Add(new ButtonBehavior() { ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResCancel") as string, ClickAction = () => MessageBoxManager.Default.CloseMessageBox(vm), IsCancel = true });
            vm.ButtonBehaviors.Add(new ButtonBehavior() { ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResReset") as string, IsWarning = true, ClickAction = () => { MotionBase.Reset(); MessageBoxManager.Default.CloseMessageBox(vm); } });
            MessageBoxManager.Default.ShowMessageBox(vm);
        }

        public DelegateCommand LinkDiagnosticsCommand => _linkDiagnosticsCommand ??= new(LinkDiagnostics);
        private DelegateCommand? _linkDiagnosticsCommand;
        private void LinkDiagnostics()
        {
            _container.Resolve<IPopupService>().OpenLinkDiagnostics();
        }

        public DelegateCommand ActuatorLoadReportsCommand => _actuatorLoadReportsCommand ??= new(
            () => _container.Resolve<IPopupService>().OpenActuatorLoadReports());
        private DelegateCommand? _actuatorLoadReportsCommand;

        public DelegateCommand ShowLogsAndSettingsDirCommand => _showLogsAndSettingsDirCommand ??= new(ShowLogsAndSettingsDir);
        private DelegateCommand? _showLogsAndSettingsDirCommand;
        private void ShowLogsAndSettingsDir()
        {
            Process.Start("explorer.exe", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Torlalin", "MotionHost"));
        }

        public DelegateCommand ShowLogsCommand => _showLogsCommand ??= new(ShowLogs);
        private DelegateCommand? _showLogsCommand;
        private void ShowLogs()
        {
            Process.Start("explorer.exe", FileLoggerV2.LogDir);
        }

        // 双模式布局切换命令
        public DelegateCommand ToggleLayoutModeCommand => _toggleLayoutModeCommand ??= new(ToggleLayoutMode);
        private DelegateCommand? _toggleLayoutModeCommand;
        public bool IsCustomLayoutModeEnabled => MainSettings.Default.UseCustomLayoutMode;
        private void ToggleLayoutMode()
        {
            LayoutModeToggle.Toggle();
            OnPropertyChanged(nameof(IsCustomLayoutModeEnabled));
        }

        /// <summary>是否显示录制面板(录制条 + 纵向侧栏)</summary>
        private bool _isRecordPanelVisible = MainSettings.Default.IsRecordPanelVisible;
        public bool IsRecordPanelVisible
        {
            get => _isRecordPanelVisible;
            set
            {
                if (value == _isRecordPanelVisible) return;
                _isRecordPanelVisible = value;
                OnPropertyChanged(nameof(ToggleRecordPanelCommand)); // 命令文本切换即时刷新
                OnPropertyChanged(nameof(IsRecordPanelVisible));
                MainSettings.Default.IsRecordPanelVisible = value;
                MainSettings.Default.Save();
            }
        }

        public DelegateCommand ToggleRecordPanelCommand => _toggleRecordPanelCommand ??= new(() => IsRecordPanelVisible = !IsRecordPanelVisible);
        private DelegateCommand? _toggleRecordPanelCommand;

        public string StatusStr => StatusWordConverter.StatusWordToString(MotionBase.StatusWord);
        // 语言切换后的重新取值由 LanguageChangedEvent 订阅(见构造函数)

        private void MotionBase_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(MotionBase.StatusWord):
                {
                    OnPropertyChanged(nameof(StatusStr));
                    OnPropertyChanged(nameof(IsNotInMaintenance));
                    if (MotionBase.StatusWord == eState.STATE_Maintenance)
                    {
                        _ea.GetEvent<ShowMaintenanceWindowEvent>().Publish();
                    }
                    break;
                }
                case nameof(MotionBase.DeviceType):
                {
                    _ea.GetEvent<DeviceTypeChangedEvent>().Publish(MotionBase.DeviceType);
                    break;
                }
                case nameof(MotionBase.IsConnected):
                {
                    if (MotionBase.IsConnected)
                    {
                        Cueing.Cueing.DirectPitchMax = (double)(MotionBase.MaxPitch * 0.8f);
                        Cueing.Cueing.DirectPitchMin = (double)(MotionBase.MinPitch * 0.8f);
                        Cueing.Cueing.DirectRollMax = (double)(MotionBase.MaxRoll * 0.8f);
                        Cueing.Cueing.DirectRollMin = (double)(MotionBase.MinRoll * 0.8f);
                        Cueing.Cueing.CompositePitchMax = MotionBase.MaxPitch;
                        Cueing.Cueing.CompositePitchMin = MotionBase.MinPitch;
                        Cueing.Cueing.CompositeRollMax = MotionBase.MaxRoll;
                        Cueing.Cueing.CompositeRollMin = MotionBase.MinRoll;
                    }
                    break;
                }
            }
        }


        public DelegateCommand ShowUserManualCommand => _showUserManualCommand ??= new(ShowUserManual);
        private DelegateCommand? _showUserManualCommand;

        private void ShowUserManual()
        {
            try
            {
                // HTML 发布在应用根目录 User Manual/ 下,按当前语言优先取对应版本,缺失时回退另一语言
                var manualDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "User Manual");
                var isZh = LanguageSettingsViewModel.ResolveCurrentLang() == "chs";
                var preferred = isZh ? Path.Combine(manualDir, "UserManual-cn.html") : Path.Combine(manualDir, "UserManual-en.html");
                var fallback = isZh ? Path.Combine(manualDir, "UserManual-en.html") : Path.Combine(manualDir, "UserManual-cn.html");
                var filePath = File.Exists(preferred) ? preferred : fallback;
                if (!File.Exists(filePath))
                {
                    MessageBoxManager.Default.ShowOkMessage("User Manual not found.");
                    return;
                }
                Process.Start(new ProcessStartInfo { FileName = filePath, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ExceptionHandler.Default.HandleException(ex, nameof(ShowUserManual)).Forget();
            }
        }

        #endregion
    }


}
