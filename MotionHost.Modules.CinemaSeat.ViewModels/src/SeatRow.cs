/*
 * Pairs a row number with its seat items so a view can lay out the grid row by row. It only stores
 * what it is given.
 */
namespace MotionHost.Modules.CinemaSeat.ViewModels;

/// <summary>
/// 座位行，把一行的 6 个座位组织为显示方阵用的一行。
/// </summary>
public class SeatRow
{
    public SeatRow(int row, IReadOnlyList<SeatItem> seats)
    {
        Row = row;
        Seats = seats;
    }

    /// <summary>第几行（1~4）。</summary>
    public int Row { get; }

    /// <summary>本行的 6 个座位，从左到右。</summary>
    public IReadOnlyList<SeatItem> Seats { get; }
}
