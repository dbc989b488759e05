/*
 * Holds the state of one switchable chart curve: a display title, an on/off flag, a function that
 * picks a float from a MotionBase, and the LineSeries it belongs to. Each setter raises
 * PropertyChanged only when the new value differs.
 */
using System;
using MotionHost.Core;
using OxyPlot.Series;

namespace MotionHost.ViewModels.Tools;

public class SeriesSwitch : ViewModelBase
{
    private string _title;
    private bool _isOn;
    private Func<MotionBase, float> _getValue;
    private LineSeries _lineSeries;

    /// <summary>
    /// Title starts empty and IsOn false, while LineSeries stays null until assigned.
    /// </summary>
    public SeriesSwitch(Func<MotionBase, float> getValue)
    {
        _title = string.Empty;
        _getValue = getValue;
    }
    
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
            OnPropertyChanged(nameof(Title));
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
            OnPropertyChanged(nameof(IsOn));
        }
    }

    public Func<MotionBase, float> GetValue
    {
        get => _getValue;
        set
        {
            // Delegates compare by Equals, so a new delegate for the same method and target counts
            // as unchanged.
            if (Equals(_getValue, value))
            {
                return;
            }

            _getValue = value;
            OnPropertyChanged(nameof(GetValue));
        }
    }

    public LineSeries LineSeries
    {
        get => _lineSeries;
        set
        {
            if (Equals(_lineSeries, value))
            {
                return;
            }

            _lineSeries = value;
            OnPropertyChanged(nameof(LineSeries));
        }
    }
}
