/*
 * Holds static delegate slots that each platform shell assigns. Through these slots, shared code
 * can reach localized resources, the UI thread, file and folder dialogs, the clipboard, language
 * switching and similar services without referencing a UI framework. Every slot starts null, so
 * each caller must check a slot before invoking it, and decide what to do when it is missing.
 */
namespace MotionHost.AppServices.CrossPlatform;

/// <summary>
/// 平台能力槽位,由各端外壳装配。未装配的槽位为 null,调用方各自处理"能力缺失"。
/// </summary>
public static class CurrentPlatform
{
    /// <summary>按资源 Key 取本地化字符串。</summary>
    public static Func<string, object?>? GetResource;

    /// <summary>在 UI 线程上执行(同步)。</summary>
    public static Action<Action>? UIDispatcherInvoke;

    /// <summary>投递到 UI 线程执行(异步)。</summary>
    public static Action<Action>? UIDispatcherInvokeAsync;

    // 已进入应用关停流程。IHost 只关闭托管生命周期，不能结束原生窗口事件泵；
    // 因此入口层负责声明完成并显式退出，后台工作据此停止继续投递 UI 任务。
    public static volatile bool IsShuttingDown;

    public static Func<IOpenFileDialog>? CreateOpenFileDialog;

    public static Func<IOpenFolderDialog>? CreateOpenFolderDialog;

    public static Func<ISaveFileDialog>? CreateSaveFileDialog;

    public static Action? OnFrameUpdate;


    public static Func<string>? GetDeviceId;

    public static Action<string>? SetClipboardText;

    public static Action<string>? ChangeLanguage;

    public static Action<object, object>? SetDataContext;

    public static Action<object?, string>? ShowScriptViewer;
}
