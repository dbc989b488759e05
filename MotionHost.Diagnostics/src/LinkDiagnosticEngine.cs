/*
 * Runs a read-only self-check of the link between this PC and the motion platform and collects the
 * findings into one DiagnosticReport. RunAsync samples host scheduling health once and reads the
 * adapter list once. It then appends items from a fixed sequence of checks: host, adapters, main
 * socket, broadcast discovery, ping and receive statistics, then TCP ports. The synchronous checks
 * are lazy iterators that AddRange enumerates, and the async ones return ready lists. Last,
 * LinkVerdict.Judge combines the caller's device states with that same host snapshot into the
 * verdict.
 */
using System.Net.NetworkInformation;
using MotionHost.Core;
using MotionHost.Core.Diagnostics;

namespace MotionHost.Diagnostics;

/// <summary>
/// 跑一遍只读的链路自检。
///
/// 与已有诊断的关系:
///   - MotorStateDiagnosticEngine 判断「为什么电机不动」, 关注的是平台内部状态。
///   - LinkDiagnosticEngine 判断「为什么连不上 / 收不到包」, 关注的是 PC 到平台之间这条链路。
/// 两者互补, 不替代。设备判"运行异常"不出声这件事由它们共同覆盖。
///
/// 入口必须只有一个: RunAsync。
/// 之所以不拆成独立方法让各个面板分别调用, 是因为那样无法在同一份报告里给出综合裁决。
/// </summary>
public sealed class LinkDiagnosticEngine
{
    /// <summary>
    /// 广播搜索的总等待窗口。
    ///
    /// 2000ms 的理由: 运动平台的搜索应答任务逐块网卡、逐设备地扫, 按此前在同机上的实测,
    /// 启用 3 块网卡时要 220-300ms 才发完第一条应答 (统计文档 D-13)。
    /// 1000ms 时单次搜索能找全, 但在负载下偶尔只回一台, 诊断必须更稳, 所以再拉长一倍。
    /// </summary>
    public const int DiscoveryWindowMs = 2000;

    /// <summary>
    /// Expression-bodied, so the category text is looked up again on every access rather than
    /// cached.
    /// </summary>
    private static string CatHost => DiagnosticText.Get("LangResDiagCategoryHost", "本机");

    public async Task<DiagnosticReport> RunAsync(
        MotionBase motionBase,
        IReadOnlyList<DeviceStatus> devices,
        IReadOnlyList<TcpProbeTarget> tcpProbes,
        CancellationToken ct = default)
    {
        // Items keep the order in which the checks run, and later advice relies on it: the
        // link-down hint tells the reader to look at the discovery and ping items above it.
        var items = new List<DiagnosticItem>();

        // Host health is sampled once. The same snapshot picks the CheckHost branch and is passed
        // to LinkVerdict.Judge, so both use identical numbers even if the monitor updates during
        // the slower network checks.
        var host = ReadHostHealth();
        items.AddRange(CheckHost(host));

        // The adapter list is read once and shared. CheckAdapters reports on it, and discovery
        // counts the up adapters from this same list for its detail text.
        var adapters = NetworkProbe.GetAdapters();
        items.AddRange(CheckAdapters(adapters, motionBase));
        items.AddRange(CheckMainLinkSocket(motionBase));
        // Discovery alone holds the run for DiscoveryWindowMs. A cancellation during that wait
        // propagates out of RunAsync instead of being recorded as an item.
        items.AddRange(await DiscoverDevicesAsync(motionBase, adapters, ct).ConfigureAwait(false));
        items.AddRange(await CheckLinkQualityAsync(motionBase, ct).ConfigureAwait(false));
        // TCP targets are probed after the UDP checks and one at a time, so each probe adds to the
        // total run time.
        items.AddRange(await ProbeTcpTargetsAsync(tcpProbes, ct).ConfigureAwait(false));

        var verdict = LinkVerdict.Judge(devices, host);

        // The timestamp is taken after every check has finished, so it marks the end of the run,
        // not its start.
        return new DiagnosticReport(DateTime.UtcNow, items, devices, verdict);
    }

    /// <summary>
    /// 读取本进程的调度健康度。
    /// 只读全局单例, 随手调用不会触发任何开销。
    ///
    /// 暴露成 public static 的原因: 让其他调用方通过公开入口用上同一份判据,
    /// 而不是再抄一遍可能漂移的副本。
    /// </summary>
    public static HostHealth ReadHostHealth()
    {
        // Every HostHealth property is assigned here, so a negative SystemCpuPercent comes from
        // the monitor, not from the class default of -1.
        var monitor = ThreadPoolLatencyMonitor.Default;

        return new HostHealth
        {
            MaxThreadPoolLatencyMs = monitor.MaxLatencyMs,
            SystemCpuPercent = monitor.LastSystemCpuPercent,
            ProcessCpuPercent = monitor.LastProcessCpuPercent,
            SlowSampleCount = monitor.SlowSampleCount,
        };
    }

    private static IEnumerable<DiagnosticItem> CheckHost(HostHealth host)
    {
        // The detail reads values that HostHealth does not carry (last latency, GC pause, log
        // write times) straight from the monitor at this moment. The branch below is chosen from
        // the snapshot passed in.
        var monitor = ThreadPoolLatencyMonitor.Default;
        var detail = DiagnosticText.Format(
            "LangResDiagHostDetail",
            "排队延迟: 最近 {0:0}ms / 峰值 {1:0}ms / 慢采样 {2} 次\nGC 暂停: 最近一次慢采样里 {3:0}ms\n日志写盘: 最近 {4:0.#}ms / 峰值 {5:0.#}ms",
            monitor.LastLatencyMs,
            monitor.MaxLatencyMs,
            monitor.SlowSampleCount,
            monitor.LastGcPauseMs,
            monitor.LastLogWriteMs,
            monitor.MaxLogWriteMs);

        // Branch order matters: IsStarvedByOtherProcesses is consulted only once a stall is known.
        // Example: a peak of 620ms with system 85% and process 4% gives the starved warning. The
        // same peak with system CPU unavailable (-1) fails the 60% test and falls through to the
        // generic queued warning.
        if (!host.HasStalled)
        {
            yield return new DiagnosticItem(
                CatHost,
                DiagnosticText.Get("LangResDiagHostOk", "线程池调度正常"),
                DiagnosticLevel.Ok,
                detail);
        }
        else if (host.IsStarvedByOtherProcesses)
        {
            yield return new DiagnosticItem(
                CatHost,
                DiagnosticText.Format("LangResDiagHostStarved", "本机被别的进程抢走 CPU (峰值延迟 {0:0}ms)", host.MaxThreadPoolLatencyMs),
                DiagnosticLevel.Warning,
                detail,
                advice: DiagnosticText.Get("LangResDiagHostStarvedAdvice", "整机 CPU 很忙而本程序只占很小一块, 说明它的线程排不上 CPU, 收发会跟着停摆。关掉正在跑的编译/测试/杀毒全盘扫描/虚拟机等再试。"));
        }
        else
        {
            yield return new DiagnosticItem(
                CatHost,
                DiagnosticText.Format("LangResDiagHostQueued", "线程池出现过排队 (峰值延迟 {0:0}ms)", host.MaxThreadPoolLatencyMs),
                DiagnosticLevel.Warning,
                detail,
                advice: DiagnosticText.Get("LangResDiagHostQueuedAdvice", "线程池被占住时, 所有设备的收发循环和定时器会一起停摆, 表现成偶发掉线。若日志写盘耗时峰值也很高, 可能是磁盘或杀毒的文件过滤驱动拖慢了写日志。"));
        }

        // A negative SystemCpuPercent marks missing data. The CPU item is yielded in every case,
        // after the stall item, at Info level.
        var cpu = host.SystemCpuPercent < 0
            ? DiagnosticText.Get("LangResDiagCpuNoData", "取不到 CPU 数据")
            : DiagnosticText.Format("LangResDiagCpuDetail", "整机 {0:0}% / 本进程 {1:0}%", host.SystemCpuPercent, host.ProcessCpuPercent);

        yield return new DiagnosticItem(
            CatHost,
            DiagnosticText.Get("LangResDiagCpuTitle", "CPU 占用"),
            DiagnosticLevel.Info,
            cpu);
    }

    private static string CatNetwork => DiagnosticText.Get("LangResDiagCategoryNetwork", "网络配置");

    private static IEnumerable<DiagnosticItem> CheckAdapters(
        IReadOnlyList<NetworkAdapterInfo> adapters,
        MotionBase motionBase)
    {
        var up = DiagnosticText.Get("LangResDiagAdapterUp", "已启用");
        var down = DiagnosticText.Get("LangResDiagAdapterDown", "未启用");
        var noIPv4 = DiagnosticText.Get("LangResDiagAdapterNoIPv4", "无 IPv4");
        var virtTag = DiagnosticText.Get("LangResDiagAdapterVirtual", " [虚拟]");

        // Select is lazy, but string.Join below enumerates it at once. It builds one indented
        // two-line entry per adapter, down and virtual ones included.
        var list = adapters.Select(v =>
        {
            var state = v.IsUp ? up : down;
            var ip = v.IPv4.Length == 0 ? noIPv4 : string.Join(", ", v.IPv4);
            var tag = v.IsVirtual ? virtTag : "";
            return $"  {v.Name}{tag}: {state}  {v.SpeedText}  {ip}\n    {v.Description}";
        });
        yield return new DiagnosticItem(
            CatNetwork,
            DiagnosticText.Get("LangResDiagAdapterList", "网卡清单"),
            DiagnosticLevel.Info,
            string.Join("\n", list));

        // 本机 IP 配置与运动平台网段
        var expected = motionBase.MotionBaseIP;
        // The subnet check needs a platform IP. With none set, this pair of items is skipped and
        // the remaining adapter checks still run.
        if (!string.IsNullOrWhiteSpace(expected))
        {
            // A null result means no adapter shares the platform's subnet. That is an Error whose
            // detail lists every local IPv4 across all adapters.
            var adapter = NetworkProbe.FindAdapterForSubnet(adapters, expected);
            if (adapter == null)
            {
                yield return new DiagnosticItem(
                    CatNetwork,
                    DiagnosticText.Format("LangResDiagNoAdapterForSubnet", "没有任何网卡与运动平台 {0} 处在同一网段", expected),
                    DiagnosticLevel.Error,
                    DiagnosticText.Format("LangResDiagNoAdapterForSubnetDetail", "运动平台 IP: {0}\n本机 IPv4: {1}", expected, string.Join(", ", adapters.SelectMany(v => v.IPv4))),
                    advice: DiagnosticText.Get("LangResDiagNoAdapterForSubnetAdvice", "本机与运动平台必须在同一网段才能通信。检查本机 IP 设置, 或确认运动平台的 IP 是否被改过。"));
            }
            else
            {
                yield return new DiagnosticItem(
                    CatNetwork,
                    DiagnosticText.Format("LangResDiagAdapterForSubnet", "运动平台 {0} 走「{1}」", expected, adapter.Name),
                    DiagnosticLevel.Ok,
                    DiagnosticText.Format("LangResDiagAdapterForSubnetDetail", "网卡: {0}  {1}\n本机地址: {2}\n{3}", adapter.Name, adapter.SpeedText, string.Join(", ", adapter.IPv4), adapter.Description));
            }
        }

        // 启用的物理网卡数量 -- 多网卡时广播和收包的走向必须确认
        var physicalUp = adapters.Where(v => v.IsUp && !v.IsVirtual && v.IPv4.Length > 0).ToList();
        // Only adapters that are up, not virtual and carrying an IPv4 address are counted. A
        // single such adapter yields nothing here.
        if (physicalUp.Count > 1)
        {
            yield return new DiagnosticItem(
                CatNetwork,
                DiagnosticText.Format("LangResDiagMultipleNics", "本机有 {0} 块启用的物理网卡", physicalUp.Count),
                DiagnosticLevel.Warning,
                string.Join("\n", physicalUp.Select(v => $"  {v.Name}: {string.Join(", ", v.IPv4)}")),
                advice: DiagnosticText.Get("LangResDiagMultipleNicsAdvice", "多网卡时要确认设备网段确实走在预期的那块网卡上。排查链路问题时, 可以试着把设备接到另一块网卡上做对比。"));
        }

        // 虚拟网卡 -- 独立于 VPN 应用的网卡状态, 进程还活着就仍会在网络栈里插过滤驱动
        var virtuals = adapters.Where(v => v.IsVirtual).ToList();
        // Virtual adapters are counted whatever their up state, and each entry shows that state.
        if (virtuals.Count > 0)
        {
            yield return new DiagnosticItem(
                CatNetwork,
                DiagnosticText.Format("LangResDiagVirtualNics", "存在 {0} 个虚拟网卡 (VPN / 隧道)", virtuals.Count),
                DiagnosticLevel.Warning,
                string.Join("\n", virtuals.Select(v => $"  {v.Name}: {(v.IsUp ? up : down)}  {v.Description}")),
                advice: DiagnosticText.Get("LangResDiagVirtualNicsAdvice", "VPN 类软件会往网络栈里插过滤驱动, 即使断开连接、只要进程还在就仍然生效。排查链路问题时建议**彻底退出**这类软件的进程, 而不只是关掉它的开关。"));
        }
    }

    private static string CatQuality => DiagnosticText.Get("LangResDiagCategoryQuality", "链路质量");

    private static string NotSelected => DiagnosticText.Get("LangResDiagNotSelected", "(未选择)");

    private static IEnumerable<DiagnosticItem> CheckMainLinkSocket(MotionBase motionBase)
    {
        var cat = CatQuality;

        // An occupied port ends this check with a single Error. The socket detail and the buffer
        // size below are not reported in that case.
        if (motionBase.IsPortInUse)
        {
            yield return new DiagnosticItem(
                cat,
                DiagnosticText.Format("LangResDiagPortInUse", "本地端口 {0} 被占用", motionBase.HostPort),
                DiagnosticLevel.Error,
                DiagnosticText.Format("LangResDiagLocalEndpoint", "本机端点: {0}:{1}", motionBase.HostIP, motionBase.HostPort),
                advice: DiagnosticText.Get("LangResDiagPortInUseAdvice", "另一个程序(或本程序的另一个实例)占着这个端口, 数据收不进来。关掉它再试。"));
            yield break;
        }

        var rcv = motionBase.UdpActualReceiveBufferSize;
        var localEndPoint = motionBase.UdpLocalEndPoint?.ToString();
        // peer is null when no platform IP is set, because FormatEndpoint returns null for a blank
        // ip. Callers then fall back to the not-selected text.
        var peer = FormatEndpoint(motionBase.MotionBaseIP, motionBase.MotionBasePort);
        var err = string.IsNullOrWhiteSpace(motionBase.UdpErrorMessage)
            ? ""
            : "\n" + DiagnosticText.Format("LangResDiagLastError", "最近的错误: {0}", motionBase.UdpErrorMessage);

        // An unopened socket is reported at Info level. Advice is attached only when no platform
        // is selected at all.
        if (!motionBase.IsUdpOpened)
        {
            yield return new DiagnosticItem(
                cat,
                DiagnosticText.Get("LangResDiagSocketNotOpened", "主链路 socket 尚未建立"),
                DiagnosticLevel.Info,
                DiagnosticText.Format("LangResDiagSocketNotOpenedDetail", "目标运动平台: {0}\n收发任务在跑: {1}", peer ?? NotSelected, motionBase.IsUdpWorking) + err,
                advice: peer == null
                    ? DiagnosticText.Get("LangResDiagSocketNotOpenedAdvice", "还没有选择要连接的运动平台。先在主界面选设备并连接, 再回来跑一次诊断。")
                    : null);
            yield break;
        }

        // The local endpoint falls back in order: the bound socket endpoint, then the configured
        // HostIP:HostPort, then the unknown text.
        var detail = DiagnosticText.Format("LangResDiagSocketDetail", "本地端点: {0}\n运动平台: {1}\n收发任务在跑: {2}\n内核接收缓冲(SO_RCVBUF): {3} 字节",
            localEndPoint ?? FormatEndpoint(motionBase.HostIP, motionBase.HostPort) ?? DiagnosticText.Get("LangResDiagUnknown", "(未知)"), peer ?? NotSelected, motionBase.IsUdpWorking, rcv) + err;

        // Only a known size under 256 KiB (262144 bytes) warns. Example: 65536 warns, while 0 or a
        // negative value takes the Ok branch, as does any size of 256 KiB or more.
        if (rcv > 0 && rcv < 256 * 1024)
        {
            yield return new DiagnosticItem(
                cat,
                DiagnosticText.Format("LangResDiagBufferSmall", "接收缓冲偏小 ({0} 字节)", rcv),
                DiagnosticLevel.Warning,
                detail,
                advice: DiagnosticText.Get("LangResDiagBufferSmallAdvice", "本机一旦短暂卡顿, 缓冲不住的包会被内核直接丢掉。这通常是系统或网卡驱动限制了缓冲上限。"));
        }
        else
        {
            yield return new DiagnosticItem(
                cat,
                DiagnosticText.Get("LangResDiagSocketOk", "主链路 socket 正常"),
                DiagnosticLevel.Ok,
                detail);
        }
    }

    /// <summary>
    /// Returns null rather than an empty string for a blank ip, so callers can chain ?? fallbacks
    /// onto the result.
    /// </summary>
    private static string FormatEndpoint(string? ip, int port)
    {
        return string.IsNullOrWhiteSpace(ip) ? null : $"{ip}:{port}";
    }

    private static string CatDiscovery => DiagnosticText.Get("LangResDiagCategoryDiscovery", "设备发现");

    /// <summary>
    /// 在固定窗口内做一次广播搜索并收集应答, 结束后释放搜索器。
    /// </summary>
    private static async Task<IEnumerable<DiagnosticItem>> DiscoverDevicesAsync(
        MotionBase motionBase,
        IReadOnlyList<NetworkAdapterInfo> adapters,
        CancellationToken ct)
    {
        // items holds the results in order. found is filled from the searcher's event and may only
        // be touched under gate.
        var items = new List<DiagnosticItem>();
        var found = new List<SearchedReceiptDeviceConnectionInfo>();
        var gate = new object();

        var searcher = new MultiChannelMotionControllerSearcher();
        try
        {
            // The handler can be raised off the awaiting thread, so every access to found goes
            // through gate. Contains drops repeated replies according to the type's equality.
            searcher.FoundOneMotionController += (_, device) =>
            {
                lock (gate)
                {
                    if (!found.Contains(device))
                        found.Add(device);
                }
            };

            // Search starts the broadcast, and the fixed Delay is the only wait. Replies arriving
            // after it are not counted.
            searcher.Search();
            await Task.Delay(DiscoveryWindowMs, ct).ConfigureAwait(false);

            List<SearchedReceiptDeviceConnectionInfo> snapshot;
            // The event can still fire until Dispose, so the rest of the method reads a copy taken
            // under the lock.
            lock (gate)
            {
                snapshot = found.ToList();
            }

            // Zero replies is an Error whose detail counts the up adapters from the shared list.
            // Otherwise a single Ok item lists every device found.
            items.Add(snapshot.Count == 0
                ? new DiagnosticItem(
                    CatDiscovery,
                    DiagnosticText.Get("LangResDiagNoDeviceFound", "广播搜索没有发现任何运动平台"),
                    DiagnosticLevel.Error,
                    DiagnosticText.Format("LangResDiagNoDeviceFoundDetail", "在 {0} 块启用的网卡上搜索了 {1}ms", adapters.Count(v => v.IsUp), DiscoveryWindowMs),
                    advice: DiagnosticText.Get("LangResDiagNoDeviceFoundAdvice", "运动平台没上电、网线没通、或者不在本机任何网卡的网段内。先确认设备电源与网线, 再确认本机 IP 与设备在同一网段。"))
                : new DiagnosticItem(
                    CatDiscovery,
                    DiagnosticText.Format("LangResDiagDevicesFound", "发现 {0} 台运动平台", snapshot.Count),
                    DiagnosticLevel.Ok,
                    string.Join("\n", snapshot.Select(DescribeFoundDevice)),
                    advice: null));

            // 设备里配置的本机 IP 与实际地址不一致
            foreach (var d in snapshot.Where(v => !v.DynamicSession && !string.IsNullOrWhiteSpace(v.HostIP) && v.HostIP != v.FinderIP))
            {
                // Raised once per device that is not in a dynamic session and whose configured
                // HostIP differs from the local address the reply arrived on. The comparison is an
                // ordinal string comparison.
                items.Add(new DiagnosticItem(
                    CatDiscovery,
                    DiagnosticText.Format("LangResDiagHostIpMismatch", "运动平台 {0} 配置的本机 IP 与实际不符", d.MotionBaseIP),
                    DiagnosticLevel.Error,
                    DiagnosticText.Format("LangResDiagHostIpMismatchDetail", "运动平台里配置的本机 IP: {0}\n本机实际地址: {1}({2})", d.HostIP, d.FinderIP, d.FinderNetworkInterface?.Name),
                    advice: DiagnosticText.Get("LangResDiagHostIpMismatchAdvice", "运动平台只会把数据发给它配置里的那个本机 IP。两者不一致时能搜到设备却收不到数据。二选一: 把本机 IP 改成运动平台里配置的那个, 或把运动平台里配置的本机 IP 改成当前地址。")));
            }

            // IP 冲突
            var conflicts = searcher.DuplicateDeviceIPs.ToList();
            // DuplicateDeviceIPs is read from the searcher itself, so it must be read here, before
            // the finally block disposes it.
            if (conflicts.Count > 0)
            {
                items.Add(new DiagnosticItem(
                    CatDiscovery,
                    DiagnosticText.Format("LangResDiagIpConflict", "检测到 IP 冲突: {0}", string.Join(", ", conflicts)),
                    DiagnosticLevel.Error,
                    DiagnosticText.Get("LangResDiagIpConflictDetail", "同一个 IP 上有多台设备应答广播搜索"),
                    advice: DiagnosticText.Get("LangResDiagIpConflictAdvice", "两台运动平台撞了同一个 IP, 发往该地址的包会随机送到其中一台, 表现成时通时断、TFTP 读参数失败。把其中一台改成别的 IP。")));
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so RunAsync ends. Any other exception becomes a Warning
            // item carrying its message, and the method carries on.
            throw;
        }
        catch (Exception ex)
        {
            items.Add(new DiagnosticItem(
                CatDiscovery,
                DiagnosticText.Get("LangResDiagSearchFailed", "广播搜索失败"),
                DiagnosticLevel.Warning,
                ex.Message));
        }
        finally
        {
            // The searcher is disposed on every path, including cancellation and failure.
            searcher.Dispose();
        }

        // 主链路本身收到的 IP 冲突检测 -- 这条覆盖搜索没覆盖到的场景: 设备由动态会话持有时
        // MotionBase 依然会看到来自另一台设备的包, 搜索循环因设备处于动态会话而不会把它算进 found。
        if (motionBase.IsIpConflictDetected)
        {
            // This check sits after the try block, so it is reported even when the broadcast
            // search failed.
            items.Add(new DiagnosticItem(
                CatDiscovery,
                DiagnosticText.Get("LangResDiagMainLinkIpConflict", "主链路上检测到 IP 冲突"),
                DiagnosticLevel.Error,
                DiagnosticText.Format("LangResDiagMainLinkIpConflictDetail", "收到的包来自序列号 {0} 的设备, 与已连接的那台不是同一台", motionBase.ConflictDeviceSn),
                advice: DiagnosticText.Get("LangResDiagMainLinkIpConflictAdvice", "同一个 IP 上有两台设备在发数据。把其中一台改成别的 IP。")));
        }

        return items;
    }

    /// <summary>
    /// Dynamic-session devices show a marker instead of a host endpoint, matching their exclusion
    /// from the mismatch check.
    /// </summary>
    private static string DescribeFoundDevice(SearchedReceiptDeviceConnectionInfo d)
    {
        return DiagnosticText.Format(
            "LangResDiagFoundDevice",
            "  {0}:{1}  类型={2}  经由 {3}({4})  设备里配的本机 IP={5}",
            d.MotionBaseIP,
            d.MotionBasePort,
            d.DeviceType,
            d.FinderIP,
            d.FinderNetworkInterface?.Name,
            d.DynamicSession ? DiagnosticText.Get("LangResDiagDynamicSession", "动态") : $"{d.HostIP}:{d.HostPort}");
    }

    private static async Task<IEnumerable<DiagnosticItem>> CheckLinkQualityAsync(MotionBase motionBase, CancellationToken ct)
    {
        var cat = CatQuality;
        var items = new List<DiagnosticItem>();

        if (!string.IsNullOrWhiteSpace(motionBase.MotionBaseIP))
        {
            // The ping runs only when a platform IP is set. With none set, only the receive or
            // link-down item below appears.
            var ping = await NetworkProbe.PingAsync(motionBase.MotionBaseIP, 4, 1000, ct).ConfigureAwait(false);
            var pingDetail = ping.Error != null
                ? DiagnosticText.Format("LangResDiagPingError", "ping {0} 出错: {1}", ping.Address, ping.Error)
                : DiagnosticText.Format("LangResDiagPingDetail", "ping {0}: 发送 {1} / 收到 {2} / 丢失 {3}% / 平均 {4:0.#}ms", ping.Address, ping.Sent, ping.Received, ping.LossPercent, ping.AvgRttMs);

            // There are three outcomes: all replies lost is an Error, any loss above zero is a
            // Warning, and no loss is Ok. When Error is set, the detail shows the error text in
            // place of the counts.
            items.Add(ping.AllLost
                ? new DiagnosticItem(
                    cat,
                    DiagnosticText.Format("LangResDiagPingUnreachable", "ping 不通运动平台 {0}", ping.Address),
                    DiagnosticLevel.Error,
                    pingDetail,
                    advice: DiagnosticText.Get("LangResDiagPingUnreachableAdvice", "网络层就不通。检查设备电源、网线、交换机端口, 以及本机 IP 是否与设备同网段。"))
                : ping.LossPercent > 0
                    ? new DiagnosticItem(
                        cat,
                        DiagnosticText.Format("LangResDiagPingLoss", "ping 运动平台有 {0}% 丢包", ping.LossPercent),
                        DiagnosticLevel.Warning,
                        pingDetail,
                        advice: DiagnosticText.Get("LangResDiagPingLossAdvice", "网络层已经在丢包了, 换一根网线或换交换机端口试试。"))
                    : new DiagnosticItem(
                        cat,
                        DiagnosticText.Get("LangResDiagPingOk", "ping 运动平台正常"),
                        DiagnosticLevel.Ok,
                        pingDetail));
        }

        // Receive statistics are read only while connected. Otherwise a link-down Warning carrying
        // the last UDP error is added instead.
        if (motionBase.IsConnected)
        {
            var rx = motionBase.ReceiveDiagnostics;
            var total = motionBase.ReceiveCount;
            var lost = rx.LostPacketCount;
            // The expected count adds lost packets to received ones, with a negative loss clamped
            // to zero. Example: 990 received and 10 lost give 1000 expected and 1.0%, which
            // reaches the Warning threshold. With nothing received and nothing lost, pct is 0
            // instead of a division by zero.
            var expected = total + (ulong)Math.Max(0, lost);
            var pct = expected == 0 ? 0.0 : (lost * 100.0 / expected);

            var detail = DiagnosticText.Format("LangResDiagReceiveDetail", "本次连接收包 {0}, 丢包 {1} ({2:0.##}%)\n慢帧 {3} 次, 整帧峰值 {4:0.#}ms, 其中派发峰值 {5:0.#}ms\n距上次收包 {6:0}ms", total, lost, pct, rx.SlowFrameCount, rx.MaxFrameMs, rx.MaxDispatchMs, motionBase.MillisecondsSinceLastPacket());

            items.Add(pct >= 1.0
                ? new DiagnosticItem(
                    cat,
                    DiagnosticText.Format("LangResDiagLossHigh", "丢包率偏高 ({0:0.##}%)", pct),
                    DiagnosticLevel.Warning,
                    detail,
                    advice: DiagnosticText.Get("LangResDiagLossHighAdvice", "零散的单包丢失通常是链路层问题。优先换网线, 其次换交换机端口。"))
                : new DiagnosticItem(
                    cat,
                    DiagnosticText.Format("LangResDiagReceiveOk", "收包正常 (丢包率 {0:0.##}%)", pct),
                    DiagnosticLevel.Ok,
                    detail));
        }
        else
        {
            // Unlike in the socket check, this error text has no leading newline because the
            // detail format already ends with one.
            var err = string.IsNullOrWhiteSpace(motionBase.UdpErrorMessage)
                ? ""
                : DiagnosticText.Format("LangResDiagLastError", "最近的错误: {0}", motionBase.UdpErrorMessage);
            items.Add(new DiagnosticItem(
                cat,
                DiagnosticText.Get("LangResDiagLinkDown", "主链路当前未连接"),
                DiagnosticLevel.Warning,
                DiagnosticText.Format("LangResDiagLinkDownDetail", "运动平台: {0}\n", FormatEndpoint(motionBase.MotionBaseIP, motionBase.MotionBasePort) ?? NotSelected) + err,
                advice: DiagnosticText.Get("LangResDiagLinkDownAdvice", "看上面的「设备发现」与 ping 结果判断是设备没上电、网络不通, 还是本机 IP 配置不对。")));
        }

        return items;
    }

    private static async Task<IEnumerable<DiagnosticItem>> ProbeTcpTargetsAsync(
        IReadOnlyList<TcpProbeTarget> targets,
        CancellationToken ct)
    {
        var cat = DiagnosticText.Get("LangResDiagCategoryDeviceState", "设备状态");
        var items = new List<DiagnosticItem>();

        // Targets are awaited in turn. A reachable one adds an Ok item and an unreachable one a
        // Warning, each with host:port as detail. An empty list adds no items.
        foreach (var target in targets)
        {
            var ok = await NetworkProbe.IsTcpPortReachableAsync(target.Host, target.Port, 1500, ct).ConfigureAwait(false);

            items.Add(ok
                ? new DiagnosticItem(
                    cat,
                    DiagnosticText.Format("LangResDiagTcpReachable", "{0} 端口可达", target.Name),
                    DiagnosticLevel.Ok,
                    $"{target.Host}:{target.Port}")
                : new DiagnosticItem(
                    cat,
                    DiagnosticText.Format("LangResDiagTcpUnreachable", "{0} 端口不可达", target.Name),
                    DiagnosticLevel.Warning,
                    $"{target.Host}:{target.Port}",
                    advice: DiagnosticText.Get("LangResDiagTcpUnreachableAdvice", "设备没上电、网线没通, 或者 IP 不在本机网段内。(本项只探测端口连通性, 不影响正在进行的连接。)")));
        }

        return items;
    }

    /// <summary>
    /// 一个需要顺手探一下端口可达性的目标。
    /// 之所以要参数化而不是写死: 不同设备族用不同端口, 不能把端口号焊进诊断引擎。
    /// </summary>
    public sealed class TcpProbeTarget
    {
        /// <summary>
        /// All three properties are required, so an object initializer that leaves any of them out
        /// does not compile.
        /// </summary>
        public required string Name { get; init; }

        public required string Host { get; init; }

        public required int Port { get; init; }
    }
}
