/*
 * Shows one DOF's actual value as text, refreshed by polling on every WPF render frame rather than
 * through bindings. The DOF comes from the DataContext. Loaded and Unloaded attach and detach the
 * per-frame handler. IsActive gates all updates. _previousValue remembers what is on screen so the
 * TextBlock is rewritten only when the display would change. Title, Unit and UnitMarge are plain
 * dependency properties for the XAML to bind.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MotionHost.Core;

namespace MotionHost;

/// <summary>
/// DOFView.xaml 的交互逻辑
/// </summary>
public partial class DOFView : UserControl
{
    private DOF _dof;
    /// <summary>
    /// Holds the last value written to the text, or NaN once "-" has been shown. MinValue is
    /// neither NaN nor close to any real reading. So the first frame always writes: "-" if the
    /// value is invalid, and the number otherwise.
    /// </summary>
    private float _previousValue = float.MinValue;

    /// <summary>
    /// 当前数值是否有效
    /// </summary>
    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    /// <summary>
    /// Defaults to false, so a freshly created view shows nothing new until IsActive is set true.
    /// </summary>
    public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register("IsActive",
        typeof(bool), typeof(DOFView), new PropertyMetadata(false, IsActivePropertyChanged));

    public DOFView()
    {
        InitializeComponent();
        DataContextChanged += DOFView_DataContextChanged;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // CompositionTarget.Rendering is a static event, so the subscription keeps this control
        // alive until OnUnloaded removes it. Re-adding on every Loaded is balanced by that
        // removal.
        CompositionTarget.Rendering += CompositionTarget_Rendering;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        CompositionTarget.Rendering -= CompositionTarget_Rendering;
    }

    private static void IsActivePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
    }

    private void DOFView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // A DataContext that is not a DOF keeps the previous _dof, so the view continues polling
        // the old object.
        if (DataContext is DOF dof)
        {
            _dof = dof;
        }
    }

    private void CompositionTarget_Rendering(object sender, EventArgs e)
    {
        if (IsActive && _dof is not null)
        {
            // An invalid reading writes "-" once and sets _previousValue to NaN, so later invalid
            // frames skip the text assignment.
            if (!_dof.IsActualValueValid)
            {
                if (!float.IsNaN(_previousValue))
                {
                    TextBlockActualValue7890.Text = "-";
                    _previousValue                = float.NaN;
                }
            }
            else if (float.IsNaN(_previousValue) || Math.Abs(_previousValue - _dof.ActualValue) > 0.004f)
            {
                TextBlockActualValue7890.Text = _dof.ActualValue.ToString("N2");
                _previousValue                = _dof.ActualValue;
            }
        }
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string),
        typeof(DOFView), new PropertyMetadata(default(string), TitlePropertyChanged));

    private static void TitlePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
    }

    public string Unit
    {
        get => (string)GetValue(UnitProperty);
        set => SetValue(UnitProperty, value);
    }

    public static readonly DependencyProperty UnitProperty = DependencyProperty.Register("Unit", typeof(string),
        typeof(DOFView), new PropertyMetadata(default(string), UnitPropertyChanged));

    private static void UnitPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
    }

    public Thickness UnitMarge
    {
        get => (Thickness)GetValue(UnitMargeProperty);
        set => SetValue(UnitMargeProperty, value);
    }

    public static readonly DependencyProperty UnitMargeProperty = DependencyProperty.Register("UnitMarge",
        typeof(Thickness), typeof(DOFView), new PropertyMetadata(default(Thickness), UnitMargePropertyChanged));

    private static void UnitMargePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
    }
}
