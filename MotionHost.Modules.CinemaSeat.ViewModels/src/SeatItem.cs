/*
 * Holds one seat's position, label and state for binding. Index and label are fixed at
 * construction. Only State changes, and each change raises notices for State itself and its three
 * derived flags.
 */
using MotionHost.Core;

namespace MotionHost.Modules.CinemaSeat.ViewModels;

/// <summary>
/// 单个座位项，绑定到视图的每个座位方块。
/// </summary>
public class SeatItem : ViewModelBase
{
    private SeatState _state;

    public SeatItem(int row, int number)
    {
        Row = row;
        Number = number;
        // Row 1, seat 1 maps to 0 and row 4, seat 6 maps to 23, matching the frame's seat order.
        Index = SeatFrame.IndexOf(row, number);
        Label = $"{row}-{number}";
    }

    /// <summary>第几行（1~4）。</summary>
    public int Row { get; }

    /// <summary>第几座（1~6）。</summary>
    public int Number { get; }

    /// <summary>在 24 个座位数组中的下标。</summary>
    public int Index { get; }

    /// <summary>座位编号，形如「1-2」。</summary>
    public string Label { get; }

    /// <summary>当前状态。</summary>
    public SeatState State
    {
        get => _state;
        set
        {
            if (_state == value) return;
            _state = value;
            // The three flags are computed from State, so each is announced along with it. An
            // unchanged value raises nothing.
            OnPropertyChanged(nameof(IsAbnormal));
            OnPropertyChanged(nameof(IsNormal));
            OnPropertyChanged(nameof(IsUnknown));
            OnPropertyChanged();
        }
    }

    /// <summary>是否异常。</summary>
    public bool IsAbnormal => State == SeatState.Abnormal;

    /// <summary>是否正常。</summary>
    public bool IsNormal => State == SeatState.Normal;

    /// <summary>状态是否未知。</summary>
    public bool IsUnknown => State == SeatState.Unknown;
}
