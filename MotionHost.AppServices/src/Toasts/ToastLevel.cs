/*
 * Severity levels a toast can carry, from plain information to error.
 */
namespace MotionHost.AppServices.Toasts;

/// <summary>轻提示的级别。</summary>
public enum ToastLevel
{
    Info,

    Success,

    Warning,

    Error
}
