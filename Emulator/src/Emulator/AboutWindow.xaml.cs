namespace Emulator;

/// <summary>
/// Name and version of the emulator; OK or Esc closes it.
/// </summary>
public partial class AboutWindow
{
    public AboutWindow()
    {
        InitializeComponent();
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        TextBlockProduct.Text = "Torlalin Motion Platform Emulator";
        TextBlockVersion.Text = $"v{version.Major}.{version.Minor}.{version.Build}";
    }
}
