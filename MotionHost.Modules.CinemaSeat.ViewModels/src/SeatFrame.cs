using System.Buffers.Binary;

namespace MotionHost.Modules.CinemaSeat.ViewModels;

/// <summary>
/// PLC 推送的数据帧（58 字节）。
/// <para>
/// PLC 使用 BIN16 类型的 D 寄存器，以小端字节序推送：<br/>
/// D0–D23   每个字 = 1 个座位状态（0 正常 / -1 异常 / 其它 未知）<br/>
/// D24       整体状态（0 / -1 / 未知）<br/>
/// D25–D28   64 位心跳计数器
/// </para>
/// </summary>
public readonly struct SeatFrame
{
    /// <summary>座位行数。</summary>
    public const int RowCount = 4;

    /// <summary>每行座位数。</summary>
    public const int SeatsPerRow = 6;

    /// <summary>座位总数 = 4 × 6 = 24。</summary>
    public const int SeatCount = RowCount * SeatsPerRow;

    /// <summary>帧长度（字节）= (24 座位 + 1 汇总 + 64 位心跳) × 2。</summary>
    public const int FrameLength = (SeatCount + 1 + 4) * 2;

    /// <summary>24 个座位状态，按「第几行 × 6 + 第几座」排列。</summary>
    public SeatState[] SeatStates { get; private init; }

    /// <summary>PLC 报告的整体状态（D24）。</summary>
    public SeatState OverallState { get; private init; }

    /// <summary>64 位心跳计数器（D25–D28）。</summary>
    public ulong HeartBeat { get; private init; }

    /// <summary>
    /// 尝试解析 58 字节 UDP 数据报。
    /// </summary>
    /// <returns>长度是否合法。</returns>
    public static bool TryParse(ReadOnlySpan<byte> data, out SeatFrame frame)
    {
        // Only an exact 58-byte datagram is accepted; shorter, longer or empty input yields the
        // default frame, whose SeatStates is null.
        if (data.Length != FrameLength)
        {
            frame = default;
            return false;
        }

        // Words 0 to 23 sit at byte offsets 0 to 46, two bytes each, so seat i is read from offset
        // i × 2.
        var seats = new SeatState[SeatCount];
        for (var i = 0; i < SeatCount; i++)
            seats[i] = ToSeatState(BinaryPrimitives.ReadInt16LittleEndian(data.Slice(i * 2, 2)));

        // The summary word starts at byte 48 (24 × 2), and the heartbeat fills the last eight
        // bytes, 50 to 57.
        frame = new SeatFrame
        {
            SeatStates = seats,
            OverallState = ToSeatState(BinaryPrimitives.ReadInt16LittleEndian(data.Slice(48, 2))),
            HeartBeat = BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(50, 8)),
        };
        // Any 16-bit value is accepted here; values other than 0 and -1 only become Unknown, never
        // a parse failure.
        return true;
    }

    /// <summary>把 PLC 上送的 16 位有符号整数解释为座位状态。</summary>
    public static SeatState ToSeatState(short raw) => raw switch
    {
        0 => SeatState.Normal,
        -1 => SeatState.Abnormal,
        _ => SeatState.Unknown,
    };

    /// <summary>座位编号（第几行、第几座）映射为数组下标。</summary>
    public static int IndexOf(int row, int seat) => (row - 1) * SeatsPerRow + (seat - 1);

    /// <summary>
    /// 心跳计数是否比上一次记录的新。
    /// </summary>
    public static bool IsNewer(ulong heartBeat, ulong previous) =>
        unchecked((long)(heartBeat - previous) > 0);
}
