/*
 * Hands a clicked hyperlink's address to the operating system shell to open, then marks the event
 * handled so the control doesn't navigate itself.
 */
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace MotionHost;

public partial class AboutView : UserControl
{
    public AboutView()
    {
        InitializeComponent();
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        var psi = new ProcessStartInfo(e.Uri.AbsoluteUri)
        {
            UseShellExecute = true
        };
        Process.Start(psi);
        e.Handled = true;
    }
}
