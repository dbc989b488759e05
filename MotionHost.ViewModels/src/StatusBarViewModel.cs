using MotionHost.AppServices.Status;
using MotionHost.Core;
using MotionHost.Core.Enums;
using MotionHost.ViewModels.Settings;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using MessageBox.Shared;
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace MotionHost.ViewModels
{
    /// <summary>
    /// 状态栏
    /// </summary>
    public class StatusBarViewModel : ViewModelBase
    {
        private readonly IEventAggregator _ea;
        private readonly IContainerProvider _container;
        private MotionBase motionBase;
        private IMtcStatus _mtc;
        private bool _mtcResolved;
        private ICinemaSeatStatus _cinemaSeat;
        private bool _cinemaSeatResolved;

        private static string L(string key) => CrossPlatform.CurrentPlatform.GetResource?.Invoke(key) as string ?? key;

        /// <summary>
        /// 硬件接口
        /// </summary>
        public MotionBase MotionBase
        {
            get
            {
                return this.motionBase;
            }
            private set
            {
                if (Equals(this.motionBase, value))
                {
                    return;
                }

                this.motionBase = value;
                this.OnPropertyChanged(nameof(this.StatusStr));
                this.OnPropertyChanged(nameof(this.StatusTip));
                this.OnPropertyChanged(nameof(this.IsConnected));
                this.OnPropertyChanged(nameof(this.IsConnecting));
                this.OnPropertyChanged(nameof(this.ShowWarningInfoCommand));
                this.OnPropertyChanged(nameof(this.ShowErrorInfoCommand));
                this.OnPropertyChanged(nameof(IsIpConflictDetected));
                this.OnPropertyChanged(nameof(IsMotionBlocked));
                this.OnPropertyChanged(nameof(MotionBlockReason));
                this.OnPropertyChanged(nameof(ShowMotionBlockCommand));
                this.OnPropertyChanged(nameof(ShowIpConflictCommand));
                this.OnPropertyChanged(nameof(ShowPortConflictCommand));
                this.OnPropertyChanged(nameof(MotionBase));
            }
        }

        /// <summary>
        /// MTC 子模块状态 ViewModel（若可用）
        /// </summary>
        public IMtcStatus Mtc
        {
            get
            {
                if (!_mtcResolved)
                {
                    return Resolve(
                        "MotionHost.Modules.Mtc.ViewModels.MtcStatusViewModel",
                        "MotionHost.Modules.Mtc.ViewModels",
                        ref _mtc, ref _mtcResolved);
                }
                return _mtc;
            }
        }

        /// <summary>
        /// 影院座椅子模块状态 ViewModel（若可用）
        /// </summary>
        public ICinemaSeatStatus CinemaSeat
        {
            get
            {
                if (!_cinemaSeatResolved)
                {
                    return Resolve(
                        "MotionHost.Modules.CinemaSeat.ViewModels.CinemaSeatStatusViewModel",
                        "MotionHost.Modules.CinemaSeat.ViewModels",
                        ref _cinemaSeat, ref _cinemaSeatResolved);
                }
                return _cinemaSeat;
            }
        }

        /// <summary>
        /// MTC 子模块是否可用（程序集已加载且类型已解析）
        /// </summary>
        public bool IsMtcAvailable => Mtc != null;

        /// <summary>
        /// CinemaSeat 子模块是否可用（程序集已加载且类型已解析）
        /// </summary>
        public bool IsCinemaSeatAvailable => CinemaSeat != null;

        /// <summary>
        /// 按类型名通过字符串引用解析服务（不直接引用子模块类型）
        /// </summary>
        private T Resolve<T>(string typeName, string assemblyName, ref T cache, ref bool resolved) where T : class
        {
            resolved = true;
            try
            {
                var type = Type.GetType(typeName + ", " + assemblyName);
                cache = type != null ? _container.Resolve(type) as T : null;
            }
            catch
            {
                cache = null;
            }
            return cache;
        }
        /// <summary>
        /// 是否调试模式
        /// </summary>
        public static bool IsDebugMode
        {
            get
            {
#if DEBUG
                return true;
#else
                return false;
#endif
            }
        }

        /// <summary>
        /// ExternalIO状态视图模型
        /// </summary>
        public ExternalIOStatusViewModel ExternalIOStatusViewModel { get; } = new ExternalIOStatusViewModel();

        /// <summary>
        /// 构造一个状态栏视图模型
        /// </summary>
        /// <param name="motionBase"> 硬件接口 </param>
        /// <param name="ea"> 事件聚合器 </param>
        /// <param name="container"> 容器 </param>
        public StatusBarViewModel(MotionBase motionBase, IEventAggregator ea, IContainerProvider container)
        {
            _ea = ea;
            _container = container;
            this.MotionBase = motionBase;
            this.MotionBase.M2HReceived += MotionBase_M2HReceived;
            this.MotionBase.PropertyChanged += MotionBase_PropertyChanged;
            _ea.GetEvent<LanguageChangedEvent>().Subscribe(lan => { OnPropertyChanged(nameof(this.StatusStr)); OnPropertyChanged(nameof(this.StatusTip)); });

            
            this.ShowControlWordAndManualCommand = MainSettings.Default.ShowControlWordAndManualCommand;

            this.DeviceSelector = new DeviceSelectorViewModel(container, v => v.DeviceType != DeviceTypes.ExternalIO, true, false);
            this.DeviceSelector.FirstDeviceFound += this.DeviceSelector_FirstDeviceFound;
            this.DeviceSelector.MultiChannelMotionControllerSearcher.DuplicateDeviceIpDetected += (_, _) => CrossPlatform.CurrentPlatform.UIDispatcherInvokeAsync?.Invoke(() => this.OnPropertyChanged(nameof(IsIpConflictDetected)));
        }

        private void DeviceSelector_FirstDeviceFound(object? sender, SearchedReceiptDeviceConnectionInfo e)
        {
        }

        /// <summary>
        /// 可选择设备列表
        /// </summary>
        public DeviceSelectorViewModel DeviceSelector { get; }

        /// <summary>
        /// 状态
        /// </summary>
        public string StatusStr
        {
            get
            {
                StringBuilder sb = new StringBuilder(40);
                sb.Append(StatusWordConverter.StatusWordToString(this.MotionBase.StatusWord));
                if (sb.Length > 0)
                {
                    sb.Append(" | ");
                }
                sb.Append(StatusWordConverter.MotionStateToString(this.MotionBase.MotionState));
                return sb.ToString();
            }                
        }
        /// <summary>
        /// 状态说明
        /// </summary>
        public string StatusTip
        {
            get
            {
                StringBuilder sb = new StringBuilder(20);
                sb.Append(CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResStatus"));
                sb.Append(':');
                sb.Append(StatusWordConverter.StatusWordToString(this.MotionBase.StatusWord));
                sb.Append('(');
                sb.Append((ushort)this.MotionBase.StatusWord);
                sb.Append(')');
                if (this.MotionBase.StatusWord == eState.STATE_Running)
                {
                    sb.Append("  |  ");
                    sb.Append(CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResMotionState"));
                    sb.Append(':');
                    sb.Append(StatusWordConverter.MotionStateToString(this.MotionBase.MotionState));
                    sb.Append('(');
                    sb.Append((short)this.MotionBase.MotionState);
                    sb.Append(')');
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// 是否已经连接
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return this.MotionBase.IsConnected;
            }
        }
           
        /// <summary>
        /// 是否正在连接
        /// </summary>
        public bool IsConnecting
        {
            get
            {
                return this.MotionBase.IsConnecting;
            }
        }

        private bool _tryConnect;
        /// <summary>
        /// 是否已经尝试连接
        /// </summary>
        public bool TryConnect
        {
            get
            {
                return this._tryConnect;
            }
            set
            {
                if (this._tryConnect == value)
                {
                    return;
                }

                if (value)
                {
                    if (this.DeviceSelector.SelectedDeviceConnectionInfo is SearchedReceiptDeviceConnectionInfo searchedReceiptDeviceConnectionInfo)
                    {
                        if (CheckNetWork(searchedReceiptDeviceConnectionInfo, this.DeviceSelector.SelectedDeviceConnectionInfo))
                        {
                            this._tryConnect = value;
                            this.OnPropertyChanged(nameof(this.TryConnect));
                            this.MotionBase.Connect(searchedReceiptDeviceConnectionInfo);
                        }
                    }
                    else if (this.DeviceSelector.SelectedDeviceConnectionInfo is ManuallyAddedDeviceConnectionInfo manuallyAddedDeviceConnectionInfo)
                    {
                        this._tryConnect = value;
                        this.OnPropertyChanged(nameof(this.TryConnect));
                        this.MotionBase.Connect(manuallyAddedDeviceConnectionInfo);
                    }
                    else if (this.DeviceSelector.SelectedDeviceConnectionInfo == null)
                    {
                        MessageBoxViewModel messageBoxViewModel = new MessageBoxViewModel()
                        {
                            Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResConnectionFailedNoDeviceWasSelectedToConnectTo") as string,
                            Message = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResSelectADeviceToConnectPlease") as string,
                            IsProgressVisible = true,
                            IsIndeterminate = true,
                        };
                        messageBoxViewModel.ButtonBehaviors = new(
                            [
                                new()
                                {
                                    ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResOK") as string,
                                    IsDefault = true,
                                    ClickAction=()=>
                                    {
                                        MessageBoxManager.Default.CloseMessageBox(messageBoxViewModel);
                                    }
                                }
                            ]);
                        MessageBoxManager.Default.ShowMessageBox(messageBoxViewModel);
                    }

                }
                else
                {
                    this._tryConnect = value;
                    this.OnPropertyChanged(nameof(this.TryConnect));
                    this.MotionBase.Disconnect();

                }
            }
        }

        private static bool CheckNetWork(SearchedReceiptDeviceConnectionInfo searchReceipt, IDeviceConnectionInfo deviceConnectionInfo)
        {
            if (searchReceipt.FinderIP == searchReceipt.HostIP || searchReceipt.MotionControllerType == MotionControllerTypes.SerialPort)
            {
                return true;
            }
            var networkInterface = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(v => v.Id == searchReceipt.FinderNetworkInterface.Id);
            if (networkInterface == null)
            {
                string? str = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResTheNetworkConnectionDoesNotExist") as string;
                str = str?.Replace("{0}", searchReceipt.FinderNetworkInterface.Name);
                MessageBoxViewModel messageBoxViewModel = new MessageBoxViewModel()
                {
                    Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResUnableToConnect") as string,
                    Message = str,
                };
                messageBoxViewModel.ButtonBehaviors = new(
                    [
                        new()
                        {
                            ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResOK") as string,
                            IsDefault = true,
                                ClickAction=()=>
                                {
                                    MessageBoxManager.Default.CloseMessageBox(messageBoxViewModel);
                                }
                        }
                    ]);
                MessageBoxManager.Default.ShowMessageBox(messageBoxViewModel);
                return false;
            }
            var unicastAddress = networkInterface.GetIPProperties().UnicastAddresses.FirstOrDefault(v => v.Address.AddressFamily is AddressFamily.InterNetwork);
            if (unicastAddress == null)
            {
                MessageBoxViewModel messageBoxViewModel = new MessageBoxViewModel()
                {
                    Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResUnableToConnect") as string,
                    Message = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResIPv4ProtocolIsMissing") as string,
                };
                messageBoxViewModel.ButtonBehaviors = new(
                    [
                        new()
                        {
                            ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResOK") as string,
                            IsDefault = true,
                                ClickAction=()=>
                                {
                                    MessageBoxManager.Default.CloseMessageBox(messageBoxViewModel);
                                }
                        }
                    ]);
                MessageBoxManager.Default.ShowMessageBox(messageBoxViewModel);
                return false;
            }
            if (!deviceConnectionInfo.DynamicSession && unicastAddress.Address.ToString() != deviceConnectionInfo.HostIP)
            {
                string? str = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResIpDoesNotMatch") as string;
                str = str?.Replace("{0}", unicastAddress.Address.ToString());
                str = str?.Replace("{1}", deviceConnectionInfo.HostIP);
                str = str?.Replace("{r}", "\r");
                MessageBoxViewModel messageBoxViewModel = new MessageBoxViewModel()
                {
                    Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResUnableToConnect") as string,
                    Message = str,
                };
                messageBoxViewModel.ButtonBehaviors = new(
                    [
                        new()
                        {
                            ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResOK") as string,
                            IsDefault = true,
                                ClickAction=()=>
                                {
                                    MessageBoxManager.Default.CloseMessageBox(messageBoxViewModel);
                                }
                        }
                    ]);
                MessageBoxManager.Default.ShowMessageBox(messageBoxViewModel);
                return false;
            }
            return true;
        }

        private DelegateCommand? _showWarningInfoCommand;
        /// <summary>
        /// 显示警告信息命令
        /// </summary>
        public DelegateCommand ShowWarningInfoCommand
        {
            get
            {
                return this._showWarningInfoCommand ?? (this._showWarningInfoCommand = new DelegateCommand(this.ShowWarningInfo));
            }
        }

        private bool _isWarningInfoVisible;
        private object? _warningHisView;

        private void ShowWarningInfo()
        {
            if (_isWarningInfoVisible)
            {
                return;
            }

            _warningHisView = _container.Resolve<object>("WarningHisView");            
            WarningHisViewModel warningHisViewModel = new WarningHisViewModel(this.MotionBase.WarningHisList.ToArray().Reverse().ToArray(), this.MotionBase.WarningCodeTable);
            CrossPlatform.CurrentPlatform.SetDataContext?.Invoke(_warningHisView, warningHisViewModel);
            MessageBoxViewModel vm = new MessageBoxViewModel()
            {
                Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResWarningDetails") as string,
                CustomizeContent = _warningHisView,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            };
            vm.ButtonBehaviors.Add(
                new ButtonBehavior()
                {
                    ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResOK") as string,
                    IsDefault = true,
                    ClickAction = () =>
                    {
                        MessageBoxManager.Default.CloseMessageBox(vm);
                        _isWarningInfoVisible = false;
                    }
                });
            MessageBoxManager.Default.ShowMessageBox(vm);
            _isWarningInfoVisible = true;
        }
        private DelegateCommand? _showErrorInfoCommand;
        /// <summary>
        /// 显示错误信息命令
        /// </summary>
        public DelegateCommand ShowErrorInfoCommand
        {
            get
            {
                return this._showErrorInfoCommand ?? (this._showErrorInfoCommand = new DelegateCommand(this.ShowErrorInfo));
            }
        }

        private bool _isErrorInfoVisible;
        private void ShowErrorInfo()
        {
            if (_isErrorInfoVisible)
            {
                return;
            }

            StringBuilder mastErrorinfo = new StringBuilder(200);
            foreach (var d in DeviceCodeFormatter.Describe(this.MotionBase.ErrorCode, this.MotionBase.FaultCodeTable))
            {
                mastErrorinfo.AppendLine(d);
            }

            for (int i = 0; i < this.MotionBase.Actuators.Length; i++)
            {
                if (this.MotionBase.Actuators[i].AlarmCode != 0)
                {
                    mastErrorinfo.Append(CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResActuatorIndex") as string);
                    mastErrorinfo.Append(':');
                    mastErrorinfo.Append(i + 1);
                    mastErrorinfo.Append("    ");
                    mastErrorinfo.Append(CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResErrorCode") as string);
                    mastErrorinfo.Append(":0x");
                    mastErrorinfo.Append(this.MotionBase.Actuators[i].AlarmCode.ToString("x2"));
                    mastErrorinfo.AppendLine();
                }
            }
            MessageBoxViewModel vm = new MessageBoxViewModel()
            {
                Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResErrorDetails") as string,
                Message = $"{CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResErrorCode") as string}:0x{this.MotionBase.ErrorCode:X}{Environment.NewLine}{Environment.NewLine}{mastErrorinfo}",
            };
            vm.ButtonBehaviors.Add(new ButtonBehavior()
            {
                ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResOK") as string,
                IsDefault = true,
                ClickAction = () =>
                {
                    MessageBoxManager.Default.CloseMessageBox(vm);
                    _isErrorInfoVisible = false;
                }
            });
            MessageBoxManager.Default.ShowMessageBox(vm);
            _isErrorInfoVisible = true;
        }

        private uint _oldErrorCode;
        private void ErrorCodeChanged(uint newErrorCode)
        {
            if (this._oldErrorCode != newErrorCode && newErrorCode != 0)
            {
                this.ShowErrorInfo();
            }
            this._oldErrorCode = newErrorCode;
        }


        private bool _showControlWordAndManualCommand;


        public bool ShowControlWordAndManualCommand
        {
            get
            {
                return this._showControlWordAndManualCommand;
            }
            set
            {
                if (this._showControlWordAndManualCommand == value)
                {
                    return;
                }

                this._showControlWordAndManualCommand = value;
                this.OnPropertyChanged(nameof(ShowControlWordAndManualCommand));
            }
        }

        private DelegateCommand? _manualCommand;
        /// <summary>
        /// 手动命令
        /// </summary>
        public DelegateCommand ManualCommand
        {
            get
            {
                return this._manualCommand ?? (this._manualCommand = new DelegateCommand(this.Manual));
            }
        }

        private void Manual()
        {
            object view = this._container.Resolve<object>("ManualCommandView");
            ManualCommandViewModel manualCommandViewModel = this._container.Resolve<ManualCommandViewModel>();
            CrossPlatform.CurrentPlatform.SetDataContext?.Invoke(view, manualCommandViewModel);
            MessageBoxViewModel messageBoxViewModel = new MessageBoxViewModel()
            {
                Title = "Manual Command",
                CustomizeContent = view
            };
            messageBoxViewModel.ButtonBehaviors.Add(new ButtonBehavior()
            {
                ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResCancel") as string,
                ClickAction = () =>
                {
                    MessageBoxManager.Default.CloseMessageBox(messageBoxViewModel);
                },
                IsCancel = true,
            });
            messageBoxViewModel.ButtonBehaviors.Add(new ButtonBehavior()
            {
                ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResReset") as string,
                ClickAction = () =>
                {
                    manualCommandViewModel.Reset();
                }
            });
            messageBoxViewModel.ButtonBehaviors.Add(new ButtonBehavior()
            {
                ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResSend") as string,
                ClickAction = () =>
                {
                    manualCommandViewModel.Send();
                },
                IsDefault = true,
            });
            messageBoxViewModel.CloseButtonBehavior.ClickAction = () =>
            {
                MessageBoxManager.Default.CloseMessageBox(messageBoxViewModel);
            };
            MessageBoxManager.Default.ShowMessageBox(messageBoxViewModel);
        }

        /// <summary>
        /// IP 冲突状态
        /// </summary>
        public bool IsIpConflictDetected => this.MotionBase.IsIpConflictDetected || this.DeviceSelector.MultiChannelMotionControllerSearcher.HasDuplicateDeviceIp;

        #region 运动联锁

        /// <summary>
        /// 是否被运动联锁阻止（为 true 时开关机/校准/点动等均被禁用）
        /// </summary>
        public bool IsMotionBlocked => MotionBase.IsMotionBlocked;

        /// <summary>
        /// 阻止原因（用于弹窗/状态栏提示）
        /// </summary>
        public string? MotionBlockReason => MotionBase.MotionBlockReason;

        private DelegateCommand? _showMotionBlockCommand;
        /// <summary>
        /// 查看运动联锁原因
        /// </summary>
        public DelegateCommand ShowMotionBlockCommand => _showMotionBlockCommand ??= new DelegateCommand(ShowMotionBlock);

        private void ShowMotionBlock()
        {
            var reason = MotionBase.MotionBlockReason;
            if (reason == null) return;
            MessageBoxManagerExt.ShowOkMessage(MessageBoxManager.Default, reason, L("LangResMotionInterlock"));
        }

        #endregion

        private DelegateCommand? _showIpConflictCommand;
        /// <summary>
        /// 显示 IP 冲突详情
        /// </summary>
        public DelegateCommand ShowIpConflictCommand => _showIpConflictCommand ??= new DelegateCommand(ShowIpConflict);

        private void ShowIpConflict()
        {
            string msg = this.MotionBase.IsIpConflictDetected
                ? L("LangResIpConflictDetail")
                    .Replace("{IP}", this.MotionBase.MotionBaseIP).Replace("{r}", Environment.NewLine)
                    .Replace("{sn1}", this.MotionBase.SerialNumber.ToString()).Replace("{sn2}", this.MotionBase.ConflictDeviceSn.ToString())
                : L("LangResIpConflictDetailFromSearch")
                    .Replace("{IP}", string.Join(", ", this.DeviceSelector.MultiChannelMotionControllerSearcher.DuplicateDeviceIPs))
                    .Replace("{r}", Environment.NewLine);
            MessageBoxManagerExt.ShowOkMessage(MessageBox.Shared.MessageBoxManager.Default, msg, CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResIpConflict") as string);
        }

        private DelegateCommand? _showPortConflictCommand;
        /// <summary>
        /// 显示端口冲突详情
        /// </summary>
        public DelegateCommand ShowPortConflictCommand => _showPortConflictCommand ??= new DelegateCommand(ShowPortConflict);

        private void ShowPortConflict()
        {
            var msg = L("LangResPortConflictDetail")
                .Replace("{IP}", MotionBase.HostIP).Replace("{Port}", MotionBase.HostPort.ToString());
            MessageBoxManagerExt.ShowOkMessage(MessageBox.Shared.MessageBoxManager.Default, msg, CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResPortConflict") as string);
        }

        private void MotionBase_M2HReceived(object? sender, EventArgs e)
        {
            this.ErrorCodeChanged(this.MotionBase.ErrorCode);
        }

        private void MotionBase_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(MotionBase.IsConnected):
                    this.OnPropertyChanged(nameof(this.IsConnected));
                    if (!this.MotionBase.IsConnected && this.TryConnect)
                    {
                        var invoke = CrossPlatform.CurrentPlatform.UIDispatcherInvokeAsync;
                        if (invoke != null)
                        {
                            invoke(() => this.TryConnect = false);
                        }
                        else
                        {
                            this.TryConnect = false;
                        }
                    }
                    break;
                case nameof(MotionBase.IsConnecting):
                    this.OnPropertyChanged(nameof(this.IsConnecting));
                    break;
                case nameof(MotionBase.MotionState):
                case nameof(MotionBase.StatusWord):
                    OnPropertyChanged(nameof(this.StatusStr));
                    OnPropertyChanged(nameof(this.StatusTip));
                    break;
                case nameof(MotionBase.IsIpConflictDetected):
                    OnPropertyChanged(nameof(this.IsIpConflictDetected));
                    break;
                case nameof(MotionBase.IsMotionBlocked):
                case nameof(MotionBase.MotionBlockReason):
                    var dispatcherInvoke = CrossPlatform.CurrentPlatform.UIDispatcherInvokeAsync;
                    if (dispatcherInvoke != null)
                    {
                        dispatcherInvoke(() =>
                        {
                            OnPropertyChanged(nameof(this.IsMotionBlocked));
                            OnPropertyChanged(nameof(this.MotionBlockReason));
                        });
                    }
                    else
                    {
                        OnPropertyChanged(nameof(this.IsMotionBlocked));
                        OnPropertyChanged(nameof(this.MotionBlockReason));
                    }
                    break;
            }
        }
    }
}
