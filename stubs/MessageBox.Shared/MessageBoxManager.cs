// Stands in for the MessageBox.Shared package here; it is not that package. Written from how MotionHost calls it.
using System.Collections.ObjectModel;

namespace MessageBox.Shared;

/// <summary>
/// Opens and closes message boxes. A viewer (the WPF one attaches to a manager) shows the boxes
/// in <see cref="MessageBoxes"/>; they change on whatever thread the callers use, under
/// <see cref="SyncRoot"/>.
/// </summary>
public class MessageBoxManager
{
    private readonly ObservableCollection<MessageBoxViewModel> _messageBoxes = new();

    public MessageBoxManager()
    {
        MessageBoxes = new ReadOnlyObservableCollection<MessageBoxViewModel>(_messageBoxes);
    }

    /// <summary>The application's manager.</summary>
    public static MessageBoxManager Default { get; } = new();

    /// <summary>The open boxes, oldest first.</summary>
    public ReadOnlyObservableCollection<MessageBoxViewModel> MessageBoxes { get; }

    /// <summary>Held while <see cref="MessageBoxes"/> changes.</summary>
    public object SyncRoot { get; } = new();

    /// <summary>Raised after a box was opened.</summary>
    public event EventHandler<MessageBoxViewModel>? MessageBoxShown;

    /// <summary>Opens the box (once while it is open); the task completes when it is closed.</summary>
    public Task ShowMessageBox(MessageBoxViewModel messageBoxViewModel)
    {
        ArgumentNullException.ThrowIfNull(messageBoxViewModel);
        if (messageBoxViewModel.MarkOpen())
        {
            lock (SyncRoot) _messageBoxes.Add(messageBoxViewModel);
            MessageBoxShown?.Invoke(this, messageBoxViewModel);
        }
        return messageBoxViewModel.WaitUntilClosed();
    }

    /// <summary>Closes the box; closing a closed box does nothing.</summary>
    public Task CloseMessageBox(MessageBoxViewModel messageBoxViewModel)
    {
        ArgumentNullException.ThrowIfNull(messageBoxViewModel);
        lock (SyncRoot) _messageBoxes.Remove(messageBoxViewModel);
        messageBoxViewModel.MarkClosed();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Asks with an OK and a Cancel button; true when OK closed the box, false for Cancel or any
    /// other close.
    /// </summary>
    public async Task<bool> ConfirmAsync(string? message, string? title, string? okText, string? cancelText)
    {
        var box = new MessageBoxViewModel { Title = title, Message = message };
        box.ButtonBehaviors.Add(new ButtonBehavior
        {
            ButtonContent = okText,
            IsDefault = true,
            ClickAction = () =>
            {
                box.Result = MessageBoxResults.OK;
                CloseMessageBox(box);
            },
        });
        box.ButtonBehaviors.Add(new ButtonBehavior
        {
            ButtonContent = cancelText,
            IsCancel = true,
            ClickAction = () =>
            {
                box.Result = MessageBoxResults.Cancel;
                CloseMessageBox(box);
            },
        });
        await ShowMessageBox(box);
        return box.Result == MessageBoxResults.OK;
    }
}
