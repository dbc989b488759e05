using System.Windows;
using System.Windows.Controls;
using MotionHost.ViewModels;
using MotionHost.ViewModels.MovementCommands;
using Prism.Ioc;

namespace MotionHost.MovementCommands;

/// <summary>
/// MovementCommandsView.xaml 的交互逻辑
/// </summary>
public partial class MovementCommandsView : UserControl
{
    /// <summary>
    /// Prism resolves the view model during InitializeComponent, so that time is counted here.
    /// </summary>
    public MovementCommandsView()
    {
        // 计量 InitializeComponent 的耗时(含 VM 解析 + 卡片 XAML)。
        StartupTimer.Measure("  ├ MovementCommandsView ctor (含 VM 解析 + 卡片 XAML)", InitializeComponent);
    }
}
