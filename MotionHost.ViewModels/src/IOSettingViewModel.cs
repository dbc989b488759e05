/*
 * Holds one IO signal's display title, on/off state and signal value as a bindable item. Each
 * setter returns early when the new value equals the stored one and otherwise stores it and raises
 * a change notification carrying the property's name.
 */
using MotionHost.Core;
using MotionHost.ViewModels.Settings;

namespace MotionHost.ViewModels;

/// <summary>
/// 表示一个IO信号的设置项，包括信号名称和状态（开/关）。
/// </summary>
public class IOSettingViewModel : ViewModelBase
{
    /// <summary>
    /// Values go through the property setters, so each differing value raises its change
    /// notification during construction.
    /// </summary>
    public IOSettingViewModel(string title, bool isOn, IOSignals signal)
    {
        Title = title;
        IsOn = isOn;
        Signal = signal;
    }

    private string _title;

    /// <summary>
    /// IO信号的标题或名称。
    /// </summary>
    public string Title
    {
        get => _title;
        set
        {
            // Ordinal comparison is case-sensitive, so a title that differs only in letter case
            // still counts as a change.
            if (string.Equals(_title, value, StringComparison.Ordinal))
                return;
            _title = value;
            OnPropertyChanged(nameof(Title));
        }
    }

    private bool _isOn;

    /// <summary>
    /// IO信号的状态，true表示开，false表示关。
    /// </summary>
    public bool IsOn
    {
        get => _isOn;
        set
        {
            if (_isOn == value)
                return;
            _isOn = value;
            OnPropertyChanged(nameof(IsOn));
        }
    }

    private IOSignals _signal;

    /// <summary>
    /// IO信号的枚举值。
    /// </summary>
    public IOSignals Signal
    {
        get => _signal;
        set
        {
            if (_signal == value)
                return;
            _signal = value;
            OnPropertyChanged(nameof(Signal));
        }
    }
}
