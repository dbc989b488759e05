/*
 * Shows six gamepad-derived motion values as text. When DataContext becomes a GamepadViewModel,
 * the view stores it and subscribes to PadDataChanged. Each event queues a dispatcher callback
 * that formats VRoll through VHeave to two decimals on the UI thread, so the event may be raised
 * from any thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MotionHost.Modules.Gamepad.ViewModels;

namespace MotionHost.MovementCommands;

/// <summary>
/// GamepadView.xaml 的交互逻辑
/// </summary>
public partial class GamepadView : UserControl
{
    private GamepadViewModel? _gamepadViewModel;

    public GamepadView()
    {
        InitializeComponent();
        DataContextChanged += GamepadView_DataContextChanged;
    }

    private void GamepadView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (DataContext is GamepadViewModel gamepadViewModel)
        {
            _gamepadViewModel = gamepadViewModel;
            _gamepadViewModel.PadDataChanged += GamepadViewModel_PadDataChanged;
        }
    }
    private void GamepadViewModel_PadDataChanged(object? sender, EventArgs e)
    {
        if (_gamepadViewModel is null)
        {
            // Returning here skips queuing any work when no view model has been bound yet.
            return;
        }

        // 以默认(Normal)优先级异步投递到 UI 线程更新文本。
        _ = Dispatcher.InvokeAsync(() =>
        {
            // The field is checked again because the queued work runs later, on the UI thread.
            if (_gamepadViewModel is null)
            {
                return;
            }
            // Values are read when the callback runs, not when the event fired. Several queued
            // callbacks may therefore all show the same latest values.
            TextBlockRoll.Text = _gamepadViewModel.VRoll.ToString("0.00");
            TextBlockPitch.Text = _gamepadViewModel.VPitch.ToString("0.00");
            TextBlockYaw.Text = _gamepadViewModel.VYaw.ToString("0.00");
            TextBlockSurge.Text = _gamepadViewModel.VSurge.ToString("0.00");
            TextBlockSway.Text = _gamepadViewModel.VSway.ToString("0.00");
            TextBlockHeave.Text = _gamepadViewModel.VHeave.ToString("0.00");
        });
    }  
}
