/*
 * Builds the view from its XAML. The code-behind adds nothing beyond InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using MotionHost.Modules.Joystick.ViewModels;
using Point = System.Windows.Point;

namespace MotionHost.MovementCommands;

/// <summary>
/// P2PView.xaml 的交互逻辑
/// </summary>
public partial class P2PView : UserControl
{
    public P2PView()
    {
        InitializeComponent();
    }
}
