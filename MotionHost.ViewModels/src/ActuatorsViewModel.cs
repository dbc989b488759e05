/*
 * Exposes the shared MotionBase to the actuator view, plus two bindable toggles. Speed visibility
 * starts from the persisted MainSettings value, and IsActive starts true.
 */
using MotionHost.Core;
using MotionHost.ViewModels.Settings;

using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace MotionHost.ViewModels;

public class ActuatorsViewModel : ViewModelBase
{
    #region Constructor

    public ActuatorsViewModel(MotionBase motionBase)
    {
        MotionBase = motionBase;
    }

    /// <summary>
    /// Read from MainSettings.Default once per instance, when the object is constructed.
    /// </summary>
    private bool _isSpeedVisible = MainSettings.Default.IsActuatorSpeedVisible;

    #endregion

    public MotionBase MotionBase { get; }

    private bool _isActive = true;

    public bool IsActive
    {
        get => _isActive;
        set
        {
            // Equal values return early, so no change notification is raised.
            if (_isActive == value)
                return;

            SetField(ref _isActive, value);
            OnPropertyChanged(nameof(IsActive));
        }
    }

    public bool IsSpeedVisible
    {
        get => _isSpeedVisible;
        set
        {
            if (_isSpeedVisible == value)
                return;

            SetField(ref _isSpeedVisible, value);
            OnPropertyChanged(nameof(IsSpeedVisible));
        }
    }
}
