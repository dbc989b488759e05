/*
 * Drives the firmware page, which uploads a chosen .bin file to the connected motion device or
 * exports its firmware backup to a chosen destination. Both commands copy the device's IP, TFTP
 * port and local endpoint onto the shared FirmwareUpdater and then await it. Each opens a progress
 * box, which the updater's progress event rewrites through a field. When the call ends, the box
 * shows success or failure and reveals an OK or a Cancel button. Starting an update needs a
 * connection and write permission; StartBlockedHint explains a denial and is refreshed on status
 * and language changes. The navigation journal is captured on arrival so Back can return.
 */
using MessageBox.Shared;
using MotionHost.ViewModels.CrossPlatform;
using MotionHost.Core;
using MotionHost.Core.Enums;
using MotionHost.Maintenance;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation.Regions;
using ValteNo.CommonModule;

namespace MotionHost.ViewModels
{
    /// <summary>
    /// Implements IRegionAware so Prism passes in the navigation context when the page is shown.
    /// </summary>
    public class FirmwareUpdateViewModel : ViewModelBase, IRegionAware
    {
        private readonly FirmwareUpdater _firmwareUpdater;
        private readonly IRegionManager _regionManager;

        private MessageBoxManager _messageBoxManager;
        /// <summary>
        /// Optional manager; when it is left null, Manager falls back to the default one.
        /// </summary>
        public MessageBoxManager MessageBoxManager
        {
            get => _messageBoxManager;
            set
            {
                if (Equals(_messageBoxManager, value))
                    return;
                _messageBoxManager = value;
                // Manager is computed from this property, so its change is announced alongside.
                OnPropertyChanged(nameof(Manager));
                OnPropertyChanged(nameof(MessageBoxManager));
            }
        }

        //UI层消息管理/在UI层面弹出对话框必须使用该成员，请勿直接使用MessageBoxManager.Default
        private MessageBoxManager Manager => MessageBoxManager ?? MessageBoxManager.Default;

        /// <summary>
        /// Null when the platform supplies no dialog factory; picking a firmware file then does
        /// nothing.
        /// </summary>
        private readonly IOpenFileDialog _openFileDialog;
        public MotionBase MotionBase { get; }

        private string _firmwareFile=string.Empty;

        private DelegateCommand _pickFirmwareFileCommand;
        private MessageBoxViewModel _messageBoxViewModel;
        private AsyncDelegateCommand _startUpdateCommand;
        private DelegateCommand _pickBackupFirmwareFileCommand;
        private readonly CrossPlatform.ISaveFileDialog _saveFileDialog;
        private AsyncDelegateCommand _exportCommand;
        private DelegateCommand _backCommand;

        /// <summary>
        /// Handlers are attached once per instance. The dialogs are also configured once here, so
        /// their titles and filters keep the language that is active at construction.
        /// </summary>
        public FirmwareUpdateViewModel(FirmwareUpdater firmwareUpdater, MotionBase motionBase, IRegionManager regionManager,IEventAggregator eventAggregator)
        {
            MotionBase = motionBase;
            _firmwareUpdater = firmwareUpdater;
            _regionManager = regionManager;
            _firmwareUpdater.ProgressChanged += FirmwareUpdater_ProgressChanged;
            _firmwareUpdater.SuccessfullyCompleted += FirmwareUpdater_SuccessfullyCompleted;
            _firmwareUpdater.OnError += FirmwareUpdater_OnError;

            MotionBase.PropertyChanged += MotionBase_PropertyChanged;
            // The hint text comes from a resource lookup, so a language switch must re-announce it
            // even though no device state changed.
            eventAggregator.GetEvent<LanguageChangedEvent>().Subscribe(lang =>
            {
                OnPropertyChanged(nameof(StartBlockedHint));
            });

            _openFileDialog = CurrentPlatform.CreateOpenFileDialog?.Invoke();
            if (_openFileDialog != null)
            {
                // A missing resource leaves the title empty.
                _openFileDialog.Title = CurrentPlatform.GetResource?.Invoke("LangResSelectAnyFirmwareFile") as string ?? "";
                _openFileDialog.InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
                // If the resource is missing, concatenating null yields just " (*.bin)|*.bin", so
                // the dialog still limits the choice to .bin files.
                _openFileDialog.Filter = (CurrentPlatform.GetResource?.Invoke("LangResFirmwareFiles") as string) + " (*.bin)|*.bin";
                _openFileDialog.Multiselect = false;
            }

            // Configured like the open dialog but without a Multiselect setting; a null dialog
            // likewise disables picking a backup destination.
            _saveFileDialog = CurrentPlatform.CreateSaveFileDialog?.Invoke();
            if (_saveFileDialog != null)
            {
                _saveFileDialog.Title = CurrentPlatform.GetResource?.Invoke("LangResSelectAnyFirmwareFile") as string ?? "";
                _saveFileDialog.InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
                _saveFileDialog.Filter = (CurrentPlatform.GetResource?.Invoke("LangResFirmwareFiles") as string) + " (*.bin)|*.bin";
            }
        }


        /// <summary>
        /// 固件文件路径
        /// </summary>
        public string FirmwareFile
        {
            get => _firmwareFile;
            set
            {
                if (string.Equals(_firmwareFile, value, StringComparison.Ordinal))
                {
                    return;
                }
                _firmwareFile = value;
                // The command's ObservesProperty on FirmwareFile re-queries whether it can run;
                // this extra notification serves bindings to the command property itself.
                OnPropertyChanged(nameof(StartUpdateCommand));
                OnPropertyChanged(nameof(FirmwareFile));
            }
        }



        /// <summary>
        /// 选择固件文件
        /// </summary>
        public DelegateCommand PickFirmwareFileCommand => _pickFirmwareFileCommand ?? (_pickFirmwareFileCommand = new DelegateCommand(PickFirmwareFile));

        private void PickFirmwareFile()
        {
            // A missing dialog counts as cancelled, and cancelling keeps the previous path.
            var ret1 = _openFileDialog?.ShowDialog() ?? false;
            if (ret1)
            {
                FirmwareFile = _openFileDialog.FileName;
            }
        }


        /// <summary>
        /// Created lazily on first access. It can run only with a non-blank path, a connected
        /// device and write permission, and it re-queries whenever any of those three properties
        /// changes.
        /// </summary>
        public AsyncDelegateCommand StartUpdateCommand => _startUpdateCommand ?? (_startUpdateCommand =
                                                                                        new AsyncDelegateCommand(
                                                                                            StartUpdateAsync, () =>
                                                                                            {
                                                                                                return !string.IsNullOrWhiteSpace(FirmwareFile) &&
                                                                                                       MotionBase.IsConnected &&
                                                                                                       MotionBase.IsDeviceWriteAllowed;
                                                                                            }).ObservesProperty(() => FirmwareFile)
                                                                                            .ObservesProperty(() => MotionBase.IsConnected)
                                                                                            .ObservesProperty(() => MotionBase.IsDeviceWriteAllowed));

        /// <summary>
        /// 已连接但设备当前不允许写入时的禁用原因提示，否则为null
        /// </summary>
        public string StartBlockedHint
        {
            get
            {
                // Text is produced only when the device is connected but writes are denied; in
                // every other case the result is null.
                if (!MotionBase.IsConnected || MotionBase.IsDeviceWriteAllowed)
                    return null;
                // The resource holds a {state} placeholder, which is filled with the described
                // status word. If the resource is missing, the template is "{state}" alone, so
                // only the description is shown.
                return (CurrentPlatform.GetResource?.Invoke("LangResStartBlockedNotStationary") as string
                        ?? "{state}").Replace("{state}", DeviceWritePolicy.DescribeState(MotionBase.StatusWord));
            }
        }

        /// <summary>
        /// 运行状态改变 → 重算禁用原因
        /// </summary>
        private void MotionBase_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only write-permission and status-word changes refresh the hint here; language
            // changes go through the subscription in the constructor.
            switch (e.PropertyName)
            {
                case nameof(MotionBase.IsDeviceWriteAllowed):
                case nameof(MotionBase.StatusWord):
                    OnPropertyChanged(nameof(StartBlockedHint));
                    break;
            }
        }

        /// <summary>
        /// Shows a one-button box whose OK button closes that same box.
        /// </summary>
        private void ShowBlockedMessage(string message)
        {
            var mvm = new MessageBoxViewModel
            {
                Title = CurrentPlatform.GetResource?.Invoke("LangResTitleFirmwareUpdate") as string,
                Message = message
            };
            mvm.ButtonBehaviors.Add(new ButtonBehavior
            {
                ButtonContent = CurrentPlatform.GetResource?.Invoke("LangResOK") as string,
                IsDefault = true,
                ClickAction = () => { Manager.CloseMessageBox(mvm); }
            });
            Manager.ShowMessageBox(mvm);
        }

        private async Task StartUpdateAsync()
        {
            // Checked again at run time, because permission can change after the command was
            // enabled; a denial shows the policy's explanation instead of starting.
            if (!MotionBase.IsDeviceWriteAllowed)
            {
                ShowBlockedMessage(DeviceWritePolicy.BuildWriteDeniedMessage(MotionBase.StatusWord));
                return;
            }

            // Kept in a field so FirmwareUpdater_ProgressChanged can rewrite its message during
            // the transfer. The export path reuses the same field, so only the latest operation's
            // box receives progress text.
            _messageBoxViewModel = new MessageBoxViewModel
            {
                IsProgressVisible = true,
                IsIndeterminate = true,
                Title = CurrentPlatform.GetResource?.Invoke("LangResTitleFirmwareUpdate") as string,
                Message = CurrentPlatform.GetResource?.Invoke("LangResTransferring") as string
            };
            // Index 0 is Cancel and index 1 is OK. Both start hidden, and the outcome handling
            // below reveals one of them by index, so the order in which they are added matters.
            _messageBoxViewModel.ButtonBehaviors.Add(new ButtonBehavior
            {
                IsVisible = false,
                ButtonContent = CurrentPlatform.GetResource?.Invoke("LangResCancel") as string,
                ClickAction = () =>
                {
                    Manager.CloseMessageBox(_messageBoxViewModel);
                },
                IsCancel = true
            });
            _messageBoxViewModel.ButtonBehaviors.Add(new ButtonBehavior
            {
                IsVisible = false,
                ButtonContent = CurrentPlatform.GetResource?.Invoke("LangResOK") as string,
                IsDefault = true,
                ClickAction = () =>
                {
                    Manager.CloseMessageBox(_messageBoxViewModel);
                }
            });
            // Not awaited, so the transfer starts while the box stays open; only its buttons close
            // it.
            Manager.ShowMessageBox(_messageBoxViewModel).Forget();
            // Connection settings are copied from MotionBase on every run, so any change of
            // address or port since the last transfer is picked up.
            _firmwareUpdater.RemoteIP = MotionBase.MotionBaseIP;
            _firmwareUpdater.TFTPPort = MotionBase.TFTPPort;
            _firmwareUpdater.LocalEndPoint = MotionBase.TftpLocalEndPoint;
            // For controller types covered by the write policy, the updater gets a delegate that
            // reads the live status word; otherwise it gets null.
            _firmwareUpdater.PlatformState = DeviceWritePolicy.AppliesTo(MotionBase.MotionControllerType)
                                                 ? (() => MotionBase.StatusWord)
                                                 : null;
            try
            {
                await _firmwareUpdater.UploadAsync(FirmwareFile);
                // On success the box stops showing progress, asks for a device restart and reveals
                // OK.
                _messageBoxViewModel.Message = CurrentPlatform.GetResource?.Invoke("LangResTransferCompletePleaseRestartYourDevice") as string;
                _messageBoxViewModel.ButtonBehaviors[1].IsVisible = true;
                _messageBoxViewModel.IsProgressVisible = false;
            }
            catch (Exception e)
            {
                _messageBoxViewModel.IsProgressVisible = false;
                // The failure text joins the resource string and the exception message. For
                // example, "Transfer failed" and "Timeout" give "Transfer failed." followed by a
                // line break and "Timeout". Cancel, at index 0, is the button revealed.
                _messageBoxViewModel.Message = (CurrentPlatform.GetResource?.Invoke("LangResTransferFailed") as string) + ".\r\n" + e.Message;
                _messageBoxViewModel.ButtonBehaviors[0].IsVisible = true;
            }
        }

        /// <summary>
        /// Destination path for the exported backup, chosen through the save dialog.
        /// </summary>
        public string ExportFirmwareBackupFile
        {
            get => _exportFirmwareBackupFile;
            set
            {
                if (string.Equals(_exportFirmwareBackupFile, value, StringComparison.Ordinal))
                {
                    return;
                }
                _exportFirmwareBackupFile = value;
                // Like FirmwareFile, this property is observed by ExportCommand, which re-queries
                // whether it can run.
                OnPropertyChanged(nameof(ExportCommand));
                OnPropertyChanged(nameof(ExportFirmwareBackupFile));
            }
        }

        private string _exportFirmwareBackupFile="";

        /// <summary>
        /// "选择文件地址"
        /// </summary>
        public DelegateCommand PickBackupFirmwareFileCommand => _pickBackupFirmwareFileCommand ?? (_pickBackupFirmwareFileCommand = new DelegateCommand(PickBackupFirmwareFile));

        private void PickBackupFirmwareFile()
        {
            // A missing dialog or a cancel keeps the earlier destination.
            var ret1 = _saveFileDialog?.ShowDialog() ?? false;
            if (!ret1)
            {
                return;
            }

            ExportFirmwareBackupFile = _saveFileDialog.FileName;
        }

        /// <summary>
        /// Export needs only a non-blank destination and a connection; unlike the update, it does
        /// not require write permission.
        /// </summary>
        public AsyncDelegateCommand ExportCommand => _exportCommand ?? (_exportCommand =
                                                                            new AsyncDelegateCommand(ExportAsync, () =>
                                                                            {
                                                                                return !string.IsNullOrWhiteSpace(ExportFirmwareBackupFile) &&
                                                                                       MotionBase.IsConnected;
                                                                            }).ObservesProperty(() => ExportFirmwareBackupFile).ObservesProperty(() => MotionBase.IsConnected));

        /// <summary>
        /// Builds the same two-button box as StartUpdateAsync and refreshes the endpoint settings,
        /// but PlatformState is not assigned here.
        /// </summary>
        private async Task ExportAsync()
        {
            _messageBoxViewModel = new MessageBoxViewModel
            {
                IsProgressVisible = true,
                IsIndeterminate = true,
                Title = CurrentPlatform.GetResource?.Invoke("LangResTitleExportFirmwareBackup") as string,
                Message = CurrentPlatform.GetResource?.Invoke("LangResTransferring") as string
            };
            _messageBoxViewModel.ButtonBehaviors.Add(new ButtonBehavior
            {
                IsVisible = false,
                ButtonContent = CurrentPlatform.GetResource?.Invoke("LangResCancel") as string,
                ClickAction = () =>
                {
                    Manager.CloseMessageBox(_messageBoxViewModel);
                },
                IsCancel = true
            });
            _messageBoxViewModel.ButtonBehaviors.Add(new ButtonBehavior
            {
                IsVisible = false,
                ButtonContent = CurrentPlatform.GetResource?.Invoke("LangResOK") as string,
                IsDefault = true,
                ClickAction = () =>
                {
                    Manager.CloseMessageBox(_messageBoxViewModel);
                }
            });

            Manager.ShowMessageBox(_messageBoxViewModel).Forget();
            _firmwareUpdater.RemoteIP = MotionBase.MotionBaseIP;
            _firmwareUpdater.TFTPPort = MotionBase.TFTPPort;
            _firmwareUpdater.LocalEndPoint = MotionBase.TftpLocalEndPoint;
            try
            {
                await _firmwareUpdater.ExportAsync(ExportFirmwareBackupFile);
                // Success replaces both the title and the message.
                _messageBoxViewModel.Title = CurrentPlatform.GetResource?.Invoke("LangResFirmwareBackupExportedSuccessfully") as string;
                // Placeholders in the resource are filled in: {r} becomes a carriage return,
                // {fileName} the chosen path, and {size} the written file's size as formatted by
                // FileSizeFormatter.
                _messageBoxViewModel.Message = (CurrentPlatform.GetResource?.Invoke("LangResFirmwareBackupExportedSuccessfullyMsg") as string).Replace("{r}", "\r").Replace("{fileName}", ExportFirmwareBackupFile).Replace("{size}", FileSizeFormatter.GetFormattedFileSize(ExportFirmwareBackupFile));
                _messageBoxViewModel.ButtonBehaviors[1].IsVisible = true;
                _messageBoxViewModel.IsProgressVisible = false;
            }
            catch (MotionHost.Maintenance.FirmwareBackupNotOnDeviceException firmwareBackupNotOnDeviceException)
            {
                _messageBoxViewModel.IsProgressVisible = false;
                _messageBoxViewModel.Message = firmwareBackupNotOnDeviceException.Message;
                _messageBoxViewModel.ButtonBehaviors[1].IsVisible = true;
            }
            catch (Exception e)
            {
                _messageBoxViewModel.IsProgressVisible = false;
                // Same failure text format as the update path, with Cancel revealed.
                _messageBoxViewModel.Message = (CurrentPlatform.GetResource?.Invoke("LangResTransferFailed") as string) + ".\r\n" + e.Message;
                _messageBoxViewModel.ButtonBehaviors[0].IsVisible = true;
            }
        }

        private void FirmwareUpdater_ProgressChanged(object sender, EventArgs e)
        {
            // Ignored until a box exists. The message shows the transferring text, then
            // transferred/total and a percentage. For 512 of 2048 bytes it reads 512/2048(25%),
            // because 512*100 is formed before dividing by 2048.
            if (_messageBoxViewModel != null)
                _messageBoxViewModel.Message =
                    $"{CurrentPlatform.GetResource?.Invoke("LangResTransferring") as string}...{_firmwareUpdater.TransferredBytes}/{_firmwareUpdater.TotalBytes}({_firmwareUpdater.TransferredBytes * 100 / _firmwareUpdater.TotalBytes:0}%)";
        }

        private void FirmwareUpdater_SuccessfullyCompleted(object sender, EventArgs e)
        {
        }

        private void FirmwareUpdater_OnError(object sender, string e)
        {
        }

        /// <summary>
        /// 返回
        /// </summary>
        public DelegateCommand BackCommand => _backCommand ?? (_backCommand = new DelegateCommand(Back));

        /// <summary>
        /// Does nothing until OnNavigatedTo has stored a journal.
        /// </summary>
        private void Back()
        {
            journal?.GoBack();
        }
        private IRegionNavigationJournal journal;
        /// <summary>
        /// Returning true tells Prism to reuse this instance for every navigation to the view.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Refreshed on each arrival, so Back uses the journal of the region that navigated
            // here.
            journal = navigationContext.NavigationService.Journal;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }
    }
}
