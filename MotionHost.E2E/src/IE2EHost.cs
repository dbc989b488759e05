/*
 * Defines what an end-to-end scenario needs from the running host: idle waits, dialogs, shutdown,
 * a read-only view of the shell's layout and panes, language switching, and windows that the
 * scenario closes by disposing them.
 */
using MotionHost.ViewModels;

namespace MotionHost.E2E;

/// <summary>
/// 验收执行器对宿主程序的要求: 等界面空闲、退出进程、对话框、壳的装配信息、开窗与切换语言。
/// WPF 程序由 WpfE2EHost 实装。
/// </summary>
public interface IE2EHost
{
    /// <summary>等到界面装配完毕、调度器空闲。</summary>
    Task YieldToIdleAsync();

    /// <summary>确定/取消对话框; 只有「确定」返回 true。</summary>
    Task<bool> ConfirmAsync(string title, string message);

    /// <summary>
    /// Unlike ConfirmAsync it returns no answer; warning marks the message as a warning.
    /// </summary>
    Task ShowMessageAsync(string title, string message, bool warning);

    /// <summary>以 <paramref name="exitCode"/> 结束程序。</summary>
    void Shutdown(int exitCode);

    string ShellName { get; }
    bool IsCustomLayoutShell { get; }
    string MainViewName { get; }
    bool HasThreeDContentRegion { get; }
    /// <summary>
    /// The pane IDs the shell is expected to hold; OpenPaneIds gives those open now.
    /// </summary>
    IReadOnlyCollection<string> ExpectedPaneIds { get; }
    IReadOnlyCollection<string> OpenPaneIds { get; }

    Task<IE2EWindow> OpenSettingsWindowAsync(SettingsWindowViewModel vm);
    Task<IE2EWindow> OpenRealtimePlottingAsync();

    void ChangeLanguage(string lang);
    void LoadDefaultLanguage();
}

/// <summary>场景打开的窗口; 释放即关闭(或隐藏)。</summary>
public interface IE2EWindow : IAsyncDisposable
{
    bool IsVisible { get; }
}
