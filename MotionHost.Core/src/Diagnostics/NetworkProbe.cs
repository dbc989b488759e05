/*
 * Gathers network-side evidence for diagnostics. GetAdapters lists local adapters with their IPv4
 * addresses and a virtual flag. FindAdapterForSubnet maps a target IP to the listed adapter on its
 * subnet. PingAsync measures ICMP loss and average round trip, and IsTcpPortReachableAsync tries a
 * TCP connect with a timeout. Most failures become empty, partial or false results, while
 * cancellation from the caller's token is rethrown by the two async probes.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace MotionHost.Core.Diagnostics;

/// <summary>一块网卡.</summary>
public sealed class NetworkAdapterInfo
{
    public required string Name { get; init; }
    public required string Description { get; init; }
    public required bool IsUp { get; init; }
    public required long SpeedBps { get; init; }
    public required string[] IPv4 { get; init; }

    /// <summary>VPN / 虚拟网卡. 这类网卡会抢路由.</summary>
    public required bool IsVirtual { get; init; }

    /// <summary>人能看懂的链路速率.</summary>
    public string SpeedText => SpeedBps > 0 ? $"{SpeedBps / 1_000_000.0:0.#} Mbps" : "-";
}

/// <summary>ICMP 探测结果.</summary>
public sealed class PingResult
{
    public required string Address { get; init; }
    public required int Sent { get; init; }
    public required int Received { get; init; }
    public required double AvgRttMs { get; init; }
    public string? Error { get; init; }

    /// <summary>
    /// Rounded, and zero when nothing was sent. Example: 3 sent and 1 received gives 200 / 3 =
    /// 66.7, shown as 67.
    /// </summary>
    public int LossPercent => Sent == 0 ? 0 : (int)Math.Round((Sent - Received) * 100.0 / Sent);

    /// <summary>发出去 N 个一个都没回 —— 这是「对端根本不在这个网段 / 链路不通」的最硬证据.</summary>
    public bool AllLost => Sent > 0 && Received == 0;
}

/// <summary>
/// 网络侧探测.
/// </summary>
public static class NetworkProbe
{
    /// <summary>VPN / 虚拟网卡的关键字. 命中任一就认为它在抢路由.</summary>
    private static readonly string[] VpnAdapterKeywords =
    [
        "wintun", "wireguard", "openvpn", "tap-windows", "tap-win32", "vpn",
        "hyper-v", "vmware", "virtualbox host-only",
    ];

    /// <summary>QoS 写包过滤 / WAN 微端口这类系统伪适配器, 留着既吵又无用, 一律过滤掉.</summary>
    private static readonly string[] PseudoAdapterKeywords =
    [
        "Filter-", "Scheduler-", "WAN Miniport", "Kernel Debug", "Filter Driver-",
    ];

    /// <summary>
    /// Case-insensitive substring match against both description and name; any keyword hit drops
    /// the adapter.
    /// </summary>
    private static bool IsPseudoAdapter(string description, string name)
        => PseudoAdapterKeywords.Any(k =>
            description.Contains(k, StringComparison.OrdinalIgnoreCase)
            || name.Contains(k, StringComparison.OrdinalIgnoreCase));

    /// <summary>本机当前有用的网卡. 回环不算 —— 它永远在线, 拿来做诊断毫无意义.</summary>
    public static IReadOnlyList<NetworkAdapterInfo> GetAdapters()
    {
        var result = new List<NetworkAdapterInfo>();
        try
        {
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                if (IsPseudoAdapter(ni.Description ?? "", ni.Name ?? "")) continue;

                var ips = Array.Empty<string>();
                try
                {
                    // Only IPv4 unicast addresses are kept; on failure ips stays empty and the
                    // adapter is still listed.
                    ips = ni.GetIPProperties().UnicastAddresses
                        .Where(v => v.Address.AddressFamily == AddressFamily.InterNetwork)
                        .Select(v => v.Address.ToString())
                        .ToArray();
                }
                catch (Exception)
                {
                    // 某些适配器取不到属性, 照样列出来给人看.
                }

                var description = ni.Description ?? "";
                // IsVirtual matches the VPN keywords against the description only, whereas the
                // pseudo-adapter filter also checks the name.
                result.Add(new NetworkAdapterInfo
                {
                    Name = ni.Name,
                    Description = description,
                    IsUp = ni.OperationalStatus == OperationalStatus.Up,
                    SpeedBps = SafeSpeed(ni),
                    IPv4 = ips,
                    IsVirtual = VpnAdapterKeywords.Any(k => description.Contains(k, StringComparison.OrdinalIgnoreCase)),
                });
            }
        }
        catch (NetworkInformationException)
        {
            // 枚举本身失败时返回已经收集到的网卡.
        }
        return result;
    }

    private static long SafeSpeed(NetworkInterface ni)
    {
        // -1 marks a speed the interface would not report, which SpeedText turns into a dash.
        try { return ni.Speed; } catch (Exception) { return -1; }
    }

    /// <summary>
    /// 按目标 IP 找出它应该走的那块本机网卡: 与目标同网段的那块. 找不到就返回 null.
    /// </summary>
    public static NetworkAdapterInfo? FindAdapterForSubnet(IReadOnlyList<NetworkAdapterInfo> adapters, string targetIp)
    {
        // Unparsable or non-IPv4 targets give null without touching the interfaces.
        if (!IPAddress.TryParse(targetIp, out var target) || target.AddressFamily != AddressFamily.InterNetwork)
            return null;

        // Interfaces are enumerated afresh here; the adapters list is used only to map the
        // matching interface name back to its info object.
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            UnicastIPAddressInformationCollection units;
            try { units = ni.GetIPProperties().UnicastAddresses; }
            catch (Exception) { continue; }

            foreach (var unit in units)
            {
                if (unit.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                if (unit.IPv4Mask is null) continue;
                if (!IsSameSubnet(unit.Address, target, unit.IPv4Mask)) continue;

                // Returns at the first interface that has a same-subnet IPv4 address. If that name
                // is absent from adapters, such as a filtered pseudo adapter, the result is null
                // even when a later interface would also match.
                return adapters.FirstOrDefault(v => v.Name == ni.Name);
            }
        }
        return null;
    }

    private static bool IsSameSubnet(IPAddress a, IPAddress b, IPAddress mask)
    {
        var ab = a.GetAddressBytes();
        var bb = b.GetAddressBytes();
        var mb = mask.GetAddressBytes();
        if (ab.Length != bb.Length || ab.Length != mb.Length) return false;
        for (int i = 0; i < ab.Length; i++)
            if ((ab[i] & mb[i]) != (bb[i] & mb[i])) return false;
        return true;
    }

    /// <summary>
    /// ping 探一个地址连发 N 个, 看它是否可达 —— 「设备不在同一网段 → 连不上」
    /// 这条最常见的结论, 不探就只能靠猜对方的 IP。
    /// </summary>
    public static async Task<PingResult> PingAsync(string address, int count = 4, int timeoutMs = 1000, CancellationToken ct = default)
    {
        var received = 0;
        var totalRtt = 0.0;
        try
        {
            using var ping = new Ping();
            // The token is checked before each send; a send already in flight is not interrupted
            // by it.
            for (int i = 0; i < count; i++)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    var reply = await ping.SendPingAsync(address, timeoutMs).ConfigureAwait(false);
                    if (reply.Status == IPStatus.Success)
                    {
                        received++;
                        totalRtt += reply.RoundtripTime;
                    }
                }
                catch (PingException)
                {
                    // 单发失败不影响整体统计 —— 这里要的是丢包率, 不是某一次的成败.
                }
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Any other failure ends the loop and returns the replies counted so far with the
            // exception message, and the average is forced to zero.
            return new PingResult { Address = address, Sent = count, Received = received, AvgRttMs = 0, Error = ex.Message };
        }

        // The average covers successful replies only. Example: replies of 2 ms and 4 ms out of 4
        // sends give Received 2, AvgRttMs 3 and 50 percent loss.
        return new PingResult
        {
            Address = address,
            Sent = count,
            Received = received,
            AvgRttMs = received == 0 ? 0 : totalRtt / received,
        };
    }

    /// <summary>
    /// 试连一个 TCP 端口, 能建连就返回 true. 用来确认「设备到底有没有挂在这个 IP 上」 ——
    /// ping 不通不代表没有：设备防火墙常常只丢弃 ICMP、放行 TCP。
    /// </summary>
    public static async Task<bool> IsTcpPortReachableAsync(string host, int port, int timeoutMs = 1500, CancellationToken ct = default)
    {
        try
        {
            using var client = new TcpClient();
            // The linked source fires on either the caller's token or the timeout, so one token
            // covers both.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(timeoutMs);
            await client.ConnectAsync(host, port, timeout.Token).ConfigureAwait(false);
            // A timeout cancels through the linked source but is not rethrown, because the
            // caller's token is not set, so it ends in the general catch as false; refused
            // connections do the same.
            return client.Connected;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception) { return false; }
    }
}
