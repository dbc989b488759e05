/*
 * Bindable menu entry whose header text is computed from a provider on every read, so refreshing
 * it only needs RaiseHeaderChanged. Provider and command are required in the object initializer;
 * order and the separator flag are optional and fixed after creation, and only visibility can
 * change later.
 */
using System.Windows.Input;
using MotionHost.Core;

namespace MotionHost.ViewModels;

/// <summary>
/// Make this class public so that it can be used in the data templates.
/// </summary>
public class ToolMenuItem : ViewModelBase
{
    private readonly Func<string> headerProvider;
    private readonly ICommand? command;
    private readonly int displayOrder;
    private readonly bool isSeparator;
    private bool isVisible = true;

    public required Func<string> HeaderProvider
    {
        get => headerProvider;
        init
        {
            if (object.Equals(headerProvider, value))
                return;

            headerProvider = value;
            OnPropertyChanged(nameof(Header));
            OnPropertyChanged(nameof(HeaderProvider));
        }
    }

    /// <summary>
    /// Calls the provider on each read, so it returns whatever the provider yields now rather than
    /// a stored string.
    /// </summary>
    public string Header => HeaderProvider();

    /// <summary>
    /// 请求绑定重新读取 <see cref="Header"/>。
    /// </summary>
    public void RaiseHeaderChanged() => OnPropertyChanged(nameof(Header));

    public required ICommand? Command
    {
        get => command;
        init
        {
            if (object.Equals(command, value))
                return;

            command = value;
            OnPropertyChanged(nameof(Command));
        }
    }

    /// <summary>Ascending. Used to sort menu items for stable display order.</summary>
    public int DisplayOrder
    {
        get => displayOrder;
        init
        {
            if (displayOrder == value)
                return;

            displayOrder = value;
            OnPropertyChanged(nameof(DisplayOrder));
        }
    }

    /// <summary>
    /// A separator still has to be given HeaderProvider and Command because both are required,
    /// though Command may be null.
    /// </summary>
    public bool IsSeparator
    {
        get => isSeparator;
        init
        {
            if (isSeparator == value)
                return;

            isSeparator = value;
            OnPropertyChanged(nameof(IsSeparator));
        }
    }

    /// <summary>
    /// The only property that can change after creation; it starts true and notifies only when the
    /// value actually differs.
    /// </summary>
    public bool IsVisible
    {
        get => isVisible;
        set
        {
            if (isVisible == value)
                return;

            isVisible = value;
            OnPropertyChanged(nameof(IsVisible));
        }
    }
}
