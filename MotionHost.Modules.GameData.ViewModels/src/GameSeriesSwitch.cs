/*
 * Holds one selectable plot channel: a localized title, an on/off flag, a selector that reads the
 * channel's value from a game source, and the line series borrowed from the pool while the channel
 * is on. Each property raises a change notification only when its value actually changes.
 */
using System;
using MotionHost.Core;
using OxyPlot.Series;

namespace MotionHost.Modules.GameData.ViewModels;

public class GameSeriesSwitch : ViewModelBase
{
    public GameSeriesSwitch(Func<GameSourceBase, float> getValue)
    {
        _title = string.Empty;
        _getValue = getValue;
    }

    private string _title;

    public string Title
    {
        get => _title;
        set
        {
            if (string.Equals(_title, value, StringComparison.Ordinal)) return;
            _title = value;
            OnPropertyChanged();
        }
    }

    private bool _isOn;

    public bool IsOn
    {
        get => _isOn;
        set
        {
            if (_isOn == value) return;
            _isOn = value;
            OnPropertyChanged();
        }
    }

    private Func<GameSourceBase, float> _getValue;

    public Func<GameSourceBase, float> GetValue
    {
        get => _getValue;
        set
        {
            if (Equals(_getValue, value)) return;
            _getValue = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Null while the switch is off; the plotting view model sets and clears it.
    /// </summary>
    private LineSeries _lineSeries;

    public LineSeries LineSeries
    {
        get => _lineSeries;
        set
        {
            if (Equals(_lineSeries, value)) return;
            _lineSeries = value;
            OnPropertyChanged();
        }
    }
}
