namespace MotionHost.ViewModels;

/// <summary>
/// No-op implementation for platforms that don't support global hot keys.
/// </summary>
public sealed class NoOpGlobalHotKeyService : IGlobalHotKeyService
{
    /// <summary>
    /// Never raised; the event exists only to satisfy the interface.
    /// </summary>
    public event EventHandler<GlobalHotKey>? HotKeyPressed;

    public bool DescendRegistered => false;
    public bool RunRegistered => false;

    /// <summary>
    /// Returning false reports that no hot key was registered, matching DescendRegistered and
    /// RunRegistered.
    /// </summary>
    public bool TryRegisterAll(nint hwnd) => false;
    public void UnregisterAll() { }
    public void OnWmHotKey(nint wParam) { }

    public void Dispose() { }
}
