/*
 * Keeps the list of toasts currently on screen. Show builds a message, adds it on the UI thread,
 * trims the oldest so at most four remain, and starts a timer that later calls Dismiss. Dismiss
 * and Clear go through the same UI dispatch, or run inline when no dispatcher is assigned.
 */
using System.Collections.ObjectModel;
using MotionHost.AppServices.CrossPlatform;

namespace MotionHost.AppServices.Toasts;

/// <summary>
/// 轻提示——非模态消息,几秒后自动消失。
///
/// <para><b>线程</b>:方法可从任意线程调——变更统一投到 UI 线程
/// (<see cref="CurrentPlatform.UIDispatcherInvokeAsync"/>,未装配则在当前线程执行)。</para>
/// </summary>
public sealed class ToastManager
{
    /// <summary>共享实例。</summary>
    public static ToastManager Default { get; } = new();

    /// <summary>当前显示的轻提示(最多 <see cref="MaxVisible"/> 条,旧的先挤掉)。</summary>
    public ObservableCollection<ToastMessage> Toasts { get; } = new();

    /// <summary>同时显示的最大条数。</summary>
    public const int MaxVisible = 4;

    /// <summary>缺省停留时间——够读一行消息,又不至于在你还没看到就走掉。</summary>
    public static readonly TimeSpan DefaultDuration = TimeSpan.FromSeconds(3);

    public ToastMessage Success(string text, TimeSpan? duration = null) => Show(text, ToastLevel.Success, duration);

    public ToastMessage Info(string text, TimeSpan? duration = null) => Show(text, ToastLevel.Info, duration);

    public ToastMessage Warning(string text, TimeSpan? duration = null) => Show(text, ToastLevel.Warning, duration);

    public ToastMessage Error(string text, TimeSpan? duration = null) => Show(text, ToastLevel.Error, duration);

    public ToastMessage Show(string? text, ToastLevel level = ToastLevel.Info, TimeSpan? duration = null)
    {
        var toast = new ToastMessage(text ?? "", level, duration ?? DefaultDuration);
        // Blank or null text still returns a toast object, but that toast is never added to the
        // list and no timer starts.
        if (string.IsNullOrWhiteSpace(text)) return toast;

        // For example, with four toasts shown, adding a fifth removes index 0, which is the
        // oldest.
        OnUi(() =>
                    {
                        Toasts.Add(toast);
                        while (Toasts.Count > MaxVisible) Toasts.RemoveAt(0);
                    });

        // A zero or negative duration keeps the toast until Dismiss or Clear is called. The expiry
        // task is started without being awaited.
        if (toast.Duration > TimeSpan.Zero) _ = ExpireAsync(toast);
        return toast;
    }

    /// <summary>关掉一条(到时间的那条自己会走这里;用户也可以主动点掉)。</summary>
    public void Dismiss(ToastMessage toast) => OnUi(() => Toasts.Remove(toast));

    /// <summary>全部撤掉。</summary>
    public void Clear() => OnUi(Toasts.Clear);

    private async Task ExpireAsync(ToastMessage toast)
    {
        // The continuation may resume on a pool thread, and Dismiss dispatches to the UI thread
        // itself.
        await Task.Delay(toast.Duration).ConfigureAwait(false);
        // If the toast was already removed or pushed out, Remove finds nothing and the call has no
        // effect.
        Dismiss(toast);
    }

    private static void OnUi(Action action)
    {
        var dispatch = CurrentPlatform.UIDispatcherInvokeAsync;
        // Without a dispatcher, the action runs on the caller's thread, which includes the expiry
        // continuation.
        if (dispatch != null) dispatch(action);
        else action();
    }
}

/// <summary>一条轻提示。</summary>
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
