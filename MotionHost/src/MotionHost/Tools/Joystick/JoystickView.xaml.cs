/*
 * Shows live joystick, knob and turntable readings from a view model, refreshing text and progress
 * bars once per rendered frame. The view model arrives through DataContext. Activate connects it
 * and starts the per-frame hook; Deactivate stops the hook, clears the knob plot and disconnects.
 * The hook runs only while the control is loaded and active and a view model is present. Each
 * displayed number is cached, so its text is rewritten only when the value moves past a threshold.
 */
using HelixToolkit.Wpf;
using MessageBox.Shared;
using MessageBox.WPF;
using MotionHost.Devices;
using MotionHost.Modules.Joystick.ViewModels;
using MotionHost.ViewModels;
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using OxyPlot.Wpf;

namespace MotionHost.Tools.Joystick;

public partial class JoystickView
{
    private JoystickWindowViewModel? _joystickWindowViewModel;
    private bool _isActive;
    private MessageBoxManager _messageBoxManager = new();
    private MessageBoxViewer _messageBoxViewer = new();
    /// <summary>
    /// Starting values sit far from any real reading, so the first real reading passes the
    /// threshold and is written. ulong.MaxValue does the same for the receive count.
    /// </summary>
    private readonly float[] _preSensor = { float.MinValue, float.MinValue, float.MinValue, float.MinValue, float.MinValue, float.MinValue };
    private float _preFollowingError = float.MinValue;
    private float _preKnobAngle = float.MinValue;
    private float _preTurntableAngle = float.MinValue;
    private ulong _preTurntableReceiveCount = ulong.MaxValue;
    private float _preTurntableTorque = float.MinValue;

    public JoystickView()
    {
        InitializeComponent();
        // The viewer shows the manager's messages; each new view model is given the same manager
        // for its dialogs.
        ContentControl.Content = _messageBoxViewer;
        _messageBoxViewer.Attach(_messageBoxManager);
        DataContextChanged += JoystickView_DataContextChanged;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    public event EventHandler? CloseRequested;

    public void Activate()
    {
        // Activate is called from both OnLoaded and a DataContext change, so whichever comes
        // second does the work and repeat calls do nothing.
        if (_isActive || _joystickWindowViewModel is null)
            return;

        _isActive = true;
        // Deactivate clears the plot model with SetCurrentValue, which keeps the binding, so
        // pushing the binding to its target brings the model back.
        PlotViewKnob.GetBindingExpression(PlotViewBase.ModelProperty)?.UpdateTarget();
        UpdateRenderingHook();
        // Not awaited; ShowLicenseTipWhenReadyAsync checks again after the wait because the view
        // may have been deactivated meanwhile.
        _ = ShowLicenseTipWhenReadyAsync();
        _joystickWindowViewModel.Connect();
    }

    private async Task ShowLicenseTipWhenReadyAsync()
    {
        await LicenseLoader.WhenReadyAsync();
        if (!_isActive || _joystickWindowViewModel is null)
            return;

        _joystickWindowViewModel.ShowLicenseTip();
    }

    public void Deactivate()
    {
        if (!_isActive)
            return;

        // Cleared before the view-model check, so the hook is removed even when no view model is
        // set.
        _isActive = false;
        UpdateRenderingHook();
        PlotViewKnob.SetCurrentValue(PlotViewBase.ModelProperty, null);
        if (_joystickWindowViewModel is null)
            return;
        _joystickWindowViewModel.IsEnable = false;
        _joystickWindowViewModel.Disconnect();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        UpdateRenderingHook();
        Activate();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        UpdateRenderingHook();
    }

    private void UpdateRenderingHook()
    {
        // Removing first lets this run any number of times without adding a second handler, which
        // would update everything twice per frame.
        CompositionTarget.Rendering -= CompositionTarget_Rendering;
        if (IsLoaded && _isActive && _joystickWindowViewModel is not null)
            CompositionTarget.Rendering += CompositionTarget_Rendering;
    }

    private void JoystickView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribes the old view model so that a replaced one can no longer raise
        // CloseRequested on this view.
        if (e.OldValue is JoystickWindowViewModel oldViewModel)
            oldViewModel.OnInvalidLicense -= JoystickWindowViewModel_OnInvalidLicense;

        _joystickWindowViewModel = e.NewValue as JoystickWindowViewModel;
        if (_joystickWindowViewModel is null)
            return;

        _joystickWindowViewModel.MessageBoxManager = _messageBoxManager;
        _joystickWindowViewModel.OnInvalidLicense += JoystickWindowViewModel_OnInvalidLicense;
        // If the control is not loaded yet, OnLoaded calls Activate later.
        if (IsLoaded)
            Activate();
    }

    private void JoystickWindowViewModel_OnInvalidLicense(object? sender, EventArgs e)
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void CompositionTarget_Rendering(object? sender, EventArgs e)
    {
        if (_joystickWindowViewModel == null)
            return;

        if (_joystickWindowViewModel.IsKnobEnable)
        {
            UpdateValue(TextBlockFollowingError, _joystickWindowViewModel.FollowingError, ref _preFollowingError);
            UpdateValue(TextBlockKnobAngle, _joystickWindowViewModel.KnobClient.Angle, ref _preKnobAngle);
            UpdateValue(TextBlockTurntableAngle, _joystickWindowViewModel.TurntableClient.Angle, ref _preTurntableAngle);
        }

        if (_joystickWindowViewModel.TurntableClient is { IsEnable: true, IsConnected: true })
        {
            UpdateValue(RunTurntableTorque, _joystickWindowViewModel.TurntableClient.Torque, ref _preTurntableTorque);
            // Only the text is throttled; the bar gets the raw torque every frame.
            ProgressBarTurntableTorque.Value = _joystickWindowViewModel.TurntableClient.Torque;
            UpdateValue(TextBlockTurntableReceiveCount, _joystickWindowViewModel.TurntableClient.ReceiveCount, ref _preTurntableReceiveCount);
        }

        // Stroke1
        var value = _joystickWindowViewModel.Joystick6AxesClient.Sensor[0];
        UpdateValue(TextBlockStroke1, value, ref _preSensor[0]);
        // A NaN reading leaves the bar at its last value. UpdateValue also skips NaN, because any
        // comparison with NaN is false.
        if (!float.IsNaN(value))
            ProgressBarStroke1.Value = value;

        // Stroke2
        value = _joystickWindowViewModel.Joystick6AxesClient.Sensor[1];
        UpdateValue(TextBlockStroke2, value, ref _preSensor[1]);
        if (!float.IsNaN(value))
            ProgressBarStroke2.Value = value;

        // Stroke3
        value = _joystickWindowViewModel.Joystick6AxesClient.Sensor[2];
        UpdateValue(TextBlockStroke3, value, ref _preSensor[2]);
        if (!float.IsNaN(value))
            ProgressBarStroke3.Value = value;

        // Stroke4
        value = _joystickWindowViewModel.Joystick6AxesClient.Sensor[3];
        UpdateValue(TextBlockStroke4, value, ref _preSensor[3]);
        if (!float.IsNaN(value))
            ProgressBarStroke4.Value = value;

        // Stroke5
        value = _joystickWindowViewModel.Joystick6AxesClient.Sensor[4];
        UpdateValue(TextBlockStroke5, value, ref _preSensor[4]);
        if (!float.IsNaN(value))
            ProgressBarStroke5.Value = value;

        // Stroke6
        value = _joystickWindowViewModel.Joystick6AxesClient.Sensor[5];
        UpdateValue(TextBlockStroke6, value, ref _preSensor[5]);
        if (!float.IsNaN(value))
            ProgressBarStroke6.Value = value;
    }

    /// <summary>
    /// Writes invariant-culture text only when the value moves more than 0.1. Example: previous
    /// 5.0, new 5.05 keeps the text; new 5.2 writes "5.2" and stores it.
    /// </summary>
    internal static void UpdateValue(Run run, float value, ref float preValue)
    {
        if (!(Math.Abs(preValue - value) > 0.1f)) return;
        run.Text = value.ToString(CultureInfo.InvariantCulture);
        preValue = value;
    }

    internal static void UpdateValue(TextBlock tb, float value, ref float preValue)
    {
        // The threshold of 0.004 is below the 0.01 step of the two-decimal format. Example: 1.000
        // to 1.003 is skipped, while 1.000 to 1.010 writes "1.01".
        if (!(Math.Abs(preValue - value) > 0.004f)) return;
        tb.Text = value.ToString("0.00");
        preValue = value;
    }

    internal static void UpdateValue(TextBlock tb, ulong value, ref ulong preValue)
    {
        // Exact comparison for counts, so every change in the count is shown.
        if (preValue == value) return;
        tb.Text = value.ToString("0");
        preValue = value;
    }
}
