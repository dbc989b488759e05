/*
 * Holds the collection of visible toasts that a view can bind to. Show builds the message, adds it
 * through the UI dispatcher, trims the oldest beyond the limit and starts a delay that dismisses
 * it after its duration; Dismiss and Clear go through the same dispatcher.
 */
using System.Collections.ObjectModel;

namespace MotionHost.ViewModels.Toasts;

/// <summary>
/// 应用唯一的浮动提示序列(<see cref="ToastManager.Default"/>),到时自动消失。
/// 集合操作都经 UI 线程分派执行(没有分派器时就地执行)。
/// </summary>
public sealed class ToastManager
{
    /// <summary>全局唯一实例。</summary>
    public static ToastManager Default { get; } = new();

    /// <summary>未指定时长时的默认显示时长。</summary>
    public static readonly TimeSpan DefaultDuration = TimeSpan.FromSeconds(3);

    /// <summary>同时显示的最大条数, 超出时移除最早的。</summary>
    public const int MaxVisible = 4;

    public ObservableCollection<ToastMessage> Toasts { get; } = new();

    public ToastMessage Success(string text, TimeSpan? duration = null) => Show(text, ToastLevel.Success, duration);
    public ToastMessage Info(string text, TimeSpan? duration = null) => Show(text, ToastLevel.Info, duration);
    public ToastMessage Warning(string text, TimeSpan? duration = null) => Show(text, ToastLevel.Warning, duration);
    public ToastMessage Error(string text, TimeSpan? duration = null) => Show(text, ToastLevel.Error, duration);

    public ToastMessage Show(string? text, ToastLevel level = ToastLevel.Info, TimeSpan? duration = null)
    {
        var toast = new ToastMessage(text ?? "", level, duration ?? DefaultDuration);
        // Blank text still returns a toast, but it is never added or timed, so dismissing it later
        // does nothing.
        if (string.IsNullOrWhiteSpace(text))
            return toast; // 空白无意义,静默忽略

        OnUi(() =>
        {
            Toasts.Add(toast);
            // Example: with four shown, adding a fifth removes index 0, the oldest one.
            while (Toasts.Count > MaxVisible)
                Toasts.RemoveAt(0);
        });

        // A zero or negative duration keeps the toast until Dismiss or Clear removes it.
        if (toast.Duration > TimeSpan.Zero)
            ExpireAsync(toast);
        return toast;
    }

    /// <summary>将一条提示从堆叠中提前撤掉。</summary>
    public void Dismiss(ToastMessage toast) => OnUi(() => Toasts.Remove(toast));

    public void Clear() => OnUi(Toasts.Clear);

    private async Task ExpireAsync(ToastMessage toast)
    {
        // Resuming off the UI thread is acceptable because Dismiss dispatches the removal itself.
        await Task.Delay(toast.Duration).ConfigureAwait(false);
        Dismiss(toast);
    }

    private static void OnUi(Action action)
    {
        var a = CrossPlatform.CurrentPlatform.UIDispatcherInvokeAsync;
        if (a != null) a(action); else action();
    }
}
