/*
 * Shows a script player's position and length and lets the slider seek. While the view is loaded,
 * each rendering frame copies Index into the slider and Time and LengthTime into text, using 0 and
 * a zero time string when no player is bound. Slider changes are written back only when the player
 * can seek and the value differs from Index.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MotionHost.Script;

namespace MotionHost.MovementCommands;

/// <summary>
/// HostFilePlayView.xaml 的交互逻辑
/// </summary>
public partial class HostFilePlayView : UserControl
{
    private ScriptPlayer? _scriptPlayer;

    public HostFilePlayView()
    {
        InitializeComponent();
        DataContextChanged += HostFilePlayView_DataContextChanged;

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        CompositionTarget.Rendering += CompositionTarget_Rendering;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        CompositionTarget.Rendering -= CompositionTarget_Rendering;
    }

    private void HostFilePlayView_DataContextChanged(object sender,
        DependencyPropertyChangedEventArgs e)
    {
        if (DataContext is ScriptPlayer scriptPlayer)
        {
            _scriptPlayer = scriptPlayer;
        }
    }

    private void CompositionTarget_Rendering(object sender, EventArgs e)
    {
        // Setting Value here raises ValueChanged, which is why SliderIndex_OnValueChanged needs
        // its guards.
        SliderIndex.Value = _scriptPlayer?.Index ?? 0;
        TextBlockPosition.Text = _scriptPlayer?.Time ?? "00:00:00.000";
        TextBlockLength.Text = _scriptPlayer?.LengthTime ?? "00:00:00.000";
    }

    private void SliderIndex_OnValueChanged(object sender,
        RoutedPropertyChangedEventArgs<double> e)
    {
        if (_scriptPlayer == null)
        {
            return;
        }

        // 只在可拖动时把滑块值写回播放器, 避免"只读展示模式下 Rendering 回写 Slider → ValueChanged → 再写回"的循环
        if (!_scriptPlayer.CanSeek)
        {
            return;
        }

        // Example: with Index at 42, a slider value of 42.0 is skipped. Dragging to 57.6 sets
        // Index to 57 because the cast truncates, and the next frame moves the slider to 57, which
        // matches Index.
        if (Math.Abs(SliderIndex.Value - _scriptPlayer.Index) > 0.0001)
        {
            _scriptPlayer.Index = (int)SliderIndex.Value;
        }
    }
}
