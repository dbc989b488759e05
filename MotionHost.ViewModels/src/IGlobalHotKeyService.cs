namespace MotionHost.ViewModels;

public enum GlobalHotKey
{
    Descend,
    Run,
}

/// <summary>
/// Platform-agnostic global hot key service.
/// </summary>
public interface IGlobalHotKeyService : IDisposable
{
    event EventHandler<GlobalHotKey>? HotKeyPressed;

    /// <summary>
    /// Report whether each hot key was actually registered, since registration can fail
    /// individually.
    /// </summary>
    bool DescendRegistered { get; }

    bool RunRegistered { get; }

    /// <summary>
    /// Register global hotkeys bound to a native window handle.
    /// </summary>
    bool TryRegisterAll(nint hwnd);

    void UnregisterAll();

    /// <summary>
    /// Handle a WM_HOTKEY message.
    /// </summary>
    void OnWmHotKey(nint wParam);
}
