namespace MotionHost.Diagnostics;

/// <summary>
/// 本机的一块网卡. 把关键的几条读数摆在一起: <see cref="IsUp"/> 表示网卡是否处于工作状态, <see cref="SpeedBps"/>
/// 是协商出来的速率, <see cref="IPv4"/> 用来判断目标机是不是落在这块卡上.
///
/// VPN 或虚拟网卡(Hyper-V/VMware 等)接管路由后, 到设备的包可能从错误的卡出去,
/// <see cref="IsVirtual"/> 把这类网卡标出来.
/// </summary>
public sealed class NetworkAdapterInfo
{
    public required string Name { get; init; }
    public required string Description { get; init; }
    public required bool IsUp { get; init; }

    /// <summary>协商速率, bit/s. 取不到时为 <c>-1</c>.</summary>
    public required long SpeedBps { get; init; }

    public required string[] IPv4 { get; init; }

    /// <summary>疑似虚拟/VPN 接口(TAP/wintun/Hyper-V 等).</summary>
    public required bool IsVirtual { get; init; }

    /// <summary>
    /// 1_000_000_000 bit/s gives "1000 Mbps" and 100_500_000 gives "100.5 Mbps". Zero or -1
    /// (unknown) shows "-".
    /// </summary>
    public string SpeedText => SpeedBps > 0 ? $"{SpeedBps / 1_000_000.0:0.#} Mbps" : "-";
}
