/*
 * Registers two system-wide Win32 hotkeys, Ctrl+Alt+P and Ctrl+Alt+R, on a caller-supplied window
 * handle and raises HotKeyPressed when that window forwards WM_HOTKEY. TryRegisterAll clears
 * earlier registrations, then stores the handle and per-key success flags. UnregisterAll reads
 * those flags to release only what succeeded. The owning window must pass each WM_HOTKEY wParam to
 * OnWmHotKey.
 */
using System.Runtime.InteropServices;
using MotionHost.ViewModels;
using Serilog;

namespace MotionHost.Desktop.Windows.HotKey;

/// <summary>
/// Win32 RegisterHotKey API 実装の IGlobalHotKeyService
/// アプリ非アクティブ時も動作する全域ショートカットを提供する。
/// </summary>
public sealed class Win32GlobalHotKeyService : IGlobalHotKeyService, IDisposable
{
    /// <summary>
    /// Public so the owning window's WndProc can recognise the message before forwarding it.
    /// </summary>
    public const int WM_HOTKEY = 0x0312;

    /// <summary>
    /// These ids go to RegisterHotKey and come back as the WM_HOTKEY wParam that OnWmHotKey
    /// switches on.
    /// </summary>
    private const int HotKeyIdDescend = 1;
    private const int HotKeyIdRun = 2;

    private const uint MOD_ALT = 0x0001;
    private const uint MOD_CONTROL = 0x0002;

    private const uint VK_R = 0x52;
    private const uint VK_P = 0x50;

    private nint _hwnd;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    #region IGlobalHotKeyService

    public event EventHandler<GlobalHotKey>? HotKeyPressed;

    public bool DescendRegistered { get; private set; }

    public bool RunRegistered { get; private set; }

    public bool TryRegisterAll(nint hwnd)
    {
        // Clearing first lets a repeat call move the keys to a new handle without leaving the old
        // handle's registrations behind.
        UnregisterAll();
        _hwnd = hwnd;

        // A failure is logged with the Win32 error but does not stop the second registration.
        DescendRegistered = RegisterHotKey(hwnd, HotKeyIdDescend, MOD_CONTROL | MOD_ALT, VK_P);
        if (!DescendRegistered)
            Log.Warning(
                "Win32GlobalHotKey register Descend(Ctrl+Alt+P) failed, Win32 error code {Code}",
                Marshal.GetLastWin32Error());

        RunRegistered = RegisterHotKey(hwnd, HotKeyIdRun, MOD_CONTROL | MOD_ALT, VK_R);
        if (!RunRegistered)
            Log.Warning(
                "Win32GlobalHotKey register Run(Ctrl+Alt+R) failed, Win32 error code {Code}",
                Marshal.GetLastWin32Error());

        // True only when both keys registered; the two flags show which one failed.
        return DescendRegistered && RunRegistered;
    }

    public void UnregisterAll()
    {
        // Zero means nothing is registered, so calling before TryRegisterAll or calling twice does
        // nothing.
        if (_hwnd == nint.Zero)
            return;

        if (DescendRegistered)
        {
            UnregisterHotKey(_hwnd, HotKeyIdDescend);
            DescendRegistered = false;
        }

        if (RunRegistered)
        {
            UnregisterHotKey(_hwnd, HotKeyIdRun);
            RunRegistered = false;
        }

        _hwnd = nint.Zero;
    }

    #endregion

    /// <summary>
    /// 親ウィンドウの WndProc から転送される WM_HOTKEY をディスパッチする。
    /// </summary>
    public void OnWmHotKey(nint wParam)
    {
        // Ids other than the two registered ones are ignored.
        switch (wParam.ToInt32())
        {
            case HotKeyIdDescend:
                HotKeyPressed?.Invoke(this, GlobalHotKey.Descend);
                break;
            case HotKeyIdRun:
                HotKeyPressed?.Invoke(this, GlobalHotKey.Run);
                break;
        }
    }

    public void Dispose()
    {
        UnregisterAll();
    }
}
