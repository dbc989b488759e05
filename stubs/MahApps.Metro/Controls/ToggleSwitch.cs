// Stands in for the MahApps.Metro package here; it is not that package. Written from how MotionHost and the Emulator use it.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace MahApps.Metro.Controls;

/// <summary>
/// An on/off switch, drawn as a check box with its <see cref="Header"/> beside it. A click or a
/// new <see cref="IsOn"/> value raises <see cref="Toggled"/>; on a click the bound source
/// already holds the new value when the handlers run.
/// </summary>
public class ToggleSwitch : CheckBox
{
    public static readonly DependencyProperty IsOnProperty = DependencyProperty.Register(
        nameof(IsOn), typeof(bool), typeof(ToggleSwitch),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsOnChanged));

    public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(
        nameof(Header), typeof(object), typeof(ToggleSwitch), new PropertyMetadata(null));

    public static readonly RoutedEvent ToggledEvent = EventManager.RegisterRoutedEvent(
        nameof(Toggled), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ToggleSwitch));

    private bool _syncing;

    public ToggleSwitch()
    {
        // Content set in XAML replaces this binding.
        SetBinding(ContentProperty, new Binding(nameof(Header)) { Source = this });
    }

    public bool IsOn
    {
        get => (bool)GetValue(IsOnProperty);
        set => SetValue(IsOnProperty, value);
    }

    public object? Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    public event RoutedEventHandler Toggled
    {
        add => AddHandler(ToggledEvent, value);
        remove => RemoveHandler(ToggledEvent, value);
    }

    protected override void OnChecked(RoutedEventArgs e)
    {
        base.OnChecked(e);
        FromClick(true);
    }

    protected override void OnUnchecked(RoutedEventArgs e)
    {
        base.OnUnchecked(e);
        FromClick(false);
    }

    // A click: IsOn follows the box (its binding updates the source), then Toggled.
    private void FromClick(bool isOn)
    {
        if (_syncing || IsOn == isOn)
            return;
        _syncing = true;
        try
        {
            SetCurrentValue(IsOnProperty, isOn);
        }
        finally
        {
            _syncing = false;
        }
        RaiseEvent(new RoutedEventArgs(ToggledEvent, this));
    }

    // A new IsOn from code or a binding: the box follows, then Toggled.
    private static void OnIsOnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var toggleSwitch = (ToggleSwitch)d;
        if (toggleSwitch._syncing)
            return;
        toggleSwitch._syncing = true;
        try
        {
            toggleSwitch.SetCurrentValue(IsCheckedProperty, (bool)e.NewValue);
        }
        finally
        {
            toggleSwitch._syncing = false;
        }
        toggleSwitch.RaiseEvent(new RoutedEventArgs(ToggledEvent, toggleSwitch));
    }
}
