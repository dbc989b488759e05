namespace MotionHost.Core;

/// <summary>
/// 接收侧诊断：丢包检测 + 单帧耗时
/// </summary>
/// <remarks>
/// 纯逻辑类，刻意不依赖任何采集/UI代码，便于单元测试。
///
/// 丢包检测：收到的序列号应当恰好等于上一个 +1；更大的跳变说明报文在网络上丢了。
/// </remarks>
public sealed class ReceiveDiagnostics
{
    /// <summary>
    /// 是否已收到过序列号.
    /// 首次收包前为 false，首包只建立基线，不计为丢包。
    /// </summary>
    private bool _hasLastSequence;
    /// <summary>
    /// Only meaningful once _hasLastSequence is true; zero is a real sequence value, not a marker.
    /// </summary>
    private uint _lastSequence;

    /// <summary>
    /// 是否记录逐包丢包诊断日志。默认关闭。
    /// </summary>
    public static bool VerbosePacketLossLogging { get; set; }

    /// <summary>
    /// 检测到的丢包总数（累计跳变量的和）.
    /// </summary>
    public long LostPacketCount { get; private set; }

    /// <summary>
    /// 重新同步次数：序列号重复，或跳变超过 ResyncThreshold 且与收包间隔不符.
    /// </summary>
    public long ResyncCount { get; private set; }

    /// <summary>
    /// 超过 SlowFrameThresholdMs 的渲染帧个数.
    /// </summary>
    public long SlowFrameCount { get; private set; }

    /// <summary>
    /// 最大单帧耗时（毫秒）
    /// </summary>
    public double MaxFrameMs { get; private set; }

    /// <summary>
    /// 最大单帧分发耗时（毫秒）
    /// </summary>
    public double MaxDispatchMs { get; private set; }

    /// <summary>预期收包间隔（毫秒）。</summary>
    public const double NominalPacketIntervalMs = 10d;

    /// <summary>
    /// 跳变超过该值时，只有与本地收包间隔相符才计为丢包，否则视为重新同步。
    /// </summary>
    public const uint ResyncThreshold = 1000u;

    /// <summary>
    /// 单帧耗时告警阈值（毫秒）
    /// </summary>
    public const double SlowFrameThresholdMs = 30.0;

    /// <summary>
    /// 重置统计. 一次吞吐周期开始时调用，使统计量与该周期对应.
    /// </summary>
    public void Reset()
    {
        // The baseline flag is cleared as well, so the first packet after a reset is not counted
        // against the old sequence.
        _hasLastSequence = false;
        _lastSequence = 0;
        LostPacketCount = 0;
        ResyncCount = 0;
        SlowFrameCount = 0;
        MaxFrameMs = 0;
        MaxDispatchMs = 0;
    }

    /// <summary>
    /// 接收线程逐包上报序列号.
    /// </summary>
    /// <param name="sequenceCount">收到的序列号</param>
    /// <param name="sinceLastPacketMs">上一个包到本包的本地间隔（毫秒）；首包传 -1</param>
    /// <returns>本包判定的丢包数（无丢包/重新同步返回 0）</returns>
    /// <remarks>
    /// 判定分三档（阈值见 ResyncThreshold）：
    /// gap 不超过阈值：gap-1 个报文丢失；
    /// gap 超过阈值但与收包间隔相符：同样计为丢包；
    /// gap 超过阈值且与收包间隔不符：视为重新同步。
    /// </remarks>
    public int OnPacket(uint sequenceCount, double sinceLastPacketMs = -1)
    {
        // The first packet only records the baseline and never counts as loss.
        if (!_hasLastSequence)
        {
            _hasLastSequence = true;
            _lastSequence = sequenceCount;
            return 0;
        }

        // uint 无符号相减自然回绕：…FFFFFFFF → 0 记作 gap == 1（正常），
        // 而非被误判为 0xFFFFFFFF 个丢包
        uint gap = sequenceCount - _lastSequence;
        // The baseline moves on every packet, including resyncs, so the next gap is measured from
        // the new numbering.
        _lastSequence = sequenceCount;

        if (gap == 1) return 0;
        if (gap == 0)
        {
            // 重复序列号：视为重新同步
            ResyncCount++;
            return 0;
        }

        // Example: gap 5000 with 50000 ms elapsed expects 5000 packets, which falls within 2500 to
        // 10000, so it counts as loss; the same gap after 20 ms counts as a resync.
        if (gap > ResyncThreshold && !MatchesElapsedTime(gap, sinceLastPacketMs))
        {
            // 大跳变且与收包间隔不符：视为重新编号
            ResyncCount++;
            return 0;
        }

        // gap-1 个报文未到达
        int lost = (int)gap - 1;
        LostPacketCount += lost;
        return lost;
    }

    /// <summary>
    /// 大跳变是否与本地收包间隔相符（按预期间隔换算，允许 0.5～2 倍）。
    /// </summary>
    private static bool MatchesElapsedTime(uint gap, double sinceLastPacketMs)
    {
        // A zero or negative interval, as the first-packet default of -1 gives, can never confirm
        // a large jump.
        if (sinceLastPacketMs <= 0) return false;
        double expected = sinceLastPacketMs / NominalPacketIntervalMs;
        return gap >= expected * 0.5 && gap <= expected * 2.0;
    }

    /// <summary>
    /// 记录一帧的耗时.
    /// </summary>
    /// <param name="frameMs">整帧总耗时</param>
    /// <param name="dispatchMs">报文分发耗时</param>
    /// <returns>是否超过阈值</returns>
    public bool OnFrameCompleted(double frameMs, double dispatchMs)
    {
        // The maxima grow until Reset; a slow frame still updates them.
        if (frameMs > MaxFrameMs) MaxFrameMs = frameMs;
        if (dispatchMs > MaxDispatchMs) MaxDispatchMs = dispatchMs;

        // A frame of exactly 30 ms is not counted as slow.
        if (frameMs <= SlowFrameThresholdMs) return false;
        SlowFrameCount++;
        return true;
    }
}
