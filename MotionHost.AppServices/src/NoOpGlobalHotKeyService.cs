/*
 * Hot-key service that does nothing: it registers no keys, both status flags and TryRegisterAll
 * report false, and HotKeyPressed is never raised.
 */
namespace MotionHost.AppServices;

/// <summary>
/// 全局热键服务的空实现——不注册任何系统级热键。
/// </summary>
public sealed class NoOpGlobalHotKeyService : IGlobalHotKeyService
{
    public event EventHandler<GlobalHotKey>? HotKeyPressed;

    public bool DescendRegistered => false;

    public bool RunRegistered => false;

    public bool TryRegisterAll(nint hwnd) => false;

    public void UnregisterAll()
    {
    }

    public void OnWmHotKey(nint wParam)
    {
    }

    public void Dispose()
    {
    }
}
