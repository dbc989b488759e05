/*
 * Provides a Prism event carrying an int, plus two view models for the four-axis and six-DOF 3D
 * containers. Each view model exposes turntable and model visibility toggles. On a change, each
 * setter notifies the view, copies the value into MainSettings.Default and saves it. Both view
 * models share the same two settings fields, so a change in one is persisted for both, though an
 * existing instance of the other keeps its own field until rebuilt. Constructors seed the toggles
 * through the setters, which saves the settings whenever the stored value differs from the field's
 * initial value.
 */
using MotionHost.Core;
using Prism.Events;

namespace MotionHost.ViewModels.ThreeD;

/// <summary>
/// The payload is a single int, published and subscribed through Prism's event aggregator.
/// </summary>
public class DeviceTypeChangedEvent : PubSubEvent<int>;

public class FourAxisContainerViewModel : ViewModelBase
{
    private bool _isTurntableVisible;

    public bool IsTurntableVisible
    {
        get => _isTurntableVisible;
        set
        {
            // Skipping equal values keeps repeated assignments from rewriting the settings file.
            if (_isTurntableVisible == value)
            {
                return;
            }
            _isTurntableVisible = value;
            OnPropertyChanged(nameof(IsTurntableVisible));
            Settings.MainSettings.Default.IsTurntableVisible = value;
            Settings.MainSettings.Default.Save();
        }
    }

    /// <summary>
    /// Starts true to match the MainSettings default, so construction with default settings
    /// triggers no save for this toggle.
    /// </summary>
    private bool _isModelVisible = true;

    public bool IsModelVisible
    {
        get => _isModelVisible;
        set
        {
            if (_isModelVisible == value)
            {
                return;
            }
            _isModelVisible = value;
            OnPropertyChanged(nameof(IsModelVisible));
            Settings.MainSettings.Default.IsModelVisible = value;
            Settings.MainSettings.Default.Save();
        }
    }

    public FourAxisContainerViewModel(MotionBase motionBase)
    {
        // Suppose IsTurntableVisible is stored as true: the field starts false, so the setter runs
        // and saves the unchanged value back.
        IsTurntableVisible = Settings.MainSettings.Default.IsTurntableVisible;
        IsModelVisible = Settings.MainSettings.Default.IsModelVisible;
    }
}

public class SixDof3DContainerViewModel : ViewModelBase
{
    private bool _isTurntableVisible;

    public bool IsTurntableVisible
    {
        get => _isTurntableVisible;
        set
        {
            if (_isTurntableVisible == value)
            {
                return;
            }
            _isTurntableVisible = value;
            OnPropertyChanged(nameof(IsTurntableVisible));
            Settings.MainSettings.Default.IsTurntableVisible = value;
            Settings.MainSettings.Default.Save();
        }
    }

    private bool _isModelVisible = true;

    public bool IsModelVisible
    {
        get => _isModelVisible;
        set
        {
            if (_isModelVisible == value)
            {
                return;
            }
            _isModelVisible = value;
            OnPropertyChanged(nameof(IsModelVisible));
            Settings.MainSettings.Default.IsModelVisible = value;
            Settings.MainSettings.Default.Save();
        }
    }

    public SixDof3DContainerViewModel(MotionBase motionBase)
    {
        // As in the four-axis view model, seeding through the setters can trigger one save per
        // toggle that differs from its field's initial value.
        IsTurntableVisible = Settings.MainSettings.Default.IsTurntableVisible;
        IsModelVisible = Settings.MainSettings.Default.IsModelVisible;
    }
}
