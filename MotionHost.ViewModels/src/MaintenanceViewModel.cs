using System.Collections.ObjectModel;
using System.ComponentModel;
using Prism.Commands;
using MessageBox.Shared;
using MotionHost.ViewModels.CrossPlatform;
using MotionHost.ViewModels.Toasts;
using MotionHost.Core;
using MotionHost.Core.Enums;
using MotionHost.Core.Json;

// ReSharper disable LocalizableElement

namespace MotionHost.ViewModels;

/// <summary>
/// Coordinates maintenance mode for a motion base. It owns six MaintenanceLegViewModel instances
/// and refreshes them whenever MotionBase raises a relevant PropertyChanged. Legs call back through
/// DisableOtherLegs and RaiseAllLegsAvailabilityChanged, so that at most one leg is enabled from
/// here and every leg's command states follow the jogging axis. Entering maintenance mode and
/// restarting the controller each require the user to confirm in a MessageBoxManager dialog. The
/// device call runs in the confirm button's action, and a restart also shows a ToastManager hint.
/// </summary>
public class MaintenanceViewModel : ViewModelBase
{
    public MotionBase MotionBase { get; }

    public MessageBoxManager MessageBoxManager
    {
        get => _messageBoxManager;
        set 
        { 
            if (Equals(_messageBoxManager, value)) return;
            _messageBoxManager = value;
            // The commands are cached, so these notifications only make bindings re-read them.
            OnPropertyChanged(nameof(EnterMaintenanceModeCommand));
            OnPropertyChanged(nameof(RestartControllerCommand));
            OnPropertyChanged();
        }
    }
    
    public ToastManager ToastManager
    {
        get => _toastManager;
        set
        {
            if (Equals(_toastManager, value)) return;
            _toastManager = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Filled once in the constructor with one leg per index from 0 to 5.
    /// </summary>
    public ObservableCollection<MaintenanceLegViewModel> Legs { get; } = [];
    private MessageBoxManager _messageBoxManager = MessageBoxManager.Default;
    private ToastManager _toastManager = ToastManager.Default;

    public MaintenanceViewModel(MotionBase motionBase)
    {
        MotionBase = motionBase;
        // Each leg reads motionBase.Actuators[i], so the motion base must expose at least six
        // actuators.
        for (int i = 0; i < 6; i++)
            Legs.Add(new MaintenanceLegViewModel(this, motionBase, i));
        // Every later availability refresh depends on this subscription.
        MotionBase.PropertyChanged += MotionBase_PropertyChanged;
    }

    private void MotionBase_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // Any state change resets every leg to disabled locally, with no device call, and then
            // refreshes the restart command and all leg states.
            case nameof(MotionBase.StatusWord):
                foreach (MaintenanceLegViewModel leg in Legs)
                    leg.SyncEnableFromDevice(false);
                OnPropertyChanged(nameof(IsInMaintenance));
                RestartControllerCommand.RaiseCanExecuteChanged();
                RaiseAllLegsAvailabilityChanged();
                break;
            // These flags feed each leg's CanEnable, so every leg is refreshed along with the
            // restart command.
            case nameof(MotionBase.IsConnected):
            case nameof(MotionBase.IsSelfChecking):
            case nameof(MotionBase.IsFrozen):
                RestartControllerCommand.RaiseCanExecuteChanged();
                RaiseAllLegsAvailabilityChanged();
                break;
            case nameof(MotionBase.MaintenanceJoggingAxis):
                RaiseAllLegsAvailabilityChanged();
                break;
        }
    }

    public bool IsInMaintenance => MotionBase.StatusWord == eState.STATE_Maintenance;

    /// <summary>
    /// Setting Enable to false goes through the leg's setter, so each other enabled leg makes its
    /// own SetMaintenanceEnable call.
    /// </summary>
    internal void DisableOtherLegs(int except)
    {
        foreach (MaintenanceLegViewModel leg in Legs)
        {
            if (leg.Index != except && leg.Enable)
                leg.Enable = false;
        }
    }

    internal void RaiseAllLegsAvailabilityChanged()
    {
        foreach (MaintenanceLegViewModel leg in Legs)
            leg.RaiseAvailabilityChanged();
    }

    /// <summary>
    /// Does nothing when no jog is running; otherwise it stops the jog and refreshes every leg.
    /// </summary>
    public void AbortJog()
    {
        if (!MotionBase.IsMaintenanceJogging)
            return;
        MotionBase.MaintenanceJogUp();
        RaiseAllLegsAvailabilityChanged();
    }

    private DelegateCommand? _enterMaintenanceModeCommand;
    private DelegateCommand? _restartControllerCommand;

    /// <summary>
    /// Enabled while connected and not yet in maintenance; ObservesProperty re-evaluates the
    /// predicate when either MotionBase property changes.
    /// </summary>
    public DelegateCommand EnterMaintenanceModeCommand =>
        _enterMaintenanceModeCommand ??= new DelegateCommand(EnterMaintenanceMode, 
                () => MotionBase.IsConnected && !MotionBase.IsInMaintenance)
            .ObservesProperty(() => MotionBase.IsConnected)
            .ObservesProperty(() => MotionBase.IsInMaintenance);

    private void EnterMaintenanceMode()
    {
        // When the current status word does not allow entry, a hint is shown in place of the
        // confirmation.
        if (!MotionBase.IsMaintenanceEntryState(MotionBase.StatusWord))
        {
            ShowMaintenanceEntryStateHint();
            return;
        }

        MessageBoxViewModel confirm = new()
        {
            Title = CurrentPlatform.GetResource?.Invoke("LangResMaintenanceEnterConfirmTitle") as string,
            WarningMessage = CurrentPlatform.GetResource?.Invoke("LangResMaintenanceEnterConfirmMessage") as string
        };
        confirm.ButtonBehaviors.Add(new ButtonBehavior
        {
            ButtonContent = CurrentPlatform.GetResource?.Invoke("LangResCancel") as string,
            ClickAction = () => MessageBoxManager.CloseMessageBox(confirm),
            IsCancel = true
        });
        confirm.ButtonBehaviors.Add(new ButtonBehavior
        {
            ButtonContent = CurrentPlatform.GetResource?.Invoke("LangResEnterMaintenanceMode") as string,
            IsWarning = true,
            ClickAction = () =>
            {
                // The device request is made before the dialog closes; the mode switch itself
                // arrives later as a StatusWord change handled in MotionBase_PropertyChanged.
                MotionBase.EnterMaintenanceMode();
                MessageBoxManager.CloseMessageBox(confirm);
            }
        });
        MessageBoxManager.ShowMessageBox(confirm);
    }

    private void ShowMaintenanceEntryStateHint()
    {
        MessageBoxViewModel hint = new()
        {
            Title = CurrentPlatform.GetResource?.Invoke("LangResMaintenanceEnterConfirmTitle") as string,
            Message = CurrentPlatform.GetResource?.Invoke("LangResMaintenanceEntryStateHint") as string
        };
        hint.ButtonBehaviors.Add(new ButtonBehavior
        {
            ButtonContent = CurrentPlatform.GetResource?.Invoke("LangResOK") as string,
            IsDefault = true,
            ClickAction = () => MessageBoxManager.CloseMessageBox(hint)
        });
        MessageBoxManager.ShowMessageBox(hint);
    }

    /// <summary>
    /// The predicate is not observed automatically; it is re-queried only by the explicit
    /// RaiseCanExecuteChanged calls in MotionBase_PropertyChanged.
    /// </summary>
    public DelegateCommand RestartControllerCommand =>
        _restartControllerCommand ??= new DelegateCommand(RestartController,
                () => MotionBase.CanRestartController);

    private void RestartController()
    {
        MessageBoxViewModel confirm = new()
        {
            Title = CurrentPlatform.GetResource?.Invoke("LangResRestartController") as string,
            WarningMessage = CurrentPlatform.GetResource?.Invoke("LangResMaintenanceRestartConfirmMessage") as string
        };
        confirm.ButtonBehaviors.Add(new ButtonBehavior
        {
            ButtonContent = CurrentPlatform.GetResource?.Invoke("LangResCancel") as string,
            ClickAction = () => MessageBoxManager.CloseMessageBox(confirm),
            IsCancel = true
        });
        confirm.ButtonBehaviors.Add(new ButtonBehavior
        {
            ButtonContent = CurrentPlatform.GetResource?.Invoke("LangResRestartController") as string,
            IsWarning = true,
            ClickAction = () =>
            {
                MotionBase.RestartController();
                MessageBoxManager.CloseMessageBox(confirm);
                // The toast is shown only when the hint resource resolves to a string.
                string? hint = CurrentPlatform.GetResource?.Invoke("LangResMaintenanceRestartHint") as string;
                if (hint != null)
                    ToastManager.Info(hint);
            }
        });
        MessageBoxManager.ShowMessageBox(confirm);
    }
}
