/*
 * Severity a toast carries; ToastManager has one shortcut method per level.
 */
namespace MotionHost.ViewModels.Toasts;

public enum ToastLevel
{
    Info,
    Success,
    Warning,
    Error,
}
