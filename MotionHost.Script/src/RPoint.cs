/*
 * A mutable 2-D point with change notification for data binding. Setting X or Y to a different
 * value raises PropertyChanged for the coordinate and for ToolTipString, which shows both to two
 * decimals. Setting Index notifies only Index. GetClone copies X and Y, leaving Index at 0.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace MotionHost.Script;

public class RPoint : INotifyPropertyChanged
{
    private int _index;

    public RPoint(double x, double y)
    {
        X = x;
        Y = y;
    }

    public RPoint()
    {
    }

    public int Index
    {
        get => _index;
        set
        {
            if (_index == value) return;
            _index = value;
            OnPropertyChanged(nameof(Index));
        }
    }

    private double _x;

    public double X
    {
        get => _x;
        set
        {
            if (_x == value) return;
            // SetField raises a notification named X, and X is raised again two lines below, so
            // each change yields X, ToolTipString, X.
            SetField(ref _x, value);
            OnPropertyChanged(nameof(ToolTipString));
            OnPropertyChanged(nameof(X));
        }
    }

    private double _y;

    public double Y
    {
        get => _y;
        set
        {
            if (_y == value) return;
            SetField(ref _y, value);
            OnPropertyChanged(nameof(ToolTipString));
            OnPropertyChanged(nameof(Y));
        }
    }

    public RPoint GetClone()
    {
        return new RPoint(X, Y);
    }

    #region Events

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>
    /// Excluded from JSON; it is rebuilt from X and Y on every read.
    /// </summary>
    [JsonIgnore]
    public string ToolTipString => $"X:{X:F2} , Y:{Y:F2}";

    #endregion

    #region 方法

    public override string ToString()
    {
        return $"RPoint:{X:F4},{Y:F4}";
    }
    #endregion
}
