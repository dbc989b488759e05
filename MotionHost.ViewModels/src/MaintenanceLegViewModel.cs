/*
 * Handles one actuator leg in maintenance mode for a fixed index, and calls back into the parent
 * MaintenanceViewModel to keep legs exclusive and to refresh availability. Enabling a leg first
 * disables the other legs, then asks MotionBase. Only a successful device call updates the local
 * state. The jog commands start a jog on this axis at Velocity with sign +1 or -1, and
 * JogUpCommand stops it. CanEnable and CanJog are computed from MotionBase state, and
 * RaiseAvailabilityChanged re-announces them together with the command states.
 */
using Prism.Commands;
using MotionHost.Core;
using MotionHost.Core.Enums;

namespace MotionHost.ViewModels;

public class MaintenanceLegViewModel : ViewModelBase
{
    private readonly MaintenanceViewModel _parent;
    private bool _enable;
    private float _velocity = 1.0f;

    public MotionBase MotionBase { get; }
    public int Index { get; }
    public int DisplayIndex => Index + 1;
    public Actuator Actuator { get; }

    public MaintenanceLegViewModel(MaintenanceViewModel parent, MotionBase motionBase, int index)
    {
        _parent = parent;
        MotionBase = motionBase;
        Index = index;
        Actuator = motionBase.Actuators[index];
    }

    public bool Enable
    {
        get => _enable;
        set
        {
            if (_enable == value) return;

            if (value)
                _parent.DisableOtherLegs(Index);

            bool success = MotionBase.SetMaintenanceEnable(Index, value);
            if (!success)
            {
                // On failure the field is unchanged, and re-raising Enable makes a bound toggle
                // snap back to the old value.
                OnPropertyChanged(nameof(Enable));
                return;
            }

            _enable = value;
            OnPropertyChanged(nameof(CanJog));
            OnPropertyChanged(nameof(PositiveDownCommand));
            OnPropertyChanged(nameof(NegativeDownCommand));
            OnPropertyChanged();
            RaiseAvailabilityChanged();
        }
    }

    /// <summary>
    /// Updates the local state from device-side changes without calling SetMaintenanceEnable again.
    /// </summary>
    internal void SyncEnableFromDevice(bool value)
    {
        if (_enable == value)
            return;
        _enable = value;
        OnPropertyChanged(nameof(Enable));
        RaiseAvailabilityChanged();
    }

    public float Velocity
    {
        get => _velocity;
        set
        {
            if (_velocity == value) return;
            SetField(ref _velocity, value);
            OnPropertyChanged(nameof(PositiveDownCommand));
            OnPropertyChanged(nameof(NegativeDownCommand));
        }
    }

    public bool CanEditVelocity => !IsJogging;

    /// <summary>
    /// MaintenanceJoggingAxis holds the index of the jogging leg; CanJog treats a negative value as
    /// no jog running.
    /// </summary>
    public bool IsJogging => MotionBase.MaintenanceJoggingAxis == Index;

    private DelegateCommand? _positiveDownCommand;
    public DelegateCommand PositiveDownCommand => _positiveDownCommand ??= new DelegateCommand(
        () => JogDown(1),
        () => CanJog);

    private DelegateCommand? _negativeDownCommand;
    public DelegateCommand NegativeDownCommand => _negativeDownCommand ??= new DelegateCommand(
        () => JogDown(-1),
        () => CanJog);

    private DelegateCommand? _jogUpCommand;
    public DelegateCommand JogUpCommand => _jogUpCommand ??= new DelegateCommand(AbortJog);

    private void JogDown(int sign)
    {
        if (!MotionBase.MaintenanceJogDown(Index, sign, Velocity))
            return;
        // After a jog starts, every leg is refreshed, because the other legs' CanJog depends on
        // the jogging axis.
        _parent.RaiseAllLegsAvailabilityChanged();
    }

    public void AbortJog()
    {
        if (!MotionBase.IsMaintenanceJogging)
            return;
        MotionBase.MaintenanceJogUp();
        _parent.RaiseAllLegsAvailabilityChanged();
    }

    public bool CanEnable =>
        MotionBase is { IsConnected: true, IsSelfChecking: false, IsFrozen: false }
        && MotionBase.StatusWord == eState.STATE_Maintenance;

    /// <summary>
    /// If axis 2 is jogging, leg 2 can still jog but leg 0 cannot; with -1, any enabled leg in
    /// maintenance state can jog.
    /// </summary>
    public bool CanJog =>
        CanEnable
        && Enable
        && (MotionBase.MaintenanceJoggingAxis < 0 || MotionBase.MaintenanceJoggingAxis == Index);

    internal void RaiseAvailabilityChanged()
    {
        PositiveDownCommand.RaiseCanExecuteChanged();
        NegativeDownCommand.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(CanEnable));
        OnPropertyChanged(nameof(CanJog));
        OnPropertyChanged(nameof(IsJogging));
        OnPropertyChanged(nameof(CanEditVelocity));
    }
}
