/*
 * Backs the settings window by holding one sub view model per page and keeping the selected page
 * index in step with whether that page can be shown. Device, language, firmware and license models
 * are created up front, while the motion settings and SDO models are built on first visit. Setting
 * SelectedIndex starts EnsurePageReadyAsync, which builds the missing model, hands non-built-in
 * controllers to their own popup and puts SDO behind a password prompt, reverting the selection
 * when preparation fails. Activate copies the current MessageBoxManager into sub models and starts
 * preparing the first page, and Cleanup detaches from MotionBase.
 */
using MessageBox.Shared;
using MotionHost.ViewModels.CrossPlatform;
using MotionHost.ViewModels.Toasts;
using MotionHost.Core;
using Prism.Ioc;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using ValteNo.CommonModule;

namespace MotionHost.ViewModels;

public class SettingsWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Page indexes used by SelectedIndex, IsPageReady and EnsurePageReadyAsync; only
    /// PageMotionSettings and PageSdo need preparation, and every other index counts as ready.
    /// </summary>
    public const int PageMotionSettings = 0;
    public const int PageSdo = 1;
    public const int PageDevice = 2;
    public const int PageLanguage = 3;
    public const int PageFirmware = 4;
    public const int PageLicense = 5;

    private readonly IContainerProvider _container;

    public SettingsWindowViewModel(MotionBase motionBase, IContainerProvider container)
    {
        MotionBase = motionBase;
        _container = container;

        Device = container.Resolve<DeviceSettingsViewModel>();
        Language = new LanguageSettingsViewModel();
        // Re-applying a language refreshes the motion settings field names, but only once that
        // lazily built model exists.
        Language.LanguageApplied += _ => MotionSettings?.RefreshFieldDisplayNames();
        Firmware = container.Resolve<FirmwareUpdateViewModel>();
        License = container.Resolve<LicenseViewModel>();

        MotionBase.PropertyChanged += MotionBase_PropertyChanged;

        // Writes the field directly, so no change notification is raised and no page preparation
        // starts here; Activate does that. Example: when disconnected, or on a controller outside
        // the built-in set, the window opens on PageDevice.
        _selectedIndex = IsMotionSettingsEnabled && IsBuiltInController ? PageMotionSettings : PageDevice;
    }

    public void Activate()
    {
        // Firmware receives the manager even when it is null, while License keeps its existing
        // manager in that case.
        Firmware.MessageBoxManager = MessageBoxManager;

        var lm = MessageBoxManager;
        if (lm is not null)
        {
            License.MessageBoxManager = lm;
        }

        // Prepares the page chosen at construction, e.g. building and reading MotionSettings when
        // the window opens on PageMotionSettings.
        TrackPageReady(EnsurePageReadyAsync(SelectedIndex));
    }

    public void Cleanup()
    {
        MotionBase.PropertyChanged -= MotionBase_PropertyChanged;
    }

    private void MotionBase_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only IsConnected matters here, because both enable flags below are derived from it
        // alone.
        if (e.PropertyName != nameof(MotionBase.IsConnected))
        {
            return;
        }

        OnPropertyChanged(nameof(IsMotionSettingsEnabled));
        OnPropertyChanged(nameof(IsSdoEnabled));
    }

    public bool IsMotionSettingsEnabled => MotionBase.IsConnected;
    public bool IsSdoEnabled => MotionBase.IsConnected;

    /// <summary>
    /// STM32, Emulator and Simulatr use the in-window motion page; every other controller type opens
    /// its own popup instead.
    /// </summary>
    private bool IsBuiltInController => MotionBase.MotionControllerType == MotionControllerTypes.STM32
                                        || MotionBase.MotionControllerType is MotionControllerTypes.Emulator
                                            or MotionControllerTypes.Simulatr;
    public MessageBoxManager? MessageBoxManager
    {
        get => field;
        set
        {
            if (Equals(field, value))
            {
                return;
            }
            field = value;
            // DeviceSaveCommand is re-announced whenever the manager changes, because SaveDevice
            // reports failures through this manager.
            OnPropertyChanged(nameof(DeviceSaveCommand));
            OnPropertyChanged();
        }
    }
    public MotionBase MotionBase { get; }

    public ToastManager ToastManager
    {
        get;
        set
        {
            if (Equals(field, value))
            {
                return;
            }
            field = value;
            OnPropertyChanged(nameof(DeviceSaveCommand));
            OnPropertyChanged();
        }
    } = ToastManager.Default;

    private int _selectedIndex;
    private int _previousIndex;
    private Prism.Commands.DelegateCommand? _deviceSaveCommand;
    /// <summary>
    /// Indexes whose preparation is in flight; a second request for the same page while one runs
    /// returns at once, so no duplicate prompt or popup is opened.
    /// </summary>
    private readonly HashSet<int> _preparingPages = new();
    /// <summary>
    /// Starts as an already completed task so WaitPageReadyForCaptureAsync can be awaited before
    /// any page has been prepared.
    /// </summary>
    private Task _pageReadyTask = Task.CompletedTask;

    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            if (_selectedIndex == value)
            {
                return;
            }
            // The old index is remembered so EnsurePageReadyAsync can jump back to it.
            _previousIndex = _selectedIndex;
            _selectedIndex = value;
            OnPropertyChanged();
            TrackPageReady(EnsurePageReadyAsync(value));
        }
    }

    // 记录最近一次尚未完成的页准备任务供截图等待; 所有任务都 Forget, 保证异常被观察.
    private void TrackPageReady(Task task)
    {
        // A task that finished synchronously is not recorded, so the field keeps pointing at the
        // last one that was still running.
        if (!task.IsCompleted)
        {
            _pageReadyTask = task;
        }

        task.Forget();
    }

    // 只认"内容已可见" (SDO 须密码已通过).
    private bool IsPageReady(int index) => index switch
    {
        PageMotionSettings => MotionSettings is not null,
        PageSdo => Sdo is not null,
        _ => true,
    };

    /// <summary>
    /// Example for SDO: moving from PageDevice to PageSdo sets from to 2. After the yield the
    /// selection drops back to 2, the prompt runs, and only on success is 1 selected again. Because
    /// SelectPage bypasses the setter, this does not start another preparation. For motion settings
    /// the page stays selected while it loads and returns to from if preparation fails.
    /// </summary>
    private async Task EnsurePageReadyAsync(int index)
    {
        if (IsPageReady(index))
        {
            return;
        }

        // 只有 SDO 带密码门禁: 先跳回来源页再弹窗, 通过后才切到 SDO 页, 取消/错密留在来源页.
        bool isGated = index == PageSdo;
        int from = _previousIndex;
        if (isGated)
        {
            // Delays the jump back until the setter that started this call has returned, then
            // gives up if the selection has since moved to another page.
            await Task.Yield();
            if (_selectedIndex != index)
            {
                return;
            }
            SelectPage(from);
        }

        // The page shown once the gated revert has run; if the user picks another page while
        // preparation is awaited, the result is not allowed to override that choice.
        int stayIndex = _selectedIndex;
        if (!_preparingPages.Add(index))
        {
            return;
        }
        try
        {
            bool success = index switch
            {
                PageMotionSettings => await PrepareMotionSettingsAsync(),
                PageSdo => await PrepareSdoAsync(),
                _ => true,
            };

            if (_selectedIndex != stayIndex)
            {
                return;
            }
            if (isGated)
            {
                if (success)
                {
                    SelectPage(index);
                }
            }
            else if (!success)
            {
                SelectPage(from);
            }
        }
        finally
        {
            _preparingPages.Remove(index);
        }
    }

    /// <summary>
    /// Changes the selection without recording _previousIndex or starting preparation, so reverts
    /// and gated switches cannot loop back into EnsurePageReadyAsync.
    /// </summary>
    private void SelectPage(int index)
    {
        if (_selectedIndex == index)
        {
            return;
        }
        _selectedIndex = index;
        OnPropertyChanged(nameof(SelectedIndex));
    }

    public MotionSettingsViewModel? MotionSettings
    {
        get;
        private set
        {
            if (Equals(field, value)) return;
            field = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Runs only while MotionSettings is null. Built-in controllers get a resolved model that reads
    /// its values when the device is connected and they have not been read yet. Any other type
    /// shows its registered popup, or a notice if none is registered, and returns false so the
    /// caller reverts the selection.
    /// </summary>
    private async Task<bool> PrepareMotionSettingsAsync()
    {
        if (IsBuiltInController)
        {
            MotionSettings = _container.Resolve<MotionSettingsViewModel>();
            MotionSettings.MessageBoxManager = MessageBoxManager;
            MotionSettings.ToastManager = ToastManager;
            OnPropertyChanged(nameof(MotionSettings));

            if (!MotionSettings.AlreadyRead && MotionBase.IsConnected)
            {
                await MotionSettings.ReadAsync();
            }
            return true;
        }

        var task = MotionControllerSettingsPopupRegistry.Open(MotionBase.MotionControllerType);
        if (task != null)
        {
            await task;
        }
        else
        {
            await ShowSettingsUnavailableMessageAsync();
        }
        return false;
    }

    /// <summary>
    /// With no manager the notice is skipped and preparation fails at once; otherwise this waits
    /// until the box is closed, so the page revert happens afterwards.
    /// </summary>
    private async Task ShowSettingsUnavailableMessageAsync()
    {
        if (MessageBoxManager is null)
        {
            return;
        }

        var vm = new MessageBoxViewModel
        {
            Title = CurrentPlatform.GetResource?.Invoke("LangResNotice") as string,
            Message = CurrentPlatform.GetResource?.Invoke("LangResSettingsNotAvailableOnPlatform") as string
        };
        vm.ButtonBehaviors.Add(new ButtonBehavior
        {
            ButtonContent = CurrentPlatform.GetResource?.Invoke("LangResOK") as string,
            IsCancel = true,
            ClickAction = () => MessageBoxManager.CloseMessageBox(vm),
        });
        MessageBoxManager.ShowMessageBox(vm).Forget();
        await vm.WaitUntilClosed();
    }

    public SDOViewModel? Sdo
    {
        get;
        private set
        {
            if (Equals(field, value)) return;
            field = value;
            OnPropertyChanged();
        }
    }

    private async Task<bool> PrepareSdoAsync()
    {
        // Without a manager the prompt cannot be shown, so the gated caller stays on the source
        // page.
        if (MessageBoxManager is null)
        {
            return false;
        }

        // 密码访问
        var result = await PasswordPrompt.ShowAsync(_container, MessageBoxManager, static () => { }, static s => s == "<SDO_PASSWORD>");
        // Any result other than Yes (the prompt's answer to a correct password), cancel or a wrong
        // password, leaves Sdo unset so the gate asks again next time.
        if (result != MessageBoxResults.Yes)
        {
            return false;
        }

        // Setting Sdo makes IsPageReady true for PageSdo, so later visits skip the prompt.
        Sdo = _container.Resolve<SDOViewModel>();
        Sdo.MessageBoxManager = MessageBoxManager;
        OnPropertyChanged(nameof(Sdo));
        return true;
    }

    /// <summary>Capture-only helper to ensure the SDO page view model exists without using
    /// the interactive password gate.</summary>
    public void PrepareSdoForCapture()
    {
        if (Sdo is not null)
        {
            return;
        }

        // Once this runs, selecting PageSdo no longer prompts, because IsPageReady only checks
        // that Sdo is set.
        Sdo = _container.Resolve<SDOViewModel>();
        Sdo.MessageBoxManager = MessageBoxManager;
        OnPropertyChanged(nameof(Sdo));
    }

    /// <summary>Capture-only helper: 返回最近一次尚未完成的页准备任务, 没有则为已完成任务.
    /// Activate 只启动预热, 不等待.</summary>
    public Task WaitPageReadyForCaptureAsync() => _pageReadyTask;

    #region Device Sub ViewModel

    public DeviceSettingsViewModel Device { get; }
    public Prism.Commands.DelegateCommand DeviceSaveCommand =>
        _deviceSaveCommand ?? (_deviceSaveCommand = new Prism.Commands.DelegateCommand(SaveDevice));

    /// <summary>保存设备设置: 失败项以模态框列出, 成功则弹出提示.</summary>
    private void SaveDevice()
    {
        // Apply returns the names of the pages that failed to save; an empty list means success.
        var failed = Device.Apply();
        if (failed.Count > 0)
        {
            ShowDeviceSaveFailed(failed);
            return;
        }
        // Falls back to the resource key itself when no resource lookup is available.
        ToastManager.Success(CurrentPlatform.GetResource?.Invoke("LangResSuccessToSaveSettings") as string ?? "LangResSuccessToSaveSettings");
    }

    /// <summary>保存失败模态框: 标题 LangResFailedToSaveSettings, 正文 LangResMsgFailedToSaveSettings,
    /// OK 确认.</summary>
    private void ShowDeviceSaveFailed(IReadOnlyList<string> failedPages)
    {
        if (MessageBoxManager is null)
        {
            return;
        }

        // Example: failed pages A and B give the template text, then two line breaks, then A and B
        // on separate lines.
        var template = CurrentPlatform.GetResource?.Invoke("LangResMsgFailedToSaveSettings") as string
                       ?? "以下设置保存失败,详情见日志:{r}{r}{pages}";
        var vm = new MessageBoxViewModel
        {
            Title = CurrentPlatform.GetResource?.Invoke("LangResFailedToSaveSettings") as string ?? "保存失败",
            Message = template.Replace("{r}", Environment.NewLine).Replace("{pages}", string.Join(Environment.NewLine, failedPages))
        };
        vm.ButtonBehaviors.Add(new ButtonBehavior
        {
            ButtonContent = CurrentPlatform.GetResource?.Invoke("LangResOK") as string,
            IsCancel = true,
            ClickAction = () => MessageBoxManager.CloseMessageBox(vm),
        });

        // The returned task is not awaited, so saving returns while the box is still open.
        MessageBoxManager.ShowMessageBox(vm);
    }

    #endregion

    public LanguageSettingsViewModel Language { get; }

    public FirmwareUpdateViewModel Firmware { get; }

    public LicenseViewModel License { get; }

    /// <summary>
    /// Completes when the box gets a Result other than None. Continuations run asynchronously, so
    /// the awaiting code does not run inside the PropertyChanged handler.
    /// </summary>
    private static async Task WaitUntilResultSetAsync(MessageBoxViewModel vm)
    {
        if (vm.Result != MessageBoxResults.None) return;

        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        vm.PropertyChanged += OnVmPropertyChanged;

        try
        {
            // 在注册事件后再次检查，避免竞态
            if (vm.Result != MessageBoxResults.None)
                return;

            await tcs.Task;
        }
        finally
        {
            // The handler is removed on every path, including the early return after the second
            // check.
            vm.PropertyChanged -= OnVmPropertyChanged;
        }
        return;

        void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == nameof(vm.Result) && vm.Result != MessageBoxResults.None)
            {
                tcs.TrySetResult();
            }
        }
    }
}
