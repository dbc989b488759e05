/*
 * Shows one actuator's live stroke, torque, alarm code and, optionally, speed by polling the bound
 * Actuator once per rendered frame instead of through bindings. The DataContext handler caches the
 * actuator, and Loaded and Unloaded attach and detach the per-frame handler. The IsActive
 * dependency property gates all updates. Text blocks are rewritten only when a value moves past a
 * small threshold, with the last written values kept in private fields; progress bars are set on
 * every active frame.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives; 
using System.Windows.Media;

namespace MotionHost;

using Core;
using ViewModels.Settings;

/// <summary>
/// Interaction logic for ActuatorView.xaml
/// </summary>
public partial class ActuatorView : UserControl
{
    private Actuator? _actuator;
    /// <summary>
    /// Starting at float.MinValue makes the first comparison with any finite reading exceed the
    /// threshold, so the first active frame fills the text.
    /// </summary>
    private float _previousStroke = float.MinValue;
    private float _previousTorque = float.MinValue;
    private uint _previousAlarmCode;
    private float _previousSpeed = float.MinValue;

    public ActuatorView()
    {
        InitializeComponent();
        DataContextChanged += ActuatorView_DataContextChanged;
        // 在视图加载和卸载时添加/移除事件订阅
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        CompositionTarget.Rendering += CompositionTarget_Rendering;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Rendering is a static event, so without this the handler would keep the view referenced
        // and updating after it leaves the visual tree.
        CompositionTarget.Rendering -= CompositionTarget_Rendering;
    }

    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.Register("IsActive", typeof(bool), typeof(ActuatorView), new PropertyMetadata(false,
            new PropertyChangedCallback(IsActivePropertyChanged)));

    private static void IsActivePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {

    }

    private void ActuatorView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // A context that isn't an Actuator leaves the previously cached actuator in place.
        if (DataContext is Actuator actuator)
        {
            _actuator = actuator;
        }
    }


    private void CompositionTarget_Rendering(object sender, EventArgs? e)
    {
        // Nothing updates until IsActive is set and an Actuator has arrived through the
        // DataContext.
        if (IsActive && _actuator != null)
        {
            // The 0.004 threshold skips changes too small to alter the two-decimal text; for
            // example, 12.340 to 12.346 differs by 0.006 and writes "12.35". A NaN reading fails
            // the comparison and leaves the text as it is.
            if (Math.Abs(_previousStroke - _actuator.Stroke) > 0.004f)
            {
                TextBlockStroke0829.Text = _actuator.Stroke.ToString("N2");
                _previousStroke = _actuator.Stroke;
            }

            if (Math.Abs(_previousTorque - _actuator.Torque) > 0.004f)
            {
                TextBlockTorque.Text = _actuator.Torque.ToString("N2");
                _previousTorque = _actuator.Torque;
            }

            // _previousAlarmCode starts at 0, so the text is first written when the code becomes
            // nonzero; X2 pads to at least two hex digits, so 10 shows as 0x0A.
            if (_previousAlarmCode != _actuator.AlarmCode)
            {
                TextBlockAlarmCode.Text = $"0x{_actuator.AlarmCode:X2}";
                _previousAlarmCode = _actuator.AlarmCode;
            }

            // A NaN stroke reading leaves the bar at its last value.
            if (!float.IsNaN(_actuator.Stroke))
            {
                ProgressBarStroke.Value = _actuator.Stroke;
            }
            ProgressBarTorqueAbs.Value = _actuator.TorqueAbs;


            // Speed display is gated by the global setting, not by the IsSpeedVisible property.
            if (MainSettings.Default.IsActuatorSpeedVisible)
            {
                if (Math.Abs(_previousSpeed - _actuator.Speed) > 0.004f)
                {
                    TextBlockSpeed.Text = _actuator.Speed.ToString("N2");
                    _previousSpeed = _actuator.Speed;
                }

                if (!float.IsNaN(_actuator.SpeedPercent))
                {
                    // The bar shows magnitude only, so -40 and 40 percent fill it equally.
                    ProgressBarSpeedPercentAbs.Value = Math.Abs(_actuator.SpeedPercent);
                }
            }
        }
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register("Title", typeof(string), typeof(ActuatorView), new PropertyMetadata(string.Empty,
            new PropertyChangedCallback(TitlePropertyChanged)));

    private static void TitlePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {

    }

    public int Index
    {
        get => (int)GetValue(IndexProperty);
        set => SetValue(IndexProperty, value);
    }

    public static readonly DependencyProperty IndexProperty =
        DependencyProperty.Register("Index", typeof(int), typeof(ActuatorView), new PropertyMetadata(0,
            new PropertyChangedCallback(IndexPropertyChanged)));

    private static void IndexPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {

    }


    public bool IsSpeedVisible
    {
        get => (bool)GetValue(IsSpeedVisibleProperty);
        set => SetValue(IsSpeedVisibleProperty, value);
    }

    public static readonly DependencyProperty IsSpeedVisibleProperty =
        DependencyProperty.Register("IsSpeedVisible", typeof(bool), typeof(ActuatorView), new PropertyMetadata(false,
            new PropertyChangedCallback(IsSpeedVisiblePropertyChanged)));

    private static void IsSpeedVisiblePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {

    }
}
