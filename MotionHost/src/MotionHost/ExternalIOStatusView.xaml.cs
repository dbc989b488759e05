/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace MotionHost;

public partial class ExternalIOStatusView : UserControl
{
    public ExternalIOStatusView()
    {
        InitializeComponent();
    }
}
