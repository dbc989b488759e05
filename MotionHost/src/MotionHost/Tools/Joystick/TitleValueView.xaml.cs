/*
 * User control with a string Title and an object Value as dependency properties for binding. Both
 * default to null.
 */
using System.Windows;
using System.Windows.Controls;

namespace MotionHost.Tools.Joystick;

public partial class TitleValueView : UserControl
{
    public TitleValueView()
    {
        this.InitializeComponent();
    }

    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title), typeof(string), typeof(TitleValueView), new PropertyMetadata(null, TitlePropertyChanged));

    public string? Title
    {
        get => (string?)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    private static void TitlePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
    }

    /// <summary>
    /// Typed as object, so any value can be bound; how it is shown is up to the control's XAML.
    /// </summary>
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(object), typeof(TitleValueView), new PropertyMetadata(null, ValuePropertyChanged));

    public object? Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    private static void ValuePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
    }
}
