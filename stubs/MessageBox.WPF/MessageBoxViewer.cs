// Stands in for the MessageBox.WPF package here; it is not that package. Written from how MotionHost uses it.
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MessageBox.Shared;

namespace MessageBox.WPF;

/// <summary>
/// Shows the open message boxes of the <see cref="MessageBoxManager"/> it is attached to, over
/// whatever it is placed on: a dimmed backdrop and, newest on top, each box with its title,
/// message, warning, custom content, progress bar and buttons (template in Themes/Generic.xaml;
/// the parts are named PART_Title, PART_MessageTextBlock, PART_WarningMessageTextBlock,
/// PART_CustomizeContentControl and PART_ButtonsControl inside CustomizeMessageBoxRootBorder).
/// With no box open it takes no room and no input.
/// </summary>
public class MessageBoxViewer : Control
{
    public static readonly DependencyProperty MessageBoxesProperty = DependencyProperty.Register(
        nameof(MessageBoxes), typeof(IEnumerable), typeof(MessageBoxViewer), new PropertyMetadata(null));

    private static MessageBoxViewer? _default;

    static MessageBoxViewer()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(MessageBoxViewer), new FrameworkPropertyMetadata(typeof(MessageBoxViewer)));
    }

    /// <summary>The application's viewer, made on first use (on the UI thread).</summary>
    public static MessageBoxViewer Default => _default ??= new MessageBoxViewer();

    /// <summary>The boxes shown: those of the attached manager.</summary>
    public IEnumerable? MessageBoxes
    {
        get => (IEnumerable?)GetValue(MessageBoxesProperty);
        private set => SetValue(MessageBoxesProperty, value);
    }

    /// <summary>
    /// Shows the boxes of <paramref name="manager"/> from now on. The manager may open and close
    /// boxes from any thread: the view reads its list under the manager's lock.
    /// </summary>
    public void Attach(MessageBoxManager manager)
    {
        ArgumentNullException.ThrowIfNull(manager);
        BindingOperations.EnableCollectionSynchronization(manager.MessageBoxes, manager.SyncRoot);
        MessageBoxes = manager.MessageBoxes;
    }
}

/// <summary>A button of a message box: its DataContext is the <see cref="ButtonBehavior"/> it clicks.</summary>
internal sealed class BehaviorButton : Button
{
    protected override void OnClick()
    {
        base.OnClick();
        (DataContext as ButtonBehavior)?.Click();
    }
}

/// <summary>
/// Turns a MessageBox.Shared layout enum into the WPF enum of the same name; their members carry
/// the same numbers.
/// </summary>
internal sealed class EnumCastConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is Enum && targetType.IsEnum ? Enum.ToObject(targetType, System.Convert.ToInt32(value, CultureInfo.InvariantCulture)) : DependencyProperty.UnsetValue;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
