/*
 * User control with two string dependency properties, Title and Text, that its XAML and callers
 * can bind to. Both default to null.
 */
using System.Windows;
using System.Windows.Controls;

namespace MotionHost.Tools.Joystick;

public partial class TitleTextView : UserControl
{
    public TitleTextView()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// The CLR wrapper only reads and writes this registered property. Bindings and styles that set
    /// the property directly therefore see the same value as code using Title.
    /// </summary>
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title), typeof(string), typeof(TitleTextView), new PropertyMetadata(null, TitlePropertyChanged));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    private static void TitlePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
    }

    /// <summary>
    /// Registered the same way as Title with a null default, so an unset Text reads as null through
    /// the non-nullable wrapper.
    /// </summary>
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(TitleTextView), new PropertyMetadata(null, TextPropertyChanged));

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    private static void TextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
    }
}
