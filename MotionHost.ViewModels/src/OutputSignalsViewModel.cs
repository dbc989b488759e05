/*
 * Holds one output signal's display title, on/off state and OutputSignals value for binding. Each
 * setter raises a change notification only when the value actually differs, and Title uses an
 * ordinal comparison.
 */
using MotionHost.Core;
using MotionHost.ViewModels.Settings;

namespace MotionHost.ViewModels;

public class OutputSignalsViewModel : ViewModelBase
{
    private string _title;
    private bool _isOn;
    private OutputSignals _signal;

    public string Title
    {
        get => _title;
        set
        {
            if (string.Equals(_title, value, StringComparison.Ordinal))
            {
                return;
            }
            _title = value;
            OnPropertyChanged();
        }
    }

    public bool IsOn
    {
        get => _isOn;
        set
        {
            if (_isOn == value)
            {
                return;
            }
            _isOn = value;
            OnPropertyChanged();
        }
    }

    public OutputSignals Signal
    {
        get => _signal;
        set
        {
            if (_signal == value)
            {
                return;
            }
            _signal = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Assigns through the setters rather than the fields, so the initial values go through the
    /// same change checks and notifications.
    /// </summary>
    public OutputSignalsViewModel(string title, bool isOn, OutputSignals signal)
    {
        Title = title;
        IsOn = isOn;
        Signal = signal;
    }
}
