/*
 * Extension helpers that build a message box view model with one default OK button, show it
 * through the manager and return it so the caller keeps a handle to it. One fills Message, the
 * other WarningMessage; otherwise they match.
 */
using MessageBox.Shared;

namespace MotionHost.ViewModels;

public static class MessageBoxManagerExt
{
    public static MessageBoxViewModel ShowOkMessage(this MessageBoxManager messageBoxManager, string message, string? title = null)
    {
        var messageBoxViewModel = new MessageBoxViewModel
        {
            Title = title,
            Message = message,
        };
        // The OK caption comes from the resource lookup and is null when no lookup is set or the
        // value is not a string; clicking closes this same box through the manager that showed it.
        messageBoxViewModel.ButtonBehaviors.Add(new ButtonBehavior()
        {
            ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResOK") as string,
            IsDefault = true,
            ClickAction = () => messageBoxManager.CloseMessageBox(messageBoxViewModel),
        });
        messageBoxManager.ShowMessageBox(messageBoxViewModel);
        return messageBoxViewModel;
    }

    public static MessageBoxViewModel ShowWarningMessage(this MessageBoxManager messageBoxManager, string warningMessage, string? title = null)
    {
        var messageBoxViewModel = new MessageBoxViewModel
        {
            Title = title,
            WarningMessage = warningMessage,
        };
        messageBoxViewModel.ButtonBehaviors.Add(new ButtonBehavior()
        {
            ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResOK") as string,
            IsDefault = true,
            ClickAction = () => messageBoxManager.CloseMessageBox(messageBoxViewModel),
        });
        messageBoxManager.ShowMessageBox(messageBoxViewModel);
        return messageBoxViewModel;
    }
}
