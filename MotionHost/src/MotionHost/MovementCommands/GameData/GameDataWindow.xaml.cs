using System.Windows;
using MahApps.Metro.Controls;
using MotionHost.Modules.GameData.ViewModels;
using MessageBox.Shared;
using MessageBox.WPF;

namespace MotionHost.MovementCommands.GameData;

/// <summary>
/// 游戏数据子窗口。DataContext 切换或窗口关闭时, 把本窗口的 manager 从旧 VM 上卸下来,
/// 避免 VM 继续持有已关闭窗口的 viewer 引用。
/// </summary>
public partial class GameDataWindow : MetroWindow
{
    /// <summary>持有当前 DataContext 的 ViewModel 引用; Null 表示未绑定 / 已切走不再登记</summary>
    private GameDataViewModel? _vm;
    /// <summary>
    /// One manager per window; it is handed to whichever view model is bound and taken back on
    /// rebind or close.
    /// </summary>
    private readonly MessageBoxManager _messageBoxManager = new();
    private readonly MessageBoxViewer _messageBoxViewer = new();

    public GameDataWindow()
    {
        InitializeComponent();
        MessageBoxHost.Content = _messageBoxViewer;
        _messageBoxViewer.Attach(_messageBoxManager);

        // DataContext 'null'→VM / VM1→VM2 / VM→'null' 都走这里
        DataContextChanged += OnDataContextChanged;
        // 窗口关闭时卸下 manager
        Closed += (_, _) => DetachViewModel();
    }

    /// <summary>
    /// 在重新绑定前先把旧 VM 的 manager 卸下来, 再读新 VM 并登记当前 manager
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching first means a view model being replaced never keeps this window's manager.
        DetachViewModel();
        _vm = DataContext as GameDataViewModel;
        if (_vm is null)
        {
            return;
        }

        _vm.MessageBoxManager = _messageBoxManager;
    }

    /// <summary>
    /// 解除对当前 ViewModel 的 manager 绑定: 仅当引用仍指向本窗口时清空, 不误伤已切到新窗口的 manager
    /// 幂等: 重复调用或 _vm 为 null 时直接返回
    /// </summary>
    private void DetachViewModel()
    {
        if (_vm is null)
        {
            return;
        }

        // Another window may have installed its own manager on the same view model since then;
        // that one is left untouched.
        if (ReferenceEquals(_vm.MessageBoxManager, _messageBoxManager))
        {
            _vm.MessageBoxManager = null;
        }

        // Cleared so that a second call, such as Closed following a rebind, does nothing.
        _vm = null;
    }
}
