/*
 * Base for bindable objects: setters go through SetField, which writes the field and raises
 * PropertyChanged only when the value differs, with the property name supplied by the compiler.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MotionHost.Core;

/// <summary>
/// 所有可绑定对象的基类: 属性变化通知.
/// </summary>
public class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>值不同时写入并通知, 返回是否写入.</summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>
    /// The name is passed on explicitly, so the event carries the caller's property name rather
    /// than SetProperty.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        => SetField(ref field, value, propertyName);
}
