/*
 * Menu entry returned by contributors. The header is fetched from HeaderProvider on every read,
 * and RaiseHeaderChanged makes bindings read it again. IsVisible is the only value that can change
 * after initialization, and it raises a change notification on every set.
 */
using System.Windows.Input;
using MotionHost.Core;

namespace MotionHost.AppServices;

/// <summary>
/// 工具菜单项。贡献者返回它,宿主渲染。
/// </summary>
public class ToolMenuItem : ViewModelBase
{
    public required Func<string> HeaderProvider { get; init; }

    public string Header => HeaderProvider();

    // 语言切换时重新取标题
    public void RaiseHeaderChanged() => OnPropertyChanged(nameof(Header));

    /// <summary>
    /// 是否显示,由宿主按需切换。
    /// </summary>
    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            _isVisible = value;
            OnPropertyChanged(nameof(IsVisible));
        }
    }

    private bool _isVisible = true;

    public int DisplayOrder { get; init; }

    public bool IsSeparator { get; init; }

    public required ICommand Command { get; init; }
}
