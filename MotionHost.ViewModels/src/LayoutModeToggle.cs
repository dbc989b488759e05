/*
 * Flips the stored layout-mode flag and saves it. It then shows a one-button message box whose
 * text is looked up from the flag's new value.
 */
using MessageBox.Shared;
using MotionHost.ViewModels.CrossPlatform;
using MotionHost.ViewModels.Settings;

namespace MotionHost.ViewModels
{
    /// <summary>
    /// 切换「自定义布局 / 固定布局」模式。
    /// 翻转 <see cref="MainSettings.UseCustomLayoutMode"/> 并落盘，随后弹一个确认框提示
    /// "已切换到 …，重启后生效"。不做运行时热切换。
    /// </summary>
    public static class LayoutModeToggle
    {
        /// <summary>切换布局模式；调用方无需关心当前值。</summary>
        public static void Toggle()
        {
            MainSettings.Default.UseCustomLayoutMode = !MainSettings.Default.UseCustomLayoutMode;
            MainSettings.Default.Save();

            // The resource key is chosen from the value after the flip. If no lookup is
            // registered, or the lookup returns something other than a string, the message is
            // null.
            string message = CurrentPlatform.GetResource?.Invoke(
                MainSettings.Default.UseCustomLayoutMode
                    ? "LangResSwitchedToCustomLayoutMode"
                    : "LangResSwitchedToFixedLayoutMode") as string;

            var mb = new MessageBoxViewModel
            {
                Message = message,
            };
            string okLabel = CurrentPlatform.GetResource?.Invoke("LangResOK") as string;
            mb.ButtonBehaviors.Add(new ButtonBehavior
            {
                ButtonContent = okLabel,
                IsDefault = true,
                ClickAction = () =>
                {
                    // The lambda captures the same mb instance the button was added to, so
                    // clicking it closes this box.
                    MessageBoxManager.Default.CloseMessageBox(mb);
                }
            });
            MessageBoxManager.Default.ShowMessageBox(mb);
        }
    }
}
