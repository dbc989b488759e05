/*
 * Builds the view from its XAML, and the code-behind adds no other behaviour.
 */
using System.Windows.Controls;

namespace MotionHost.MovementCommands;

/// <summary>
/// ReversingSequenceView.xaml 的交互逻辑
/// </summary>
public partial class ReversingSequenceView : UserControl
{
    public ReversingSequenceView()
    {
        InitializeComponent();
    }
}
