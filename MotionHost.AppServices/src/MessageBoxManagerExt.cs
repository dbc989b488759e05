/*
 * Adds two one-button helpers to MessageBoxManager. Each builds a view model with a title and
 * either a plain or a warning message, and attaches a single default OK button that closes that
 * same box. It then shows the box and returns the view model to the caller.
 */
using MessageBox.Shared;
using MotionHost.AppServices.CrossPlatform;

namespace MotionHost.AppServices
{
    public static class MessageBoxManagerExt
    {
        public static MessageBoxViewModel ShowOkMessage(this MessageBoxManager messageBoxManager, string message, string? title = null)
        {
            var vm = new MessageBoxViewModel
            {
                Title = title,
                Message = message,
            };

            // The OK label comes from the resource slot. If no lookup is assigned, or the key's
            // value is not a string, ButtonContent stays null.
            vm.ButtonBehaviors.Add(new()
            {
                ButtonContent = CurrentPlatform.GetResource?.Invoke("LangResOK") as string,
                IsDefault = true,
                ClickAction = () => messageBoxManager.CloseMessageBox(vm),
            });
            
            messageBoxManager.ShowMessageBox(vm);
            return vm;
        }

        public static MessageBoxViewModel ShowWarningMessage(this MessageBoxManager messageBoxManager, string warningMessage, string? title = null)
        {
            var vm = new MessageBoxViewModel
            {
                Title = title,
                WarningMessage = warningMessage,
            };

            vm.ButtonBehaviors.Add(new()
            {
                ButtonContent = CurrentPlatform.GetResource?.Invoke("LangResOK") as string,
                IsDefault = true,
                ClickAction = () => messageBoxManager.CloseMessageBox(vm),
            });
            
            messageBoxManager.ShowMessageBox(vm);
            return vm;
        }
    }
}
