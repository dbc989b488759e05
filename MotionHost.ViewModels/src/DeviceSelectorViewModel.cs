/*
 * Builds the pick list of devices from saved, manually added entries plus controllers found by a
 * network searcher, and keeps a selection in it. The constructor loads the saved entries,
 * subscribes to the searcher, then runs either one search or a background loop that repeats every
 * 6 seconds until a first controller arrives. Each search rebuilds the list on the UI thread and
 * starts the searcher. When a round ends without the offline fallback device, that device is
 * appended. Dialogs add or remove saved entries, and removals are written to the same JSON file
 * the constructor reads.
 */
using MotionHost.Core;
using Prism.Commands;
using Prism.Ioc;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ValteNo.CommonModule.Json;
using MessageBox.Shared;

namespace MotionHost.ViewModels
{
    public class DeviceSelectorViewModel : ViewModelBase
    {
        private readonly IContainerProvider _container;
        private IDeviceConnectionInfo? _selectedDeviceConnectionInfo;
        /// <summary>
        /// Set once by the found-controller handler, on the UI thread; it ends the keep-searching
        /// loop and makes FirstDeviceFound fire at most once per instance.
        /// </summary>
        private bool _isFirstDeviceFound;

        /// <summary>
        /// 筛选器，优化搜索设备体验
        /// </summary>
        public Func<IDeviceConnectionInfo, bool>? SearchFilter { get; }

        public MultiChannelMotionControllerSearcher MultiChannelMotionControllerSearcher { get; }
            = new MultiChannelMotionControllerSearcher();

        public ObservableCollection<IDeviceConnectionInfo> DeviceConnectionInfoList { get; }
            = new ObservableCollection<IDeviceConnectionInfo>();

        public IDeviceConnectionInfo? SelectedDeviceConnectionInfo
        {
            get => _selectedDeviceConnectionInfo;
            set
            {
                if (Equals(_selectedDeviceConnectionInfo, value))
                    return;
                _selectedDeviceConnectionInfo = value;
                OnPropertyChanged();
            }
        }

        public event EventHandler<SearchedReceiptDeviceConnectionInfo> FirstDeviceFound;

        private bool _keepSearchingUntilFound;

        /// <summary>
        /// 未找到设备时持续搜索
        /// </summary>
        public bool KeepSearchingUntilFound
        {
            get => _keepSearchingUntilFound;
            private set
            {
                if (_keepSearchingUntilFound == value) return;
                _keepSearchingUntilFound = value;
                OnPropertyChanged();
            }
        }

        public ObservableCollection<ManuallyAddedDeviceConnectionInfo> ManuallyAddedDevices { get; }
            = new ObservableCollection<ManuallyAddedDeviceConnectionInfo>();

        private DelegateCommand? _searchDevicesCommand;
        /// <summary>
        /// Built on first access. The command is enabled only while the searcher is idle, and
        /// ObservesProperty re-evaluates that whenever the searcher's IsSearching changes, so the
        /// button greys out during a round.
        /// </summary>
        public DelegateCommand SearchDevicesCommand => _searchDevicesCommand ??
                                                       (_searchDevicesCommand = new DelegateCommand(SearchDevices,
                                                               () => !MultiChannelMotionControllerSearcher.IsSearching)
                                                           .ObservesProperty(() =>
                                                               MultiChannelMotionControllerSearcher.IsSearching));

        public DeviceSelectorViewModel(IContainerProvider container, Func<IDeviceConnectionInfo, bool>? searchFilter = null, bool canManuallyAdd = false, bool keepSearchingUntilFound = false, IDeviceConnectionInfo? offlineFallbackDevice = null)
        {
            SearchFilter = searchFilter;
            _container = container;
            CanManuallyAdd = canManuallyAdd;
            KeepSearchingUntilFound = keepSearchingUntilFound;
            OfflineFallbackDevice = offlineFallbackDevice;

            // With no filter given, the searcher keeps whatever Filter it already had.
            if (searchFilter != null)
                MultiChannelMotionControllerSearcher.Filter = searchFilter;

            // Handlers are attached before the first search starts below, so the first round's
            // results and its end are not missed.
            MultiChannelMotionControllerSearcher.FoundOneMotionController += MultiChannelMotionControllerSearcher_FoundOneMotionController;
            MultiChannelMotionControllerSearcher.PropertyChanged += MultiChannelMotionControllerSearcher_PropertyChanged;

            // 输出保存的IP地址回显
            try
            {
                var jsonFilePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Torlalin", "MotionHost",
                    "ManuallyAddedDevices.json");
                if (File.Exists(jsonFilePath))
                {
                    // The list is loaded before any search runs, so the first search already shows
                    // these entries.
                    var existingDevices = jsonFilePath.FromJsonFile<List<ManuallyAddedDeviceConnectionInfo>>();
                    // 虚拟仿真器置顶处理
                    var mockVmDevice = existingDevices.FirstOrDefault(v =>
                        v.HostIP == "192.168.1.200" && v.HostPort == 10010 && v.MotionBaseIP == "192.168.1.150" &&
                        v.MotionBasePort == 10000);
                    if (mockVmDevice != null)
                    {
                        // Remove then Insert(0) moves the matched entry to the head while keeping
                        // the others in file order.
                        existingDevices.Remove(mockVmDevice);
                        existingDevices.Insert(0, mockVmDevice);
                    }

                    // Replaces the empty collection from the initializer; a getter-only
                    // auto-property can still be assigned in the constructor.
                    ManuallyAddedDevices = new ObservableCollection<ManuallyAddedDeviceConnectionInfo>(existingDevices);
                }
            }
            catch (Exception ex)
            {
            }

            if (KeepSearchingUntilFound)
            {
                // The loop runs off the UI thread; each pass only queues a search. Once a
                // controller is found it stops, and later searches come only from the command.
                Task.Run(async () =>
                {
                    // 未找到设备则持续搜索
                    while (!_isFirstDeviceFound)
                    {
                        SearchDevices();
                        await Task.Delay(6000);
                    }
                    // 之后不再持续搜索，要再次搜索点按钮
                });
            }
            else
            {
                SearchDevices();
            }
        }

        private void SearchDevices()
        {
            // Queued asynchronously on the UI dispatcher because the collections are bound to the
            // view. If the platform exposes no dispatcher, the null-conditional call skips the
            // whole search.
            CrossPlatform.CurrentPlatform.UIDispatcherInvokeAsync?.Invoke(() =>
            {
                // Clearing drops found controllers and any fallback from earlier rounds, so the
                // list reflects only the new round plus saved entries passing SearchFilter.
                DeviceConnectionInfoList.Clear();
                foreach (var item in ManuallyAddedDevices)
                {
                    if (SearchFilter != null)
                    {
                        if (!SearchFilter(item))
                            continue;
                        DeviceConnectionInfoList.Add(item);
                    }
                    else
                        DeviceConnectionInfoList.Add(item);
                }
                // Starting the searcher flips IsSearching, which disables the command and later
                // triggers the fallback check when the round ends.
                MultiChannelMotionControllerSearcher.Search();
            });
        }

        private void MultiChannelMotionControllerSearcher_FoundOneMotionController(object sender,
            SearchedReceiptDeviceConnectionInfo e)
        {
            // Runs synchronously on the UI dispatcher. Contains uses the entry's equality, so a
            // controller reported again in the same round is ignored. The first arrival is
            // auto-selected only if nothing is selected yet.
            CrossPlatform.CurrentPlatform.UIDispatcherInvoke?.Invoke(() =>
            {
                if (DeviceConnectionInfoList.Contains(e))
                    return;
                DeviceConnectionInfoList.Add(e);
                if (SelectedDeviceConnectionInfo == null)
                    SelectedDeviceConnectionInfo = e;
                if (_isFirstDeviceFound) 
                    return;
                _isFirstDeviceFound = true;
                FirstDeviceFound?.Invoke(this, e);
            });
        }

        /// <summary>
        /// 上次退出程序时使用的设备信息，用于搜索失败后兜底显示
        /// </summary>
        public IDeviceConnectionInfo OfflineFallbackDevice { get; }

        private void MultiChannelMotionControllerSearcher_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only the transition of IsSearching to false, meaning the end of a round, is acted
            // on; other property changes and the start of a round return early.
            if (e.PropertyName != nameof(MultiChannelMotionControllerSearcher.IsSearching))
                return;

            // 搜索一轮结束后如果未搜到任何设备，使用保存的上次退出时的设备信息作为兜底
            if (MultiChannelMotionControllerSearcher.IsSearching)
                return;

            TryAddOfflineFallback();
        }

        /// <summary>
        /// Adds OfflineFallbackDevice when the list has no entry with the same host IP, host port,
        /// motion-base IP and motion-base port. The fields are compared, not references, so a live
        /// controller at that address suppresses it.
        /// </summary>
        private void TryAddOfflineFallback()
        {
            var fallback = OfflineFallbackDevice;
            if (fallback == null)
                return;

            // 搜索到了真实设备就不再兜底
            if (DeviceConnectionInfoList.Any(v =>
                    v.HostIP == fallback.HostIP && v.HostPort == fallback.HostPort &&
                    v.MotionBaseIP == fallback.MotionBaseIP && v.MotionBasePort == fallback.MotionBasePort))
                return;

            // Once the fallback is in the list, later rounds that end before the list is cleared
            // see it and do not add it twice. It takes the selection when nothing is selected or
            // the selected entry has left the list.
            DeviceConnectionInfoList.Add(fallback);
            if (SelectedDeviceConnectionInfo == null || !DeviceConnectionInfoList.Contains(SelectedDeviceConnectionInfo))
                SelectedDeviceConnectionInfo = fallback;
        }

        private bool _canManuallyAdd;
        /// <summary>
        /// 是否可以手动添加设备
        /// </summary>
        public bool CanManuallyAdd
        {
            get => _canManuallyAdd;
            private set
            {
                if (_canManuallyAdd == value) return;
                _canManuallyAdd = value;
                OnPropertyChanged();
            }
        }

        private DelegateCommand? _addDeviceCommand;
        public DelegateCommand AddDeviceCommand => _addDeviceCommand ??= new DelegateCommand(AddDevice);

        private void AddDevice()
        {
            // The dialog gets the very same ManuallyAddedDevices collection, so additions made in
            // it land here directly. The view is resolved from the container by the name
            // "AddDeviceView".
            var addDevice = new AddDeviceViewModel()
            {
                ManuallyAddedDevices = ManuallyAddedDevices,
            };
            var view = _container.Resolve<object>("AddDeviceView");
            CrossPlatform.CurrentPlatform.SetDataContext?.Invoke(view, addDevice);
            var messageBoxViewModel = new MessageBoxViewModel()
            {
                Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResManuallyAddDevice") as string,
                CustomizeContent = view
            };
            messageBoxViewModel.ButtonBehaviors.Add(new ButtonBehavior()
            {
                ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResOK") as string,
                IsDefault = true,
                ClickAction = () =>
                {
                    var oldSelectedDeviceConnectionInfo = SelectedDeviceConnectionInfo;
                    // Walks backwards so RemoveAt does not shift entries still to be visited; only
                    // entries whose CanRemove is true are dropped.
                    for (int i = DeviceConnectionInfoList.Count - 1; i >= 0; i--)
                    {
                        if (DeviceConnectionInfoList[i].CanRemove)
                            DeviceConnectionInfoList.RemoveAt(i);
                    }
                    // Inserting each saved entry at index 0 from last to first keeps their order.
                    // For [A, B]: B is inserted, then A in front of it, giving [A, B, …].
                    for (int i = ManuallyAddedDevices.Count - 1; i >= 0; i--)
                    {
                        DeviceConnectionInfoList.Insert(0, ManuallyAddedDevices[i]);
                    }
                    // The selection is put back only if the previously selected object is still in
                    // the rebuilt list; otherwise the current value is left as it is.
                    if (oldSelectedDeviceConnectionInfo != null && DeviceConnectionInfoList.Contains(oldSelectedDeviceConnectionInfo))
                    {
                        SelectedDeviceConnectionInfo = oldSelectedDeviceConnectionInfo;
                    }
                    MessageBoxManager.Default.CloseMessageBox(messageBoxViewModel);
                }
            });
            MessageBoxManager.Default.ShowMessageBox(messageBoxViewModel);
        }

        public void RemoveConnectionInfo(ManuallyAddedDeviceConnectionInfo manuallyAddedDeviceConnectionInfo)
        {
            var messageBoxViewModel = new MessageBoxViewModel()
            {
                Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResRemoveDevice") as string,
                Message =
                    $"{CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResRemoveDeviceConfirm") as string}{Environment.NewLine}{manuallyAddedDeviceConnectionInfo}"
            };
            messageBoxViewModel.ButtonBehaviors.Add(new ButtonBehavior()
            {
                ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResRemove") as string,
                IsWarning = true,
                ClickAction = () =>
                {
                    // Result is set before closing so the continuation below can tell Remove from
                    // Cancel; Cancel leaves Result at its prior value.
                    messageBoxViewModel.Result = MessageBoxResults.Yes;
                    MessageBoxManager.Default.CloseMessageBox(messageBoxViewModel);
                }
            });
            messageBoxViewModel.ButtonBehaviors.Add(new ButtonBehavior()
            {
                ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResCancel") as string,
                ClickAction = () => MessageBoxManager.Default.CloseMessageBox(messageBoxViewModel), IsCancel = true
            });
            MessageBoxManager.Default.ShowMessageBox(messageBoxViewModel);
            // The continuation may run off the UI thread, so the removal is dispatched back to it.
            // The entry is removed from both lists and the remaining saved entries are persisted.
            messageBoxViewModel.WaitUntilClosed().ContinueWith(t =>
            {
                if (messageBoxViewModel.Result != MessageBoxResults.Yes)
                    return;
                CrossPlatform.CurrentPlatform.UIDispatcherInvoke?.Invoke(() =>
                {
                    ManuallyAddedDevices.Remove(manuallyAddedDeviceConnectionInfo);
                    DeviceConnectionInfoList.Remove(manuallyAddedDeviceConnectionInfo);
                    SaveManuallyAddedDevices();
                });
            });
        }

        private void SaveManuallyAddedDevices()
        {
            // Same path the constructor reads, so the saved list is what the next instance loads.
            var filePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Torlalin", "MotionHost",
                $"ManuallyAddedDevices.json");
            ManuallyAddedDevices.ToJsonFile(filePath, false);
        }
    }
}
