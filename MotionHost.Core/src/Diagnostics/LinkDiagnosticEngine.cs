/*
 * Runs a fixed sequence of read-only checks on the host machine and its network link to a motion
 * controller, and turns each result into DiagnosticItem entries. The order is host health, adapter
 * list and subnet match, main-link socket state, broadcast discovery, ping and receive-loss
 * statistics, then TCP port probes. RunAsync shares one HostHealth snapshot and one adapter list
 * across these steps, appends every step's items to a single list in that order, and wraps them in
 * a DiagnosticReport. The overall verdict is computed separately from the device list and the host
 * snapshot. HostHealth maps the thread-pool monitor readings onto the stall and CPU-starvation
 * rules that CheckHost and the verdict use.
 */
using MotionHost.Core.MainLink;

namespace MotionHost.Core.Diagnostics;

/// <summary>
/// 上位机网络自检。
///
/// 把“设备断连，恢复需要…”时用户和现场支持手做的那一套排查固化下来：
/// 上位机健康度 → 网卡清单 → 主链路 socket → 广播搜索 → ping / 收包统计 → TCP 端口可达。
///
/// 所有探测都是**只读**的，不会改变主链路的任何状态，可以随时跑。
/// 广播搜索用的是独立的搜索器实例，用完即释放。
/// </summary>
public sealed class LinkDiagnosticEngine
{
    /// <summary>
    /// 广播搜索的等待窗口。
    /// </summary>
    public const int DiscoveryWindowMs = 2000;

    /// <summary>
    /// 依次跑完全部检查项，并给出整体结论。
    /// </summary>
    public async Task<DiagnosticReport> RunAsync(
        MotionBase motionBase,
        IReadOnlyList<DeviceStatus> devices,
        IReadOnlyList<TcpProbeTarget> tcpProbes,
        CancellationToken ct = default)
    {
        // Items keep the order of the steps below, so the report lists host items first and TCP
        // probe items last.
        var items = new List<DiagnosticItem>();
        // The snapshot is taken once and reused by both CheckHost and LinkVerdict.Judge, so both
        // see the same figures.
        var host = ReadHostHealth();
        items.AddRange(CheckHost(host));

        // The adapter list is fetched once and shared by CheckAdapters and DiscoverDevicesAsync,
        // which only uses it to count enabled adapters.
        var adapters = NetworkProbe.GetAdapters();
        items.AddRange(CheckAdapters(adapters, motionBase));
        items.AddRange(CheckMainLinkSocket(motionBase));
        // This step always takes at least DiscoveryWindowMs (2000 ms) unless ct is cancelled.
        // Cancellation propagates out of RunAsync as OperationCanceledException, and no report is
        // built.
        items.AddRange(await DiscoverDevicesAsync(motionBase, adapters, ct).ConfigureAwait(false));
        items.AddRange(await CheckLinkQualityAsync(motionBase, ct).ConfigureAwait(false));
        // The probes run one after another, so with n targets this step can take up to n times the
        // per-probe timeout.
        items.AddRange(await ProbeTcpTargetsAsync(tcpProbes, ct).ConfigureAwait(false));

        // The verdict depends only on devices and the host snapshot. None of the items collected
        // above feed into it.
        var verdict = LinkVerdict.Judge(devices, host);
        return new DiagnosticReport(DateTime.UtcNow, items, devices, verdict);
    }

    /// <summary>
    /// 一组 TCP 端口可达性探测目标（XML 接口 / CCD 接口 / 板卡 FTP 等）。
    /// 由调用方（GUI 层）按当前运动模式拼好传进来，Core 不依赖任何传输层项目。
    /// </summary>
    public sealed class TcpProbeTarget
    {
        /// <summary>
        /// All three members are required, so every target carries a display name, a host and a
        /// port. Host and Port go straight to IsTcpPortReachableAsync and are echoed as "host:port"
        /// in the item detail.
        /// </summary>
        public required string Name { get; init; }
        public required string Host { get; init; }
        public required int Port { get; init; }
    }

    /// <summary>
    /// Category names are looked up through DiagnosticText on every access. Methods that emit
    /// several items cache the value in a local first.
    /// </summary>
    private static string CatHost => DiagnosticText.Get("LangResDiagCategoryHost", "上位机");

    /// <summary>
    /// 读取上位机本地健康度快照。进程级全局值（线程池调度监视器），
    /// 每台设备的诊断共用同一份。
    /// </summary>
    public static HostHealth ReadHostHealth()
    {
        // Copies four readings from the process-wide Default monitor at this moment. Every caller
        // in the process reads the same monitor.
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
        // The detail text reads the monitor again rather than using the snapshot. It also pulls
        // values HostHealth does not carry: last latency, last GC pause and log write times.
        var monitor = ThreadPoolLatencyMonitor.Default;
        var latencyDetail = DiagnosticText.Format(
            "LangResDiagHostDetail",
            "排队延迟: 最近 {0:0}ms / 峰值 {1:0}ms / 慢采样 {2} 次\nGC 暂停: 最近一次慢采样里 {3:0}ms\n日志写盘: 最近 {4:0.#}ms / 峰值 {5:0.#}ms",
            monitor.LastLatencyMs,
            monitor.MaxLatencyMs,
            monitor.SlowSampleCount,
            monitor.LastGcPauseMs,
            monitor.LastLogWriteMs,
            monitor.MaxLogWriteMs);

        // Starvation is tested only once a stall has been seen. For example, a 620 ms peak with
        // system CPU 85% and process CPU 4% gives the "starved" warning. The same peak with
        // process CPU 30% gives the "queued" warning, and a 300 ms peak gives Ok whatever the CPU
        // figures are.
        if (!host.HasStalled)
        {
            yield return new DiagnosticItem(CatHost,
                DiagnosticText.Get("LangResDiagHostOk", "线程池调度正常"),
                DiagnosticLevel.Ok, latencyDetail);
        }
        else if (host.IsStarvedByOtherProcesses)
        {
            yield return new DiagnosticItem(CatHost,
                DiagnosticText.Format("LangResDiagHostStarved", "上位机被别的进程抢走 CPU (峰值延迟 {0:0}ms)", host.MaxThreadPoolLatencyMs),
                DiagnosticLevel.Warning, latencyDetail,
                DiagnosticText.Get("LangResDiagHostStarvedAdvice", "整机 CPU 很忙而本程序只占很小一块, 说明它的线程排不上 CPU, 收发会跟着停摆。关掉正在跑的编译/测试/杀毒全盘扫描/虚拟机等再试。"));
        }
        else
        {
            yield return new DiagnosticItem(CatHost,
                DiagnosticText.Format("LangResDiagHostQueued", "线程池出现过排队 (峰值延迟 {0:0}ms)", host.MaxThreadPoolLatencyMs),
                DiagnosticLevel.Warning, latencyDetail,
                DiagnosticText.Get("LangResDiagHostQueuedAdvice", "线程池被占住时, 所有设备的收发循环和定时器会一起停摆, 表现成偶发掉线。若日志写盘耗时峰值也很高, 可能是磁盘或杀毒的文件过滤驱动拖慢了写日志。"));
        }

        // SystemCpuPercent defaults to -1 when no reading is available, and any negative value
        // selects the no-data text. In that case the process figure is not shown.
        string cpuDetail = host.SystemCpuPercent < 0
            ? DiagnosticText.Get("LangResDiagCpuNoData", "取不到 CPU 数据")
            : DiagnosticText.Format("LangResDiagCpuDetail", "整机 {0:0}% / 本进程 {1:0}%", host.SystemCpuPercent, host.ProcessCpuPercent);
        // The CPU item is always emitted at Info level, whichever latency item was chosen above.
        yield return new DiagnosticItem(CatHost,
            DiagnosticText.Get("LangResDiagCpuTitle", "CPU 占用"),
            DiagnosticLevel.Info, cpuDetail);
    }

    private static string CatNetwork => DiagnosticText.Get("LangResDiagCategoryNetwork", "网络配置");

    private static IEnumerable<DiagnosticItem> CheckAdapters(IReadOnlyList<NetworkAdapterInfo> adapters, MotionBase motionBase)
    {
        string up = DiagnosticText.Get("LangResDiagAdapterUp", "已启用");
        string down = DiagnosticText.Get("LangResDiagAdapterDown", "未启用");
        string noIPv4 = DiagnosticText.Get("LangResDiagAdapterNoIPv4", "无 IPv4");
        string virtTag = DiagnosticText.Get("LangResDiagAdapterVirtual", " [虚拟]");
        // Each adapter becomes two text lines: name, virtual tag, up state, speed and IPv4 list,
        // then an indented description line. An adapter with an empty IPv4 array shows the no-IPv4
        // label.
        var lines = adapters.Select(v =>
            $"  {v.Name}{(v.IsVirtual ? virtTag : "")}: {(v.IsUp ? up : down)}  {v.SpeedText}  {(v.IPv4.Length == 0 ? noIPv4 : string.Join(", ", v.IPv4))}\n    {v.Description}");
        // The list item is yielded even when there are no adapters, and its detail is then an
        // empty string.
        yield return new DiagnosticItem(CatNetwork,
            DiagnosticText.Get("LangResDiagAdapterList", "网卡清单"),
            DiagnosticLevel.Info, string.Join("\n", lines));

        // 下位机走了哪块网卡
        var motionBaseIP = motionBase.MotionBaseIP;
        // The subnet check runs only when a controller IP is configured; a blank IP skips straight
        // to the multi-NIC check.
        if (!string.IsNullOrWhiteSpace(motionBaseIP))
        {
            // A null result means no adapter shares a subnet with the controller, which is
            // reported as Error with every local IPv4 listed for comparison.
            var nic = NetworkProbe.FindAdapterForSubnet(adapters, motionBaseIP);
            yield return nic == null
                ? new DiagnosticItem(CatNetwork,
                    DiagnosticText.Format("LangResDiagNoAdapterForSubnet", "没有任何网卡与下位机 {0} 处在同一网段", motionBaseIP),
                    DiagnosticLevel.Error,
                    DiagnosticText.Format("LangResDiagNoAdapterForSubnetDetail", "下位机 IP: {0}\n本机 IPv4: {1}", motionBaseIP, string.Join(", ", adapters.SelectMany(v => v.IPv4))),
                    DiagnosticText.Get("LangResDiagNoAdapterForSubnetAdvice", "上位机与下位机必须在同一网段才能通信。检查本机 IP 设置, 或确认下位机的 IP 是否被改过。"))
                : new DiagnosticItem(CatNetwork,
                    DiagnosticText.Format("LangResDiagAdapterForSubnet", "下位机 {0} 走「{1}」", motionBaseIP, nic.Name),
                    DiagnosticLevel.Ok,
                    DiagnosticText.Format("LangResDiagAdapterForSubnetDetail", "网卡: {0}  {1}\n本机地址: {2}\n{3}", nic.Name, nic.SpeedText, string.Join(", ", nic.IPv4), nic.Description));
        }

        // 多块可以选路的物理网卡, 是“时通时断”的常见成因
        var physical = adapters.Where(v => v.IsUp && !v.IsVirtual && v.IPv4.Length > 0).ToList();
        // Only adapters that are up, not virtual and have at least one IPv4 address count, so two
        // physical NICs where one is disabled do not trigger this warning.
        if (physical.Count > 1)
        {
            yield return new DiagnosticItem(CatNetwork,
                DiagnosticText.Format("LangResDiagMultipleNics", "本机有 {0} 块启用的物理网卡", physical.Count),
                DiagnosticLevel.Warning,
                string.Join("\n", physical.Select(v => "  " + v.Name + ": " + string.Join(", ", v.IPv4))),
                DiagnosticText.Get("LangResDiagMultipleNicsAdvice", "多网卡时要确认设备网段确实走在预期的那块网卡上。排查链路问题时, 可以试着把设备接到另一块网卡上做对比。"));
        }

        // 虚拟网卡（VPN / 隧道）
        var virtualAdapters = adapters.Where(v => v.IsVirtual).ToList();
        // Virtual adapters are counted whether or not they are up, and the detail shows each one's
        // state.
        if (virtualAdapters.Count > 0)
        {
            yield return new DiagnosticItem(CatNetwork,
                DiagnosticText.Format("LangResDiagVirtualNics", "存在 {0} 个虚拟网卡 (VPN / 隧道)", virtualAdapters.Count),
                DiagnosticLevel.Warning,
                string.Join("\n", virtualAdapters.Select(v => $"  {v.Name}: {(v.IsUp ? up : down)}  {v.Description}")),
                DiagnosticText.Get("LangResDiagVirtualNicsAdvice", "VPN 类软件会往网络栈里插过滤驱动, 即使断开连接、只要进程还在就仍然生效。排查链路问题时建议**彻底退出**这类软件的进程, 而不只是关掉它的开关。"));
        }
    }

    private static string CatQuality => DiagnosticText.Get("LangResDiagCategoryQuality", "链路质量");

        /// <summary>
        /// Shown wherever a controller endpoint is needed but FormatEndpoint returned null because
        /// the IP is blank.
        /// </summary>
        private static string NotSelected => DiagnosticText.Get("LangResDiagNotSelected", "(未选择)");

    private static IEnumerable<DiagnosticItem> CheckMainLinkSocket(MotionBase motionBase)
    {
        var cat = CatQuality;
        // A port already in use ends the socket check with a single Error item. Buffer size and
        // endpoint details are not reported in that case.
        if (motionBase.IsPortInUse)
        {
            yield return new DiagnosticItem(cat,
                DiagnosticText.Format("LangResDiagPortInUse", "本地端口 {0} 被占用", motionBase.HostPort),
                DiagnosticLevel.Error,
                DiagnosticText.Format("LangResDiagLocalEndpoint", "本机端点: {0}:{1}", motionBase.HostIP, motionBase.HostPort),
                DiagnosticText.Get("LangResDiagPortInUseAdvice", "另一个程序(或本程序的另一个实例)占着这个端口, 数据收不进来。关掉它再试。"));
            yield break;
        }

        int rcvBuf = motionBase.UdpActualReceiveBufferSize;
        var local = motionBase.UdpLocalEndPoint?.ToString();
        var target = FormatEndpoint(motionBase.MotionBaseIP, motionBase.MotionBasePort);
        // Prefixed with a newline so it can be appended directly to the detail text; it is empty
        // when no UDP error message is recorded.
        string lastError = string.IsNullOrWhiteSpace(motionBase.UdpErrorMessage)
            ? ""
            : "\n" + DiagnosticText.Format("LangResDiagLastError", "最近的错误: {0}", motionBase.UdpErrorMessage);

        // A socket that is not open is only Info here. Advice is attached only when no controller
        // is selected (target is null); otherwise the item carries no advice.
        if (!motionBase.IsUdpOpened)
        {
            yield return new DiagnosticItem(cat,
                DiagnosticText.Get("LangResDiagSocketNotOpened", "主链路 socket 尚未建立"),
                DiagnosticLevel.Info,
                DiagnosticText.Format("LangResDiagSocketNotOpenedDetail", "目标下位机: {0}\n收发任务在跑: {1}", target ?? NotSelected, motionBase.IsUdpWorking) + lastError,
                target == null ? DiagnosticText.Get("LangResDiagSocketNotOpenedAdvice", "还没有选择要连接的下位机。先在主界面选设备并连接, 再回来跑一次诊断。") : null);
            yield break;
        }

        // The local endpoint falls back in order: the socket's actual endpoint, then the
        // configured HostIP:HostPort, then the unknown label when HostIP is blank.
        var detail = DiagnosticText.Format("LangResDiagSocketDetail", "本地端点: {0}\n下位机: {1}\n收发任务在跑: {2}\n内核接收缓冲(SO_RCVBUF): {3} 字节",
            local ?? FormatEndpoint(motionBase.HostIP, motionBase.HostPort) ?? DiagnosticText.Get("LangResDiagUnknown", "(未知)"),
            target ?? NotSelected,
            motionBase.IsUdpWorking,
            rcvBuf) + lastError;

        // The threshold is 256 KiB (262144 bytes). For example, 65536 gives the warning and 262144
        // gives Ok. A size of 0 or below is not treated as small and falls through to the Ok item.
        if (rcvBuf > 0 && rcvBuf < 256 * 1024)
        {
            // 缓冲太小, 上位机一卡顿就会在内核里直接丢包, 而这些包永远收不到。
            yield return new DiagnosticItem(cat,
                DiagnosticText.Format("LangResDiagBufferSmall", "接收缓冲偏小 ({0} 字节)", rcvBuf),
                DiagnosticLevel.Warning, detail,
                DiagnosticText.Get("LangResDiagBufferSmallAdvice", "上位机一旦短暂卡顿, 缓冲不住的包会被内核直接丢掉。这通常是系统或网卡驱动限制了缓冲上限。"));
        }
        else
        {
            yield return new DiagnosticItem(cat,
                DiagnosticText.Get("LangResDiagSocketOk", "主链路 socket 正常"),
                DiagnosticLevel.Ok, detail);
        }
    }

    /// <summary>
    /// Returns null for a blank IP so callers can substitute the not-selected label with ??.
    /// </summary>
    private static string? FormatEndpoint(string ip, int port) =>
        string.IsNullOrWhiteSpace(ip) ? null : $"{ip}:{port}";

    private static string CatDiscovery => DiagnosticText.Get("LangResDiagCategoryDiscovery", "设备发现");

    private static async Task<IEnumerable<DiagnosticItem>> DiscoverDevicesAsync(
        MotionBase motionBase, IReadOnlyList<NetworkAdapterInfo> adapters, CancellationToken ct)
    {
        var items = new List<DiagnosticItem>();
        var cat = CatDiscovery;

        // 每次自检都新建一个搜索器, 探测本身只是广播搜索加侦听, 用完立即 Dispose。
        var found = new List<SearchedReceiptDeviceConnectionInfo>();
        // found is guarded by gate so that appends from the event handler and the snapshot copy
        // below never run at the same time.
        var gate = new object();
        var searcher = new MultiChannelMotionControllerSearcher();
        try
        {
            // The handler is attached before Search() is called, so replies that arrive
            // immediately after the broadcast are still collected.
            searcher.FoundOneMotionController += (_, device) =>
            {
                lock (gate)
                {
                    // De-duplication relies on the equality of
                    // SearchedReceiptDeviceConnectionInfo, so repeated replies count once only if
                    // that type compares them as equal.
                    if (!found.Contains(device)) found.Add(device);
                }
            };

            searcher.Search();
            // Cancelling ct during the wait throws OperationCanceledException. The catch clause
            // rethrows it, and the finally block still disposes the searcher.
            await Task.Delay(DiscoveryWindowMs, ct).ConfigureAwait(false);

            List<SearchedReceiptDeviceConnectionInfo> snapshot;
            // Replies that arrive after this copy are not reported.
            lock (gate) snapshot = found.ToList();

            // The detail counts only adapters that are up, alongside the 2000 ms window that was
            // searched.
            if (snapshot.Count == 0)
            {
                items.Add(new DiagnosticItem(cat,
                    DiagnosticText.Get("LangResDiagNoDeviceFound", "广播搜索没有发现任何下位机"),
                    DiagnosticLevel.Error,
                    DiagnosticText.Format("LangResDiagNoDeviceFoundDetail", "在 {0} 块启用的网卡上搜索了 {1}ms", adapters.Count(v => v.IsUp), DiscoveryWindowMs),
                    DiagnosticText.Get("LangResDiagNoDeviceFoundAdvice", "下位机没上电、网线没通、或者不在本机任何网卡的网段内。先确认设备电源与网线, 再确认本机 IP 与设备在同一网段。")));
            }
            else
            {
                // Found devices are listed one per line using DescribeFoundDevice.
                items.Add(new DiagnosticItem(cat,
                    DiagnosticText.Format("LangResDiagDevicesFound", "发现 {0} 台下位机", snapshot.Count),
                    DiagnosticLevel.Ok,
                    string.Join("\n", snapshot.Select(DescribeFoundDevice))));
            }

            // 设备配置里写的“上位机 IP”与实际发现它的本机 IP 不符：
            // 能搜到设备，但设备只会把数据发给它配置里的那个上位机 IP。
            foreach (var device in snapshot.Where(v => !v.DynamicSession && !string.IsNullOrWhiteSpace(v.HostIP) && v.HostIP != v.FinderIP))
            {
                // Devices with a dynamic session or a blank configured HostIP are skipped. Each
                // remaining device whose HostIP differs from the local FinderIP it was seen on
                // gets its own Error item.
                items.Add(new DiagnosticItem(cat,
                    DiagnosticText.Format("LangResDiagHostIpMismatch", "下位机 {0} 配置的上位机 IP 与实际不符", device.MotionBaseIP),
                    DiagnosticLevel.Error,
                    DiagnosticText.Format("LangResDiagHostIpMismatchDetail", "下位机里写的上位机 IP: {0}\n实际发现它的本机 IP: {1}({2})",
                        device.HostIP, device.FinderIP, device.FinderNetworkInterface?.Name),
                    DiagnosticText.Get("LangResDiagHostIpMismatchAdvice", "下位机只会把数据发给它配置里的那个上位机 IP。两者不一致时能搜到设备却收不到数据。把本机 IP 改成下位机配置的那个, 或者到下位机里把上位机 IP 改成本机的。")));
            }

            // 同一个 IP 上有多台设备应答了广播搜索
            var conflicted = searcher.DuplicateDeviceIPs.ToList();
            // DuplicateDeviceIPs is read while the searcher is still alive, before the finally
            // block disposes it.
            if (conflicted.Count > 0)
            {
                items.Add(new DiagnosticItem(cat,
                    DiagnosticText.Format("LangResDiagIpConflict", "检测到 IP 冲突: {0}", string.Join(", ", conflicted)),
                    DiagnosticLevel.Error,
                    DiagnosticText.Get("LangResDiagIpConflictDetail", "同一个 IP 上有多台设备应答广播搜索"),
                    DiagnosticText.Get("LangResDiagIpConflictAdvice", "两台下位机撞了同一个 IP, 发往该地址的包会随机送到其中一台, 表现成时通时断、TFTP 读参数失败。把其中一台改成别的 IP。")));
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Any failure other than cancellation becomes a single Warning item with the exception
            // message, and the method goes on to the main-link conflict check.
            items.Add(new DiagnosticItem(cat,
                DiagnosticText.Get("LangResDiagSearchFailed", "广播搜索失败"),
                DiagnosticLevel.Warning, ex.Message));
        }
        finally
        {
            // Runs on every path: normal completion, ordinary exception and cancellation.
            searcher.Dispose();
        }

        // 主链路收包时检测到的 IP 冲突
        if (motionBase.IsIpConflictDetected)
        {
            // This conflict flag comes from the main link, not the searcher, so it is still
            // reported after an ordinary search exception.
            items.Add(new DiagnosticItem(cat,
                DiagnosticText.Get("LangResDiagMainLinkIpConflict", "主链路上检测到 IP 冲突"),
                DiagnosticLevel.Error,
                DiagnosticText.Format("LangResDiagMainLinkIpConflictDetail", "收到的包来自序列号 {0} 的设备, 与已连接的那台不是同一台", motionBase.ConflictDeviceSn),
                DiagnosticText.Get("LangResDiagMainLinkIpConflictAdvice", "同一个 IP 上有两台设备在发数据。把其中一台改成别的 IP。")));
        }

        return items;
    }

    /// <summary>
    /// For dynamic-session devices the configured host column shows the dynamic label instead of
    /// HostIP:HostPort.
    /// </summary>
    private static string DescribeFoundDevice(SearchedReceiptDeviceConnectionInfo d) =>
        DiagnosticText.Format("LangResDiagFoundDevice", "  {0}:{1}  类型={2}  经由 {3}({4})  设备里配的上位机={5}",
            d.MotionBaseIP, d.MotionBasePort, d.DeviceType,
            d.FinderIP, d.FinderNetworkInterface?.Name,
            d.DynamicSession ? DiagnosticText.Get("LangResDiagDynamicSession", "动态") : $"{d.HostIP}:{d.HostPort}");

    private static async Task<IEnumerable<DiagnosticItem>> CheckLinkQualityAsync(MotionBase motionBase, CancellationToken ct)
    {
        var items = new List<DiagnosticItem>();
        string cat = CatQuality;

        if (!string.IsNullOrWhiteSpace(motionBase.MotionBaseIP))
        {
            // The ping runs only when a controller IP is configured; 4 and 1000 are passed to
            // NetworkProbe.PingAsync.
            var ping = await NetworkProbe.PingAsync(motionBase.MotionBaseIP, 4, 1000, ct).ConfigureAwait(false);
            var pingDetail = ping.Error != null
                ? DiagnosticText.Format("LangResDiagPingError", "ping {0} 出错: {1}", ping.Address, ping.Error)
                : DiagnosticText.Format("LangResDiagPingDetail", "ping {0}: 发送 {1} / 收到 {2} / 丢失 {3}% / 平均 {4:0.#}ms", ping.Address, ping.Sent, ping.Received, ping.LossPercent, ping.AvgRttMs);
            // Grading goes from worst to best. All replies lost is Error, any partial loss is
            // Warning, and zero loss is Ok. The detail shows the error text instead of the
            // statistics when ping.Error is set.
            items.Add(ping.AllLost
                ? new DiagnosticItem(cat,
                    DiagnosticText.Format("LangResDiagPingUnreachable", "ping 不通下位机 {0}", ping.Address),
                    DiagnosticLevel.Error, pingDetail,
                    DiagnosticText.Get("LangResDiagPingUnreachableAdvice", "网络层就不通。检查设备电源、网线、交换机端口, 以及本机 IP 是否与设备同网段。"))
                : ping.LossPercent > 0
                    ? new DiagnosticItem(cat,
                        DiagnosticText.Format("LangResDiagPingLoss", "ping 下位机有 {0}% 丢包", ping.LossPercent),
                        DiagnosticLevel.Warning, pingDetail,
                        DiagnosticText.Get("LangResDiagPingLossAdvice", "网络层已经在丢包了, 换一根网线或换交换机端口试试。"))
                    : new DiagnosticItem(cat,
                        DiagnosticText.Get("LangResDiagPingOk", "ping 下位机正常"),
                        DiagnosticLevel.Ok, pingDetail));
        }

        if (motionBase.IsConnected)
        {
            var receive = motionBase.ReceiveDiagnostics;
            var received = motionBase.ReceiveCount;
            var lost = receive.LostPacketCount;
            // Expected packets are received plus lost, with a negative lost count clamped to zero.
            // For example, 990 received and 10 lost gives 1000 expected and 10 × 100 / 1000 = 1%
            // loss. With nothing expected the rate is 0, which avoids dividing by zero.
            var expected = received + (ulong)Math.Max(0, lost);
            double lossPct = expected == 0 ? 0 : lost * 100.0 / expected;

            var detail = DiagnosticText.Format("LangResDiagReceiveDetail", "本次连接收包 {0}, 丢包 {1} ({2:0.##}%)\n慢帧 {3} 次, 整帧峰值 {4:0.#}ms, 其中派发峰值 {5:0.#}ms\n距上次收包 {6:0}ms",
                received, lost, lossPct,
                receive.SlowFrameCount, receive.MaxFrameMs, receive.MaxDispatchMs,
                motionBase.MillisecondsSinceLastPacket());

            // The threshold is inclusive. The 1% from the example above already gives a Warning,
            // while 0.99% is reported as Ok.
            items.Add(lossPct >= 1
                ? new DiagnosticItem(cat, DiagnosticText.Format("LangResDiagLossHigh", "丢包率偏高 ({0:0.##}%)", lossPct), DiagnosticLevel.Warning, detail,
                    DiagnosticText.Get("LangResDiagLossHighAdvice", "零散的单包丢失通常是链路层问题。优先换网线, 其次换交换机端口。"))
                : new DiagnosticItem(cat, DiagnosticText.Format("LangResDiagReceiveOk", "收包正常 (丢包率 {0:0.##}%)", lossPct), DiagnosticLevel.Ok, detail));
        }
        else
        {
            // No newline prefix here, because the detail format string already ends with one, so
            // the error appears on its own line.
            var error = string.IsNullOrWhiteSpace(motionBase.UdpErrorMessage) ? "" : DiagnosticText.Format("LangResDiagLastError", "最近的错误: {0}", motionBase.UdpErrorMessage);
            items.Add(new DiagnosticItem(cat,
                DiagnosticText.Get("LangResDiagLinkDown", "主链路当前未连接"),
                DiagnosticLevel.Warning,
                DiagnosticText.Format("LangResDiagLinkDownDetail", "下位机: {0}\n", FormatEndpoint(motionBase.MotionBaseIP, motionBase.MotionBasePort) ?? NotSelected) + error,
                DiagnosticText.Get("LangResDiagLinkDownAdvice", "看上面的「设备发现」与 ping 结果判断是设备没上电、网络不通, 还是上位机 IP 配置不对。")));
        }

        return items;
    }

    private static async Task<IEnumerable<DiagnosticItem>> ProbeTcpTargetsAsync(IReadOnlyList<TcpProbeTarget> targets, CancellationToken ct)
    {
        string cat = DiagnosticText.Get("LangResDiagCategoryDeviceState", "设备状态");
        var items = new List<DiagnosticItem>();
        foreach (var target in targets)
        {
            // Each target is probed in turn with 1500 passed as the timeout argument. An empty
            // target list produces no items for this category.
            bool reachable = await NetworkProbe.IsTcpPortReachableAsync(target.Host, target.Port, 1500, ct).ConfigureAwait(false);
            // An unreachable port is reported as Warning rather than Error. The detail is always
            // the raw host:port string.
            items.Add(reachable
                ? new DiagnosticItem(cat,
                    DiagnosticText.Format("LangResDiagTcpReachable", "{0} 端口可达", target.Name),
                    DiagnosticLevel.Ok, $"{target.Host}:{target.Port}")
                : new DiagnosticItem(cat,
                    DiagnosticText.Format("LangResDiagTcpUnreachable", "{0} 端口不可达", target.Name),
                    DiagnosticLevel.Warning, $"{target.Host}:{target.Port}",
                    DiagnosticText.Get("LangResDiagTcpUnreachableAdvice", "设备没上电、网线没通, 或者 IP 不在本机网段内。(本项只探测端口连通性, 不影响正在进行的连接。)")));
        }

        return items;
    }
}

/// <summary>
/// 上位机本地健康度快照。上游那些"原因不明"的问题（设备不回应、心跳发不出去、
/// 收包突然变少、界面冻住）很多根子都在上位机这一侧，而它们过去只进日志，
/// 用户看不见。这里把线程池调度监视器的读数折叠成一份快照挂进诊断报告。
/// </summary>
public sealed class HostHealth
{
    /// <summary>
    /// 量到的最大线程池延迟若低于这个值, 基本能排除"上位机卡死导致所有
    /// 设备一起掉线"。
    /// </summary>
    public const double StallThresholdMs = 500;

    /// <summary>
    /// 整机 CPU 这么高而本程序只占很小一块时, 说明是别的进程在抢核。
    /// 上位机线程拿不到核, 照样会表现成覆盖率低、偶发掉线。
    /// </summary>
    public const double BusySystemCpuPercent = 60;
    /// <summary>
    /// Works together with BusySystemCpuPercent: IsStarvedByOtherProcesses needs system CPU at or
    /// above 60% and process CPU strictly below 10%. For example, 60% system with 9.9% process
    /// counts as starved, while 59% system or 10% process does not. Because SystemCpuPercent
    /// defaults to -1, a missing CPU reading never counts as starved. HasStalled is inclusive, so a
    /// peak of exactly 500 ms counts as a stall.
    /// </summary>
    public const double LowProcessCpuPercent = 10;

    /// <summary>线程池调度延迟的峰值(ms)。</summary>
    public double MaxThreadPoolLatencyMs { get; init; }

    /// <summary>
    /// 整机 CPU 占用(%), 取不到时为 -1。
    /// </summary>
    public double SystemCpuPercent { get; init; } = -1;

    /// <summary>本程序进程占用的 CPU(%)。</summary>
    public double ProcessCpuPercent { get; init; }

    /// <summary>累计出现过的慢采样次数。</summary>
    public long SlowSampleCount { get; init; }

    /// <summary>是否出现过明显的线程池排队。</summary>
    public bool HasStalled => MaxThreadPoolLatencyMs >= StallThresholdMs;

    /// <summary>
    /// 整机 CPU 很忙、而本程序几乎不占 CPU —— 这是"上位机被别的进程抢走核"的直接证据。
    /// </summary>
    public bool IsStarvedByOtherProcesses =>
        SystemCpuPercent >= BusySystemCpuPercent && ProcessCpuPercent < LowProcessCpuPercent;
}
