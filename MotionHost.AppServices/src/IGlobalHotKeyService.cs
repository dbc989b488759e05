namespace MotionHost.AppServices;

/// <summary>
/// 全局热键服务:注册系统级热键,并在按下时触发 <see cref="HotKeyPressed"/>。
/// 不支持的平台使用空实现。
/// </summary>
public interface IGlobalHotKeyService : IDisposable
{
    event EventHandler<GlobalHotKey>? HotKeyPressed;

    /// <summary>Descend 热键是否已注册。诊断用。</summary>
    bool DescendRegistered { get; }

    /// <summary>Run 热键是否已注册。</summary>
    bool RunRegistered { get; }

    /// <summary>注册全部热键;全部登记成功 → true。</summary>
    bool TryRegisterAll(nint hwnd);

    /// <summary>释放前调用。</summary>
    void UnregisterAll();

    /// <summary>消息泵把 WM_HOTKEY 的 WPARAM 递进来。</summary>
    void OnWmHotKey(nint wParam);
}
