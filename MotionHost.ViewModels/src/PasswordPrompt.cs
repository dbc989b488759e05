/*
 * Shows a modal password dialog and returns how it was closed. The view and its
 * PasswordInputViewModel are resolved from the container and joined through the platform's
 * data-context hook. They are then placed inside a message box with Cancel and OK buttons, and the
 * method waits until the box closes and returns its Result. A correct password runs okAction
 * before closing, while a wrong one locks the dialog briefly and then shows a warning.
 */
using MessageBox.Shared;
using Prism.Ioc;
using ValteNo.CommonModule;

namespace MotionHost.ViewModels;

public static class PasswordPrompt
{
    public static async Task<MessageBoxResults> ShowAsync(
        IContainerProvider container,
        MessageBoxManager messageBoxManager,
        Action okAction,
        Func<string, bool> checkPasswordFunc)
    {
        var content = container.Resolve<object>("PasswordInputView");
        var vm = container.Resolve<PasswordInputViewModel>();
        CrossPlatform.CurrentPlatform.SetDataContext?.Invoke(content, vm);

        var messageBoxViewModel = new MessageBoxViewModel
        {
            Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResTitleAuthentication") as string,
            Message = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResMsgEnterYourPassword") as string,
            IsIndeterminate = true,
            CustomizeContent = content,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        };

        // Cancel is added first and OK second, and the wrong-password branch reaches them by
        // position, so ButtonBehaviors[0] must stay Cancel and [1] OK.
        messageBoxViewModel.ButtonBehaviors.Add(new ButtonBehavior
        {
            ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResCancel") as string,
            IsCancel = true,
            ClickAction = () =>
            {
                messageBoxViewModel.Result = MessageBoxResults.Cancel;
                messageBoxManager.CloseMessageBox(messageBoxViewModel);
            }
        });

        messageBoxViewModel.ButtonBehaviors.Add(new ButtonBehavior
        {
            ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResOK") as string,
            IsDefault = true,
            ClickAction = async () =>
            {
                // checkPasswordFunc decides validity; okAction runs before the box closes, so the
                // caller's action runs while the dialog is still shown.
                if (checkPasswordFunc(vm.Password))
                {
                    messageBoxViewModel.Result = MessageBoxResults.Yes;
                    okAction();

                    await messageBoxManager.CloseMessageBox(messageBoxViewModel);
                }
                else
                {
                    // A failed attempt disables the input and both buttons and shows the progress
                    // indicator for 3000 ms. After that everything is re-enabled and the warning
                    // text appears.
                    vm.IsEnabled = false;
                    messageBoxViewModel.ButtonBehaviors[0].CanExecute = false;
                    messageBoxViewModel.ButtonBehaviors[1].CanExecute = false;
                    messageBoxViewModel.IsProgressVisible = true;
                    await Task.Delay(3000);
                    vm.IsEnabled = true;
                    messageBoxViewModel.ButtonBehaviors[0].CanExecute = true;
                    messageBoxViewModel.ButtonBehaviors[1].CanExecute = true;
                    messageBoxViewModel.IsProgressVisible = false;
                    messageBoxViewModel.WarningMessage = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResWrongPassword") as string;
                }
            }
        });

        // The show call is not awaited; the method instead waits on WaitUntilClosed below, after
        // the typing handler is attached.
        messageBoxManager.ShowMessageBox(messageBoxViewModel).Forget();

        void OnVmOnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(PasswordInputViewModel.Password))
            {
                // Typing a new password clears the warning left by the previous failed attempt.
                messageBoxViewModel.WarningMessage = string.Empty;
            }
        }

        vm.PropertyChanged += OnVmOnPropertyChanged;

        await messageBoxViewModel.WaitUntilClosed();

        vm.PropertyChanged -= OnVmOnPropertyChanged;

        return messageBoxViewModel.Result;
    }
}
