// Stands in for the MessageBox.Shared package here; it is not that package. Written from how MotionHost calls it.
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MessageBox.Shared;

/// <summary>
/// One button of a message box. Its <see cref="ClickAction"/> does whatever the button does,
/// closing the box included (the caller's action calls CloseMessageBox).
/// </summary>
public class ButtonBehavior : INotifyPropertyChanged
{
    public string? ButtonContent { get; set => SetProperty(ref field, value); }

    public Action? ClickAction { get; set => SetProperty(ref field, value); }

    /// <summary>Clicked by Enter.</summary>
    public bool IsDefault { get; set => SetProperty(ref field, value); }

    /// <summary>Clicked by Escape.</summary>
    public bool IsCancel { get; set => SetProperty(ref field, value); }

    /// <summary>Shown in the warning style.</summary>
    public bool IsWarning { get; set => SetProperty(ref field, value); }

    public bool IsVisible { get; set => SetProperty(ref field, value); } = true;

    /// <summary>Whether the button is enabled; callers switch it while the box is open.</summary>
    public bool CanExecute { get; set => SetProperty(ref field, value); } = true;

    public string? Tooltip { get; set => SetProperty(ref field, value); }

    /// <summary>What a viewer calls when the button is pressed: runs ClickAction if the button is enabled.</summary>
    public void Click()
    {
        if (CanExecute)
            ClickAction?.Invoke();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
