/*
 * Bindable point with a double X and Y, used where points are edited and serialized to JSON. X and
 * Y setters skip equal values and otherwise notify both the coordinate and ToolTipString, which is
 * left out of JSON. GetClone copies the coordinates only.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace MotionHost.Core.Script;

public class RPoint : INotifyPropertyChanged {
    public int Index {
        get => _index;
        set {
            if (_index == value) return;
            _index = value;
            OnPropertyChanged();
        }
    }

    int _index;

    public double X {
        get => _x;
        set {
            if (_x == value) return;
            // For a change this raises PropertyChanged for X from SetField, then ToolTipString,
            // then X again.
            SetField(ref _x, value);
            OnPropertyChanged(nameof(ToolTipString));
            OnPropertyChanged();
        }
    }

    private double _x;


    public double Y {
        get => _y;
        set {
            if (_y == value) return;
            SetField(ref _y, value);
            OnPropertyChanged(nameof(ToolTipString));
            OnPropertyChanged();
        }
    }


    private double _y;

    public RPoint(double x, double y) {
        // Runs through the setters, but no handlers can be attached yet, so nothing is raised.
        X = x;
        Y = y;
    }

    public RPoint() {
    }

    public RPoint GetClone() {
        // Index is not copied and stays 0, and no event handlers are carried over.
        return new RPoint(X, Y);
    }

    /// <summary>
    /// Two decimals in the current culture, while ToString uses four.
    /// </summary>
    [JsonIgnore]
    public string ToolTipString => $"X:{this.X:F2} , Y:{this.Y:F2}";

    public override string ToString() => $"RPoint:{X:F4},{Y:F4}";

    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null) {
        // Returns false and raises nothing when the value is equal under the type's default
        // comparer.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
