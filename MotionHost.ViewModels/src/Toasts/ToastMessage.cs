/*
 * Immutable text, level and display time of one toast; ToastManager reads Duration to schedule its
 * removal.
 */
namespace MotionHost.ViewModels.Toasts;

public sealed class ToastMessage
{
    public ToastMessage(string text, ToastLevel level, TimeSpan duration)
    {
        Text = text;
        Level = level;
        Duration = duration;
    }

    public string Text { get; }

    public ToastLevel Level { get; }

    public TimeSpan Duration { get; }
}
