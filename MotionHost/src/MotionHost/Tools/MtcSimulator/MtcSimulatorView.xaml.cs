/*
 * Keeps the simulator's time text and seek slider in step with the view model once per rendered
 * frame, and sends seeks back while the user drags. The drag flag decides which way values flow:
 * with the mouse up, each frame writes the model's position into the slider; with it down, slider
 * changes call Seek.
 */
using System;
using System.Windows;
using System.Windows.Input;
using MotionHost.Modules.Mtc.ViewModels;

namespace MotionHost.Tools.MtcSimulator;

public partial class MtcSimulatorView
{
    /// <summary>
    /// Caches the DataContext; if the context later becomes another type, the earlier view model
    /// stays cached.
    /// </summary>
    private MtcSimulatorViewModel? _viewModel;
    private bool _isDragging;

    public MtcSimulatorView()
    {
        InitializeComponent();
        DataContextChanged += MtcSimulatorView_DataContextChanged;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void MtcSimulatorView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (DataContext is MtcSimulatorViewModel viewModel)
        {
            _viewModel = viewModel;
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Rendering is a static per-frame event, so the handler is attached only while the view is
        // loaded.
        System.Windows.Media.CompositionTarget.Rendering += CompositionTarget_Rendering;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Without this detach, the static event would keep calling the handler and keep the view
        // referenced after unload.
        System.Windows.Media.CompositionTarget.Rendering -= CompositionTarget_Rendering;
    }

    private void CompositionTarget_Rendering(object? sender, EventArgs e)
    {
        TextBlockTime.Text = _viewModel?.CurrentTimeText ?? "00:00:00.00";
        if (!_isDragging)
        {
            // While dragging, the slider is not overwritten, so the thumb stays under the mouse.
            SliderSeek.Value = _viewModel?.CurrentSeconds ?? 0;
        }
    }

    private void SliderSeek_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _isDragging = true;
    }

    private void SliderSeek_OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _isDragging = false;
    }

    private void SliderSeek_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Values written by the per-frame update arrive here with the flag false, so they never
        // trigger a Seek back into the model.
        if (_isDragging)
        {
            _viewModel?.Seek(e.NewValue);
        }
    }
}
