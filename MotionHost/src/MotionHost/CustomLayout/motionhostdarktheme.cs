using AvalonDock.Themes;

namespace MotionHost.CustomLayout;

/// <summary>
/// The pane layout's dark theme.
/// </summary>
public class MotionHostDarkTheme : Theme
{
    public override Uri GetResourceUri()
    {
        // Relative pack URI, so the theme's resource file must be built into the MotionHost
        // assembly at this path.
        return new Uri("/MotionHost;component/CustomLayout/Themes/MotionHostDarkTheme.xaml", UriKind.Relative);
    }
}
