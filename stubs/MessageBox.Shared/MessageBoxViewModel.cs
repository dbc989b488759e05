// Stands in for the MessageBox.Shared package here; it is not that package. Written from how MotionHost calls it.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MessageBox.Shared;

/// <summary>
/// A message box: what it shows and its buttons. A <see cref="MessageBoxManager"/> opens it and
/// closes it; <see cref="WaitUntilClosed"/> completes when it is closed.
/// </summary>
public class MessageBoxViewModel : INotifyPropertyChanged
{
    private readonly object _gate = new();
    private TaskCompletionSource _closed = NewClosedSource();
    private bool _isOpen;

    public MessageBoxViewModel()
    {
        // The title-bar close button stays hidden until a caller gives it something to do.
        CloseButtonBehavior = new ButtonBehavior { IsVisible = false };
        CloseButtonBehavior.PropertyChanged += OnCloseButtonPropertyChanged;
    }

    public string? Title { get; set => SetProperty(ref field, value); }

    public string? Message { get; set => SetProperty(ref field, value); }

    /// <summary>Text shown in the warning style.</summary>
    public string? WarningMessage { get; set => SetProperty(ref field, value); }

    /// <summary>The buttons, in order; none unless the caller adds them.</summary>
    public ObservableCollection<ButtonBehavior> ButtonBehaviors { get; set => SetProperty(ref field, value); } = new();

    /// <summary>The title-bar close button; shown once it has a ClickAction.</summary>
    public ButtonBehavior CloseButtonBehavior { get; }

    public bool IsProgressVisible { get; set => SetProperty(ref field, value); }

    public bool IsIndeterminate { get; set => SetProperty(ref field, value); }

    /// <summary>A view (or any object) shown as the box's content.</summary>
    public object? CustomizeContent { get; set => SetProperty(ref field, value); }

    public ScrollBarVisibility HorizontalScrollBarVisibility { get; set => SetProperty(ref field, value); } = ScrollBarVisibility.Auto;

    public ScrollBarVisibility VerticalScrollBarVisibility { get; set => SetProperty(ref field, value); } = ScrollBarVisibility.Auto;

    public HorizontalAlignment HorizontalContentAlignment { get; set => SetProperty(ref field, value); } = HorizontalAlignment.Center;

    public VerticalAlignment VerticalContentAlignment { get; set => SetProperty(ref field, value); } = VerticalAlignment.Center;

    /// <summary>Where the box sits in its host.</summary>
    public HorizontalAlignment HorizontalAlignment { get; set => SetProperty(ref field, value); } = HorizontalAlignment.Center;

    public VerticalAlignment VerticalAlignment { get; set => SetProperty(ref field, value); } = VerticalAlignment.Center;

    /// <summary>Set by the caller's button actions.</summary>
    public MessageBoxResults Result { get; set => SetProperty(ref field, value); }

    /// <summary>
    /// Completes when the box is closed; before it is shown, when it is next closed. Awaiting code
    /// does not run inside the button click that closed the box.
    /// </summary>
    public Task WaitUntilClosed()
    {
        lock (_gate) return _closed.Task;
    }

    // The manager opens and closes the box; a box may be shown again after it was closed.
    internal bool MarkOpen()
    {
        lock (_gate)
        {
            if (_isOpen)
                return false;
            _isOpen = true;
            if (_closed.Task.IsCompleted)
                _closed = NewClosedSource();
            return true;
        }
    }

    internal void MarkClosed()
    {
        TaskCompletionSource closed;
        lock (_gate)
        {
            _isOpen = false;
            closed = _closed;
        }
        closed.TrySetResult();
    }

    private void OnCloseButtonPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ButtonBehavior.ClickAction))
            CloseButtonBehavior.IsVisible = CloseButtonBehavior.ClickAction is not null;
    }

    private static TaskCompletionSource NewClosedSource() => new(TaskCreationOptions.RunContinuationsAsynchronously);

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
