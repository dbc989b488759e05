/*
 * Static hooks a UI layer assigns so view models can reach resources, the UI thread, dialogs, the
 * clipboard and views without referencing a UI toolkit. Apart from IsShuttingDown, every member is
 * a nullable delegate, so callers invoke it through ?. or a null check and must cope when it is
 * unset.
 */
using MotionHost.ViewModels.Tools;

namespace MotionHost.ViewModels.CrossPlatform;

public static class CurrentPlatform
{
    public static Func<string, object?>? GetResource;
    public static Action<Action>? UIDispatcherInvoke;
    /// <summary>
    /// ToastManager uses this asynchronous variant and runs the action inline when it is null.
    /// </summary>
    public static Action<Action>? UIDispatcherInvokeAsync;
    /// <summary>
    /// Set once the application is shutting down; background work then stops queueing UI work.
    /// </summary>
    public static volatile bool IsShuttingDown;
    public static Func<IOpenFileDialog>? CreateOpenFileDialog;
    public static Func<IOpenFolderDialog>? CreateOpenFolderDialog;
    public static Func<ISaveFileDialog>? CreateSaveFileDialog;
    public static Action? OnFrameUpdate;
    public static Func<string>? GetDeviceId;
    public static Action<string>? SetClipboardText;
    public static Action<string>? ChangeLanguage;
    public static Action<object, object>? SetDataContext;
    public static Action<ScriptViewerViewModel, string>? ShowScriptViewer;
}
