/*
 * Holds the outcome of one ping run and derives the loss percentage and a total-loss flag from its
 * counts.
 */
namespace MotionHost.Diagnostics;

/// <summary>
/// ICMP 回显结果: 发送次数、收到回应的次数与平均往返时间.
/// </summary>
public sealed class PingResult
{
    public required string Address { get; init; }
    public required int Sent { get; init; }
    public required int Received { get; init; }
    public required double AvgRttMs { get; init; }

    /// <summary>测试过程中出现的异常信息, 与「对端不回应」区分开.</summary>
    public string Error { get; init; }

    /// <summary>
    /// Loss is rounded to the nearest percent, so 3 sent and 2 received gives 33. Zero sent gives 0
    /// loss, and AllLost is false.
    /// </summary>
    public int LossPercent => Sent == 0 ? 0 : (int)Math.Round((Sent - Received) * 100.0 / Sent);
    public bool AllLost => Sent > 0 && Received == 0;
}
