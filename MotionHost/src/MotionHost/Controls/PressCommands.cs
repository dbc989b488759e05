using System.Windows;
using System.Windows.Input;

namespace MotionHost.Controls;

/// <summary>
/// Press-and-hold commands for jog buttons: Down runs (with Parameter) when the left button goes
/// down on the element, Up when it is released or the element loses the mouse.
/// </summary>
public static class PressCommands
{
    public static readonly DependencyProperty DownProperty = DependencyProperty.RegisterAttached(
        "Down", typeof(ICommand), typeof(PressCommands), new PropertyMetadata(null, OnCommandChanged));

    public static readonly DependencyProperty UpProperty = DependencyProperty.RegisterAttached(
        "Up", typeof(ICommand), typeof(PressCommands), new PropertyMetadata(null, OnCommandChanged));

    public static readonly DependencyProperty ParameterProperty = DependencyProperty.RegisterAttached(
        "Parameter", typeof(object), typeof(PressCommands), new PropertyMetadata(null));

    public static ICommand? GetDown(DependencyObject d) => (ICommand?)d.GetValue(DownProperty);
    public static void SetDown(DependencyObject d, ICommand? value) => d.SetValue(DownProperty, value);
    public static ICommand? GetUp(DependencyObject d) => (ICommand?)d.GetValue(UpProperty);
    public static void SetUp(DependencyObject d, ICommand? value) => d.SetValue(UpProperty, value);
    public static object? GetParameter(DependencyObject d) => d.GetValue(ParameterProperty);
    public static void SetParameter(DependencyObject d, object? value) => d.SetValue(ParameterProperty, value);

    /// <summary>
    /// Down and Up both call this, so each handler is removed before it is added. This keeps one of
    /// each per element, and a press never runs a command twice. The handlers stay attached when
    /// both commands become null; Execute then does nothing.
    /// </summary>
    private static void OnCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element)
            return;
        element.PreviewMouseLeftButtonDown -= OnDown;
        element.PreviewMouseLeftButtonUp -= OnUp;
        element.LostMouseCapture -= OnUp;
        // Preview (tunnelling) events reach these handlers before the element's own handling, so a
        // Button that marks the press handled does not hide it.
        element.PreviewMouseLeftButtonDown += OnDown;
        element.PreviewMouseLeftButtonUp += OnUp;
        // A release can arrive both as button-up and as a loss of capture, so Up may run more than
        // once for one press.
        element.LostMouseCapture += OnUp;
    }

    private static void OnDown(object sender, MouseButtonEventArgs e)
    {
        var d = (DependencyObject)sender;
        Execute(GetDown(d), GetParameter(d));
    }

    /// <summary>
    /// Up always gets a null parameter; Parameter is used only for Down.
    /// </summary>
    private static void OnUp(object sender, MouseEventArgs e) => Execute(GetUp((DependencyObject)sender), null);

    private static void Execute(ICommand? command, object? parameter)
    {
        // A null command, or one whose CanExecute is false, is skipped without notice.
        if (command?.CanExecute(parameter) == true)
            command.Execute(parameter);
    }
}
