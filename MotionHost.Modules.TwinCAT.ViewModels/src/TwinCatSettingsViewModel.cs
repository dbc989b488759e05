/*
 * View model for a settings page that loads a list of symbol entries through TwinCatSettings on a
 * background thread, lets the user pick one, and writes back either the picked entry or every
 * writable entry. Each read or write first shows a progress message box without awaiting it, then
 * turns that same box into a result message with an OK button when the work ends. Each navigation
 * to the page copies the controller IP from MotionBase and starts a read. A successful read sets
 * HasRead, which together with the connection state gates WriteAll. The list can also be exported
 * as JSON to a folder the user chooses.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MessageBox.Shared;
using MotionHost.Core;
using MotionHost.ViewModels.CrossPlatform;
using Prism.Commands;
using Prism.Navigation.Regions;
using ValteNo.CommonModule;
using ValteNo.CommonModule.Json;

namespace MotionHost.Modules.TwinCAT.ViewModels
{
    /// <summary>
    /// KeepAlive keeps this instance in the region after navigating away, so the loaded list and
    /// selection survive a return to the page; OnNavigatedTo still starts a fresh read each time.
    /// </summary>
    [RegionMemberLifetime(KeepAlive = true)]
    public class TwinCatSettingsViewModel : ViewModelBase, IRegionAware
    {
        private readonly IRegionManager _regionManager;

        public TwinCatSettingsViewModel(MotionBase motionBase, IRegionManager regionManager, TwinCatSettings twinCatSettings)
        {
            _regionManager = regionManager;
            MotionBase = motionBase;
            TwinCatSettings = twinCatSettings;
        }

        public MotionBase MotionBase { get; }

        private TwinCatSettings _twinCatSettings;

        public TwinCatSettings TwinCatSettings
        {
            get => _twinCatSettings;
            set
            {
                if (Equals(_twinCatSettings, value)) return;
                _twinCatSettings = value;
                OnPropertyChanged();
            }
        }


        private ObservableCollection<SymbolModel> _symbolModels = new ObservableCollection<SymbolModel>();

        public ObservableCollection<SymbolModel> SymbolModels
        {
            get => _symbolModels;
            private set
            {
                if (Equals(_symbolModels, value)) return;
                _symbolModels = value;
                OnPropertyChanged(nameof(ExportCommand));
                OnPropertyChanged();
            }
        }

        private SymbolModel _selectedSymbolModel;

        public SymbolModel SelectedSymbolModel
        {
            get => _selectedSymbolModel;
            set
            {
                if (Equals(value, _selectedSymbolModel)) return;
                _selectedSymbolModel = value;
                // Picking a symbol connects and reads its current value synchronously on the
                // caller's thread, before any change notification is raised. Setting null skips
                // the read but still notifies. If Connect or ReadValue throws, the exception
                // leaves the setter after the field already holds the new value.
                if (_selectedSymbolModel != null)
                {
                    TwinCatSettings.Connect();
                    TwinCatSettings.ReadValue(_selectedSymbolModel);
                }

                OnPropertyChanged();
                OnPropertyChanged(nameof(WriteCommand));
            }
        }

        private bool _hasRead;

        public bool HasRead
        {
            get => _hasRead;
            private set
            {
                if (_hasRead == value) return;
                _hasRead = value;
                OnPropertyChanged(nameof(WriteAllCommand));
                OnPropertyChanged();
            }
        }

        private AsyncDelegateCommand _readCommand;

        /// <summary>
        /// ObservesCanExecute ties this command's enabled state to MotionBase.IsConnected alone.
        /// </summary>
        public AsyncDelegateCommand ReadCommand  => _readCommand ?? (_readCommand = new AsyncDelegateCommand(ReadAsync).ObservesCanExecute(()=>MotionBase.IsConnected));

        public async Task ReadAsync()
        {
            MessageBoxViewModel messageBoxViewModel = new MessageBoxViewModel
            {
                IsProgressVisible = true,
                IsIndeterminate = true,
                Title = CurrentPlatform.GetResource?.Invoke("Configs") as string,
                Message = CurrentPlatform.GetResource?.Invoke("LangResReading") as string
            };
            // The box is shown without awaiting it, so it stays open with an indeterminate
            // progress bar while the read runs; later lines change this same instance into the
            // result dialog.
            MessageBoxManager.Default.ShowMessageBox(messageBoxViewModel).Forget();
            try
            {
                // Read runs on a thread-pool thread. If it throws, SymbolModels and HasRead keep
                // their previous values and only the failure text is shown.
                SymbolModels = await Task.Run(() => TwinCatSettings.Read());
                // Nothing here ever sets HasRead back to false, so after one successful read
                // WriteAll stays enabled while connected, even if a later read fails.
                HasRead = true;
                messageBoxViewModel.Message = CurrentPlatform.GetResource?.Invoke("LangResSuccessToReadSettings") as string;
            }
            catch (Exception)
            {
                messageBoxViewModel.Message = CurrentPlatform.GetResource?.Invoke("LangResFailedToReadSettings") as string;
            }

            // Progress is cleared and the OK button added on both the success and failure paths;
            // clicking that button is how this code closes the box.
            messageBoxViewModel.IsProgressVisible = false;
            messageBoxViewModel.IsIndeterminate = false;
            messageBoxViewModel.ButtonBehaviors.Add(new ButtonBehavior
            {
                ButtonContent = CurrentPlatform.GetResource?.Invoke("LangResOK") as string,
                IsDefault = true,
                ClickAction = () =>
                {
                    MessageBoxManager.Default.CloseMessageBox(messageBoxViewModel);
                }
            });
        }

        private AsyncDelegateCommand _writeCommand;

        /// <summary>
        /// Enabled only when connected, a symbol is selected, its value has been loaded and it is
        /// writable. ObservesProperty re-evaluates the predicate when any of these change,
        /// including properties of the selected object.
        /// </summary>
        public AsyncDelegateCommand WriteCommand => _writeCommand ?? (_writeCommand = new AsyncDelegateCommand(WriteAsync,
                                                        () => MotionBase.IsConnected && SelectedSymbolModel != null && SelectedSymbolModel.IsValueLoaded && SelectedSymbolModel.CanWrite)
                                                    .ObservesProperty(() => MotionBase.IsConnected)
                                                    .ObservesProperty(() => SelectedSymbolModel)
                                                    .ObservesProperty(() => SelectedSymbolModel.IsValueLoaded)
                                                    .ObservesProperty(() => SelectedSymbolModel.CanWrite));

        private async Task WriteAsync()
        {
            // The command predicate already requires a selection; this guard covers direct calls.
            if (SelectedSymbolModel == null) return;
            MessageBoxViewModel messageBoxViewModel = new MessageBoxViewModel
            {
                IsProgressVisible = true,
                IsIndeterminate = true,
                Title = CurrentPlatform.GetResource?.Invoke("Configs") as string,
                Message = CurrentPlatform.GetResource?.Invoke("Saving") as string
            };
            MessageBoxManager.Default.ShowMessageBox(messageBoxViewModel).Forget();
            try
            {
                // Connects and then writes only the selected symbol, both on a background thread,
                // so the UI thread stays free while the box is shown.
                await Task.Run(() =>
                {
                    TwinCatSettings.Connect();
                    TwinCatSettings.WriteSymbol(SelectedSymbolModel);
                });
                messageBoxViewModel.Message = CurrentPlatform.GetResource?.Invoke("LangResSuccessToSaveSettings") as string;
            }
            catch (Exception)
            {
                messageBoxViewModel.Message = CurrentPlatform.GetResource?.Invoke("LangResFailedToSaveSettings") as string;
            }

            // The OK button is added on both outcomes so the user can always close the box.
            messageBoxViewModel.ButtonBehaviors.Add(new ButtonBehavior
            {
                ButtonContent = CurrentPlatform.GetResource?.Invoke("LangResOK") as string,
                IsDefault = true,
                ClickAction = () =>
                {
                    MessageBoxManager.Default.CloseMessageBox(messageBoxViewModel);
                }
            });
        }

        private AsyncDelegateCommand _writeAllCommand;

        /// <summary>
        /// HasRead starts false, so writing all entries requires at least one successful read in
        /// addition to a live connection.
        /// </summary>
        public AsyncDelegateCommand WriteAllCommand => _writeAllCommand ?? (_writeAllCommand = new AsyncDelegateCommand(WriteAllAsync, () => MotionBase.IsConnected && HasRead)
                                                        .ObservesProperty(() => MotionBase.IsConnected)
                                                        .ObservesProperty(() => HasRead));

        public async Task WriteAllAsync()
        {
            MessageBoxViewModel messageBoxViewModel = new MessageBoxViewModel
            {
                IsProgressVisible = true,
                IsIndeterminate = true,
                Title = CurrentPlatform.GetResource?.Invoke("Configs") as string,
                Message = CurrentPlatform.GetResource?.Invoke("Saving") as string
            };
            MessageBoxManager.Default.ShowMessageBox(messageBoxViewModel).Forget();
            try
            {
                // Writable entries are copied into an array on the calling thread, so the
                // background task does not enumerate the observable collection. Entries with
                // CanWrite false are skipped; if none are writable, WriteSymbols still receives an
                // empty array. Unlike WriteAsync, no Connect call is made here.
                SymbolModel[] symbolModels = SymbolModels.Where(v => v.CanWrite).ToArray();

                await Task.Run(() =>
                {
                    TwinCatSettings.WriteSymbols(symbolModels);
                });
                messageBoxViewModel.Message = CurrentPlatform.GetResource?.Invoke("LangResSuccessToSaveSettings") as string;
            }
            catch (Exception)
            {
                messageBoxViewModel.Message = CurrentPlatform.GetResource?.Invoke("LangResFailedToSaveSettings") as string;
            }

            messageBoxViewModel.ButtonBehaviors.Add(new ButtonBehavior
            {
                ButtonContent = CurrentPlatform.GetResource?.Invoke("LangResOK") as string,
                IsDefault = true,
                ClickAction = () =>
                {
                    MessageBoxManager.Default.CloseMessageBox(messageBoxViewModel);
                }
            });
        }

        private DelegateCommand _exportCommand;

        public DelegateCommand ExportCommand=> _exportCommand ?? (_exportCommand = new DelegateCommand(Export));

        public void Export()
        {
            // If the platform provides no folder dialog factory, the null check below makes Export
            // do nothing.
            IOpenFolderDialog dialog = CurrentPlatform.CreateOpenFolderDialog?.Invoke();
            if (dialog == null) return;
            dialog.Multiselect = false;
            if (dialog.ShowDialog() == true)
            {
                // The file name is fixed, so every export goes to Paras.json in the chosen folder.
                SymbolModels.ToJsonFile(Path.Combine(dialog.FolderName, "Paras.json"), false);
            }
        }

        private DelegateCommand _backCommand;

        public DelegateCommand BackCommand => _backCommand ?? (_backCommand = new DelegateCommand(Back));

        private void Back()
        {
            // _journal is only set in OnNavigatedTo, so Back does nothing until the page has been
            // navigated to.
            _journal?.GoBack();
        }

        private IRegionNavigationJournal _journal;



        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Returning true reuses this one instance for every navigation request to this view.
            return true;
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // The journal is captured for Back. The IP is copied from MotionBase on every visit,
            // so a changed controller address is in place before the read starts.
            _journal = navigationContext.NavigationService.Journal;
            TwinCatSettings.IPAddress = MotionBase.MotionBaseIP;
            // ReadAsync is not awaited, so navigation completes while the read continues. It also
            // runs whatever the value of MotionBase.IsConnected, unlike ReadCommand, which is
            // disabled when not connected.
            ReadAsync();
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }
    }
}
