/*
 * Code-behind for the license view that only loads its layout.
 */
using System.Windows.Controls;

namespace MotionHost;

public partial class LicenseView : UserControl
{
    public LicenseView()
    {
        InitializeComponent();
    }
}
