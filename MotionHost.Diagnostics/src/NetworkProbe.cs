/*
 * Static probes over the local network stack, each independent of any device protocol. GetAdapters
 * snapshots the machine's interfaces into NetworkAdapterInfo records, skipping loopback and
 * filter-style pseudo interfaces. FindAdapterForSubnet takes that list and a target address,
 * re-reads the live interfaces to find one whose IPv4 subnet contains the target, and maps it back
 * by name. PingAsync and IsTcpPortReachableAsync check reachability; they turn failures into
 * results and let only caller cancellation escape.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace MotionHost.Diagnostics;

/// <summary>
/// 本机网络的观测探针: 列本机网卡, 判断目标属于哪个子网, ping 测连通性, 测 TCP 端口可达. 都不依赖具体设备.
/// </summary>
public static class NetworkProbe
{
    /// <summary>VPN / 虚拟网卡的描述关键字, 大小写不敏感.</summary>
    private static readonly string[] VpnAdapterKeywords =
    {
        "wintun", "wireguard", "openvpn", "tap-windows", "tap-win32",
        "vpn", "hyper-v", "vmware", "virtualbox host-only",
    };

    /// <summary>排除系统附加在网卡上的过滤驱动这类伪网卡的名称关键字.</summary>
    private static readonly string[] PseudoAdapterKeywords = { "Filter-", "Scheduler-", "WAN Miniport", "Kernel Debug", "Filter Driver-" };

    /// <summary>
    /// A keyword matches anywhere in either the description or the name, ignoring case; for
    /// example, any description containing "WAN Miniport" is skipped.
    /// </summary>
    private static bool IsPseudoAdapter(string description, string name)
        => PseudoAdapterKeywords.Any(k =>
            description.Contains(k, StringComparison.OrdinalIgnoreCase)
            || name.Contains(k, StringComparison.OrdinalIgnoreCase));

    /// <summary>枚举本机网卡(不含回环和伪网卡). 每块卡的地址查询都隔离异常, 单块坏掉不影响其它.</summary>
    public static IReadOnlyList<NetworkAdapterInfo> GetAdapters()
    {
        var list = new List<NetworkAdapterInfo>();
        // Only NetworkInformationException is caught around the loop, and it returns whatever
        // adapters were collected so far, possibly none.
        try
        {
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.NetworkInterfaceType is NetworkInterfaceType.Loopback)
                {
                    continue;
                }

                // A null description or name becomes empty, so the keyword checks never see null.
                string desc = ni.Description ?? "";
                string name = ni.Name ?? "";

                // 过滤系统附加在网卡上的伪网卡: 不是真实硬件, 不该算作状态类证据.
                if (IsPseudoAdapter(desc, name))
                {
                    continue;
                }

                string[] ipv4;
                try
                {
                    // Only IPv4 unicast addresses are kept, so an adapter with nothing but IPv6
                    // addresses gets an empty array.
                    ipv4 = ni.GetIPProperties().UnicastAddresses
                        .Where(v => v.Address.AddressFamily == AddressFamily.InterNetwork)
                        .Select(v => v.Address.ToString())
                        .ToArray();
                }
                catch (Exception)
                {
                    // If one adapter's addresses cannot be read, the adapter is still recorded,
                    // just without addresses.
                    ipv4 = Array.Empty<string>();
                }

                // IsVirtual checks only the description, whereas the pseudo-adapter filter above
                // checks both description and name.
                list.Add(new NetworkAdapterInfo
                {
                    Name = ni.Name ?? "",
                    Description = desc,
                    IsUp = ni.OperationalStatus == OperationalStatus.Up,
                    SpeedBps = SafeSpeed(ni),
                    IPv4 = ipv4,
                    IsVirtual = VpnAdapterKeywords.Any(k => desc.Contains(k, StringComparison.OrdinalIgnoreCase)),
                });
            }
        }
        catch (NetworkInformationException)
        {
        }

        return list;
    }

    private static long SafeSpeed(NetworkInterface ni)
    {
        try
        {
            // Any exception while reading Speed becomes -1, the value that SpeedText renders as a
            // dash.
            return ni.Speed;
        }
        catch (Exception)
        {
            return -1;
        }
    }

    /// <summary>
    /// 找出 <paramref name="targetIp"/> 落在哪块本机网卡的子网内. 目标不是合法的 IPv4 地址,
    /// 或没有网卡的子网覆盖它时返回 <c>null</c>.
    /// </summary>
    public static NetworkAdapterInfo FindAdapterForSubnet(IReadOnlyList<NetworkAdapterInfo> adapters, string targetIp)
    {
        // Host names and IPv6 literals both return null here; only a parsed IPv4 address
        // continues.
        if (!IPAddress.TryParse(targetIp, out var target) || target.AddressFamily != AddressFamily.InterNetwork)
        {
            return null;
        }

        // The live interfaces are enumerated again because the supplied records hold address
        // strings but no masks. The first matching interface wins, and it is mapped back to the
        // supplied list by Name, so an interface absent from that list yields null.
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            UnicastIPAddressInformationCollection unicast;
            try
            {
                unicast = ni.GetIPProperties().UnicastAddresses;
            }
            catch (Exception)
            {
                // An interface whose properties cannot be read is skipped instead of aborting the
                // search.
                continue;
            }

            foreach (var v in unicast)
            {
                if (v.Address.AddressFamily != AddressFamily.InterNetwork || v.IPv4Mask is null)
                {
                    continue;
                }

                if (IsSameSubnet(v.Address, target, v.IPv4Mask))
                {
                    return adapters.FirstOrDefault(a => a.Name == ni.Name);
                }
            }
        }

        return null;
    }

    private static bool IsSameSubnet(IPAddress a, IPAddress b, IPAddress mask)
    {
        var ba = a.GetAddressBytes();
        var bb = b.GetAddressBytes();
        var bm = mask.GetAddressBytes();
        if (ba.Length != bb.Length || ba.Length != bm.Length)
        {
            return false;
        }

        for (int i = 0; i < ba.Length; i++)
        {
            if ((ba[i] & bm[i]) != (bb[i] & bm[i]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// ICMP 回显测试. 多次发送, 取丢包率与平均往返.
    /// </summary>
    public static async Task<PingResult> PingAsync(string address, int count = 4, int timeoutMs = 1000, CancellationToken ct = default)
    {
        int received = 0;
        double totalRtt = 0;
        try
        {
            // One Ping instance is reused for all attempts, which are sent one after another, each
            // with its own timeout.
            using var ping = new Ping();
            for (int i = 0; i < count; i++)
            {
                // Cancellation is checked only between attempts; a send already in progress runs
                // until it gets a reply or times out.
                ct.ThrowIfCancellationRequested();
                // A PingException on one attempt counts as a lost reply, and the loop continues
                // with the next attempt.
                try
                {
                    var reply = await ping.SendPingAsync(address, timeoutMs).ConfigureAwait(false);
                    // Any non-success status, such as a timeout, is simply counted as lost.
                    if (reply.Status == IPStatus.Success)
                    {
                        received++;
                        totalRtt += reply.RoundtripTime;
                    }
                }
                catch (PingException)
                {
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that the general catch below does not turn it into an
            // error result.
            throw;
        }
        catch (Exception ex)
        {
            // Sent reports the requested count even if the failure stopped the loop early, and
            // AvgRttMs is zero.
            return new PingResult { Address = address, Sent = count, Received = received, AvgRttMs = 0, Error = ex.Message };
        }

        // For example, count 4 with replies of 10, 12 and 14 ms gives Received 3 and AvgRttMs 12.
        // A count of 0 skips the loop and gives all zeros.
        return new PingResult
        {
            Address = address,
            Sent = count,
            Received = received,
            AvgRttMs = received == 0 ? 0 : totalRtt / received,
        };
    }

    /// <summary>
    /// 单次 TCP 端口可达测试. 超时或连接失败返回 <c>false</c>; 只有调用方取消时才抛出.
    /// </summary>
    public static async Task<bool> IsTcpPortReachableAsync(string host, int port, int timeoutMs = 1500, CancellationToken ct = default)
    {
        try
        {
            using var client = new TcpClient();
            // The linked source fires either when the caller cancels or after timeoutMs, so one
            // token covers both cases.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(timeoutMs);
            await client.ConnectAsync(host, port, timeout.Token).ConfigureAwait(false);
            return client.Connected;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The filter rethrows only when the caller's token is cancelled. A cancellation caused
            // by the timeout alone falls through to the catch below and returns false.
            throw;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
