/*
 * Shows the selected game source's nine motion values (three rates, three angles, three
 * accelerations) as two-decimal text, refreshed from the WPF render loop. When DataContext becomes
 * a GameDataViewModel it is stored for polling. The static rendering handler is attached only
 * between Loaded and Unloaded. On every third frame each value is compared with the last value
 * shown for it, and its text block is rewritten only when it has moved by at least 0.005.
 */
using System;
using MahApps.Metro.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MotionHost.Modules.GameData.ViewModels;

namespace MotionHost.MovementCommands.GameData;

/// <summary>
/// GameDataView.xaml 的交互逻辑
/// </summary>
public partial class GameDataView : UserControl
{
    private GameDataViewModel? _gameDataViewModel;
    /// <summary>
    /// Frame counter that gates updates: frames 0, 3, 6 and so on refresh the text, and the others
    /// do nothing.
    /// </summary>
    private ulong _count;

    // 上一次已写入 UI 的数值缓存。CompositionTarget.Rendering 触发频率通常高于游戏数据的刷新率,
    // 同一份快照会被连续读取多帧; 仅在数值变化时才刷新文本, 减少 UI 线程上的工作量。
    private float _prevRollRate, _prevPitchRate, _prevYawRate;
    /// <summary>
    /// These caches start at 0f, so a value that stays within 0.005 of zero is never written, and
    /// its text block keeps whatever text the XAML gave it.
    /// </summary>
    private float _prevRoll, _prevPitch, _prevYaw;
    private float _prevSurge, _prevSway, _prevHeave;

    public GameDataView()
    {
        InitializeComponent();
        DataContextChanged += GameDataView_DataContextChanged;

        // CompositionTarget.Rendering 是静态事件；视图卸载后若仍挂着处理器，本视图将无法被回收。
        // Loaded/Unloaded 成对加解，保证只在加载期间活跃。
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

    private void GameDataView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // 将 DataContext 转型为 GameDataViewModel
        if (DataContext is GameDataViewModel gameDataViewModel)
        {
            _gameDataViewModel = gameDataViewModel;
        }
    }

    /// <summary>
    /// The counter advances even when no source is selected, so the three-frame phase keeps running
    /// in the meantime.
    /// </summary>
    private void CompositionTarget_Rendering(object sender, EventArgs e)
    {
        // 限制刷新率: 每 3 帧刷新一次 UI + 逐字段"值变化才更新"(见下), 仅供展示, 不影响模拟器输出。
        if (_gameDataViewModel?.SelectedGameSource != null && _count % 3 == 0)
        {
            // All nine reads in a tick come from this one source object, and each read is matched
            // with its own cache field.
            GameSourceBase vm = _gameDataViewModel.SelectedGameSource;
            UpdateIfChanged(TextBoxGameRollRate, vm.RollRate, ref _prevRollRate);
            UpdateIfChanged(TextBoxGamePitchRate, vm.PitchRate, ref _prevPitchRate);
            UpdateIfChanged(TextBoxGameYawRate, vm.YawRate, ref _prevYawRate);
            UpdateIfChanged(TextBoxGameRoll, vm.Roll, ref _prevRoll);
            UpdateIfChanged(TextBoxGamePitch, vm.Pitch, ref _prevPitch);
            UpdateIfChanged(TextBoxGameYaw, vm.Yaw, ref _prevYaw);
            UpdateIfChanged(TextBoxGameSurge, vm.AccSurge, ref _prevSurge);
            UpdateIfChanged(TextBoxGameSway, vm.AccSway, ref _prevSway);
            UpdateIfChanged(TextBoxGameHeave, vm.AccHeave, ref _prevHeave);
        }

        _count++;
    }

    /// <summary>
    /// The cache is updated only when text is written. Slow drift is therefore measured from the
    /// last shown value: 1.000 creeping up by 0.001 per tick is written once it reaches 1.005. A
    /// NaN value fails the comparison, so it is written every tick.
    /// </summary>
    private static void UpdateIfChanged(System.Windows.Controls.TextBlock target, float value, ref float prev)
    {
        // 浮点比较用足够小的容差过滤数值微小抖动(2 位小数分辨率)
        if (Math.Abs(value - prev) < 0.005f)
        {
            return;
        }

        // Example: with prev at 1.234, a value of 1.238 (difference 0.004) is skipped, while 1.240
        // (difference 0.006) shows "1.24". The decimal separator follows the current culture.
        target.Text = value.ToString("0.00");
        prev = value;
    }
}
