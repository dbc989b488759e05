using System.Windows.Controls;

namespace MotionHost.CustomLayout;

/// <summary>
/// Interaction logic for ScrollingStatusPaneView.xaml
/// </summary>
public partial class ScrollingStatusPaneView : UserControl
{
    public ScrollingStatusPaneView()
    {
        // Loads the markup that belongs to this view.
        InitializeComponent();
    }
}
