// Stands in for the MahApps.Metro package here; it is not that package. Written from how MotionHost and the Emulator use it.
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls;

/// <summary>
/// A window with the operating system's own chrome. Its <see cref="RightWindowCommands"/> are
/// shown at the top right of the client area, above the content (Themes/Generic.xaml).
/// </summary>
public class MetroWindow : Window
{
    public static readonly DependencyProperty RightWindowCommandsProperty = DependencyProperty.Register(
        nameof(RightWindowCommands), typeof(WindowCommands), typeof(MetroWindow), new PropertyMetadata(null, OnRightWindowCommandsChanged));

    public static readonly DependencyProperty TitleCharacterCasingProperty = DependencyProperty.Register(
        nameof(TitleCharacterCasing), typeof(CharacterCasing), typeof(MetroWindow), new PropertyMetadata(CharacterCasing.Upper));

    static MetroWindow()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(MetroWindow), new FrameworkPropertyMetadata(typeof(MetroWindow)));
    }

    public WindowCommands? RightWindowCommands
    {
        get => (WindowCommands?)GetValue(RightWindowCommandsProperty);
        set => SetValue(RightWindowCommandsProperty, value);
    }

    /// <summary>
    /// The casing the title is meant to be shown in; the plain chrome here shows the title as it
    /// is written.
    /// </summary>
    public CharacterCasing TitleCharacterCasing
    {
        get => (CharacterCasing)GetValue(TitleCharacterCasingProperty);
        set => SetValue(TitleCharacterCasingProperty, value);
    }

    // The commands belong to the window's logical tree, so their bindings (RelativeSource
    // AncestorType=MetroWindow, the window's DataContext) and resources resolve.
    private static void OnRightWindowCommandsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var window = (MetroWindow)d;
        if (e.OldValue is WindowCommands oldCommands)
            window.RemoveLogicalChild(oldCommands);
        if (e.NewValue is WindowCommands newCommands)
            window.AddLogicalChild(newCommands);
    }
}
