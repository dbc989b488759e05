/*
 * User control that exposes three bindable dependency properties for its XAML to use: a title
 * string, an on/off flag and a nullable IOSignals value. Their change callbacks are registered but
 * empty, so new values reach the control only through bindings in the markup.
 */
using System.Windows;
using System.Windows.Controls;
using MotionHost.ViewModels.Settings;

namespace MotionHost;

/// <summary>
/// Interaction logic for IOSettingView.xaml
/// </summary>
public partial class IOSettingView : UserControl
{

    /// <summary>
    /// Defaults to an empty string rather than null, so a binding to Title starts out with text.
    /// </summary>
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(IOSettingView), new PropertyMetadata(string.Empty,TitlePropertyChanged));

    public string Title
    {
        get => (string) GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    static void TitlePropertyChanged(DependencyObject d,DependencyPropertyChangedEventArgs e)
    {

    }

    /// <summary>
    /// Registered by a literal name; it must stay equal to the IsOn wrapper's name, as WPF
    /// requires.
    /// </summary>
    public static readonly DependencyProperty IsOnProperty = DependencyProperty.Register(
        "IsOn", typeof(bool), typeof(IOSettingView), new PropertyMetadata(false, IsOnPropertyChanged));

    public bool IsOn
    {
        get => (bool)GetValue(IsOnProperty);
        set => SetValue(IsOnProperty, value);
    }

    static void IsOnPropertyChanged(DependencyObject d,DependencyPropertyChangedEventArgs e)
    {
    }


    /// <summary>
    /// Defaults to null until a binding or setter supplies an IOSignals value.
    /// </summary>
    public static readonly DependencyProperty IOSignalProperty = DependencyProperty.Register(
        "IOSignal", typeof(IOSignals?), typeof(IOSettingView), new PropertyMetadata(null, IOSignalPropertyChanged));

    public IOSignals? IOSignal
    {
        get => (IOSignals?)GetValue(IOSignalProperty);
        set => SetValue(IOSignalProperty, value);
    }

    static void IOSignalPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
    }



    public IOSettingView()
    {
        InitializeComponent();
    }
}
