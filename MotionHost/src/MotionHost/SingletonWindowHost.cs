using System;
using System.Windows;
using Prism.Ioc;

namespace MotionHost;

/// <summary>
/// 单实例 Window 桥接到 Prism RegionManager 之外 ——
/// <para>
/// 适用：Window 自带 type-specific DataContext（如 SettingsWindow 的 MessageBox / Toast 注入）
/// 不能强套 ContentControl-Region 模式时；重复打开时直接激活已有实例而非新建一份。
/// </para>
/// <para>
/// 主 Window 用 <c>prism:RegionManager.RegionName</c>（推荐），附属对话框 Window 用本 host
/// 两者可共存 —— Prism Regions 是 XAML 附加属性，本类纯 CLR，零交叉。
/// </para>
/// <para>
/// TWindow / TViewModel 显式传而不是反射推断，方便不同 Window 用不同 VM
/// </para>
/// </summary>
internal sealed class SingletonWindowHost<TWindow, TViewModel>
    where TWindow : Window
    where TViewModel : class
{
    /// <summary>
    /// Null means no window is open; it is cleared again when the window closes.
    /// </summary>
    private TWindow? _window;

    /// <summary>
    /// 打开或激活；外层调用方负责 Owner / WindowStartupLocation 等
    /// 一次性参数，host 自己只做单实例锁
    /// </summary>
    public void Show(IContainerProvider container, Action<Window> show)
    {
        if (_window is null)
        {
            // Window and view model both come from the container, and the view model is set before
            // show so bindings are ready on first display.
            _window = container.Resolve<TWindow>();
            _window.DataContext = container.Resolve<TViewModel>();
            // Closed clears the slot, so the next Show builds a new window instead of reusing a
            // closed one.
            _window.Closed += OnClosed;
            show(_window);
            return;
        }

        // 已开：恢复最小化或拉前，避免被遮挡看到的"按钮没反应"
        if (_window.WindowState == WindowState.Minimized)
            _window.WindowState = WindowState.Normal;
        // Activate alone would not bring back a minimized window, hence the state restore above.
        _window.Activate();
    }

    /// <summary>
    /// 主动关闭（不依赖用户点 X）
    /// </summary>
    public void Close() => _window?.Close();

    /// <summary>
    /// Unsubscribes before clearing, so the closed window holds no link back to this host.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e)
    {
        if (_window is not null) _window.Closed -= OnClosed;
        _window = null;
    }
}
