/*
 * Turns per-device link status plus host health into one combined diagnostic item. Judge keeps
 * only configured devices and splits them by link kind and fault state. It then walks a fixed
 * sequence of cases and returns at the first one that matches, so the order of the checks decides
 * the verdict. Every result after the no-device case carries the same summary text, built by
 * DescribeDevices and DescribeHost. Labels and texts are fetched through DiagnosticText on each
 * call rather than cached.
 */
namespace MotionHost.Core.Diagnostics;

public static class LinkVerdict
{
    /// <summary>分项标签. 通过属性每次重绘求值, 才有机会跟着设置页的界面语言一起变.</summary>
    private static string Category => DiagnosticText.Get("LangResDiagCategoryVerdict", "综合判定");

    public static DiagnosticItem Judge(IReadOnlyList<DeviceStatus> devices, HostHealth host)
    {
        // Only configured devices take part in the verdict; unconfigured ones still appear in the
        // device listing, because DescribeDevices receives the full list.
        var enabled = devices.Where(v => v.IsConfigured).ToList();
        if (enabled.Count == 0)
        {
            return new DiagnosticItem(Category,
                DiagnosticText.Get("LangResDiagVerdictNoDevices", "没有启用任何设备, 无法判断链路状态"), DiagnosticLevel.Info,
                DescribeDevices(devices),
                DiagnosticText.Get("LangResDiagVerdictNoDevicesAdvice", "先在设置里启用要用的设备并连接, 再回来跑一次诊断。"));
        }

        // A device counts as lost when IsFaulted is set. The lists below split enabled and lost
        // devices by Link, so the cases compare whole link kinds rather than names.
        var lost = enabled.Where(v => v.IsFaulted).ToList();
        var ethernet = enabled.Where(v => v.Link == DeviceLink.Ethernet).ToList();
        var serial = enabled.Where(v => v.Link == DeviceLink.SerialPort).ToList();
        var lostEthernet = lost.Where(v => v.Link == DeviceLink.Ethernet).ToList();
        var lostSerial = lost.Where(v => v.Link == DeviceLink.SerialPort).ToList();

        // The summary lists every device passed in, configured or not, followed by the host line.
        var summary = DescribeDevices(devices) + "\n" + DescribeHost(host);

        // With nothing lost, the host stall flag alone decides between Warning and Ok.
        if (lost.Count == 0)
        {
            return host.HasStalled
                ? new DiagnosticItem(Category,
                    DiagnosticText.Get("LangResDiagVerdictStalled", "设备当前都连着, 但上位机出现过卡顿"), DiagnosticLevel.Warning, summary,
                    DiagnosticText.Get("LangResDiagVerdictStalledAdvice", "设备现在是好的, 但上位机卡顿会让收发短暂停摆, 表现成偶发掉线。看下面「上位机」分项的成因归因: 如果是整机 CPU 被别的进程占满, 关掉那些程序再跑。"))
                : new DiagnosticItem(Category, DiagnosticText.Get("LangResDiagVerdictAllOk", "设备都连着, 未发现链路异常"), DiagnosticLevel.Ok, summary, null);
        }

        // 以太网和串口是两条完全独立的链路: 收发线程、缓冲、超时判断都互不相干.
        // 串口设备也丢了, 那问题就不可能在网络上 —— 这是这套诊断里分量最足的一条线索.
        if (lostSerial.Count > 0 && lostEthernet.Count > 0)
        {
            return new DiagnosticItem(Category, DiagnosticText.Get("LangResDiagVerdictHostSide", "以太网设备和串口设备同时异常 → 问题在上位机, 不是网络"), DiagnosticLevel.Error, summary,
                DiagnosticText.Get("LangResDiagVerdictHostSideAdvice", "串口设备和以太网设备走的是完全不同的通道, 两边同时出问题, 共同点只有上位机本身。先看「上位机」分项: 线程池排队延迟高说明有东西占住了线程池; 整机 CPU 高而本进程占比低说明是别的程序在抢 CPU(编译、杀毒全盘扫描、虚拟机等), 关掉再试。"));
        }

        // Reaching here means at least one device is lost and the two kinds are not both lost, so
        // zero lost ethernet means only serial devices failed.
        if (lostEthernet.Count == 0)
        {
            return new DiagnosticItem(Category, DiagnosticText.Format("LangResDiagVerdictSerialOnly", "只有串口设备异常({0}), 以太网设备都正常", Join(lostSerial)), DiagnosticLevel.Error, summary,
                DiagnosticText.Get("LangResDiagVerdictSerialOnlyAdvice", "以太网侧是好的, 问题局限在串口这一路。检查 USB 线是否插好、换个 USB 口、确认设备管理器里能看到对应的 COM 口、必要时重装 USB 转串口驱动。"));
        }

        // Example: three ethernet devices enabled and all three faulted, plus one serial device
        // enabled and fine, gives the network-side verdict. lostSerial is already zero whenever
        // this line is reached, since loss on both sides returned earlier.
        if (lostEthernet.Count == ethernet.Count && serial.Count > 0 && lostSerial.Count == 0)
        {
            return new DiagnosticItem(Category, DiagnosticText.Format("LangResDiagVerdictNetworkSide", "以太网设备全部异常({0} 台), 而串口设备正常 → 问题在网络侧", lostEthernet.Count), DiagnosticLevel.Error, summary,
                DiagnosticText.Get("LangResDiagVerdictNetworkSideAdvice", "串口设备好好的, 说明上位机本身没卡; 所有以太网设备同时断, 说明问题在它们的公共通路上。按这个顺序换着试: ①换一根网线 ②换交换机的另一个端口或直连设备 ③改用另一块网卡。(实测遇到过一根劣化的网线, 直连时还能凑合、一经交换机就大量丢包。)"));
        }

        if (lostEthernet.Count == ethernet.Count)
        {
            // 没有串口设备可比对, 只能如实说「公共通路」, 不下网线还是交换机那样的具体断言.
            return new DiagnosticItem(Category, DiagnosticText.Format("LangResDiagVerdictEthernetAllDown", "以太网设备全部异常({0} 台)", lostEthernet.Count), DiagnosticLevel.Error, summary,
                DiagnosticText.Get("LangResDiagVerdictEthernetAllDownAdvice", "所有以太网设备同时断, 优先怀疑它们的公共通路(网线/交换机/网卡)。本次没有启用任何串口设备, 所以无法据此排除上位机自身卡顿 —— 把旋钮接上再跑一次, 就能区分这两种情况。"));
        }

        // Fallback: some ethernet devices are lost while others stay connected, for example two of
        // three faulted, with no serial loss.
        return new DiagnosticItem(Category, DiagnosticText.Format("LangResDiagVerdictPartial", "部分设备异常({0}), 其余正常", Join(lost)), DiagnosticLevel.Error, summary,
            DiagnosticText.Get("LangResDiagVerdictPartialAdvice", "其它设备还连着, 说明上位机和公共网络通路是通的, 问题局限在这几台设备或它们各自那一段线路上。检查这些设备的供电与网线, 以及它们的 IP 配置是否与上位机在同一网段。"));
    }

    private static string Join(IEnumerable<DeviceStatus> devices) => string.Join(" / ", devices.Select(v => v.Name));

    /// <summary>把每台设备一行写清楚: 这条综合分项单独拿出来也得看得懂, 所以不能光有「几台异常」这种汇总.
    /// 链路种类取自设备自身的 Link, 不靠名字里带没带「串口」.</summary>
    private static string DescribeDevices(IReadOnlyList<DeviceStatus> devices)
    {
        // 这些词只拼进下面的显示文本, 每次重绘都现取, 切换语言才能立刻生效.
        string serial = DiagnosticText.Get("LangResDiagLinkSerial", "串口");
        string ethernet = DiagnosticText.Get("LangResDiagLinkEthernet", "以太网");
        string notEnabled = DiagnosticText.Get("LangResDiagStateNotEnabled", "未启用");
        string connected = DiagnosticText.Get("LangResDiagStateConnected", "已连接");
        string offline = DiagnosticText.Get("LangResDiagStateDisconnected", "未连接");

        var lines = devices.Select(v =>
        {
            var link = v.Link == DeviceLink.SerialPort ? serial : ethernet;
            // The listed state reads IsConnected, not IsFaulted, so the listing and the verdict
            // are based on different flags.
            var state = !v.IsConfigured ? notEnabled : v.IsConnected ? connected : offline;
            // Endpoint and note are appended only when non-blank, each prefixed by two spaces.
            var endpoint = string.IsNullOrWhiteSpace(v.Endpoint) ? "" : $"  {v.Endpoint}";
            var note = string.IsNullOrWhiteSpace(v.Note) ? "" : $"  ({v.Note})";
            return $"  {v.Name}({link}): {state}{endpoint}{note}";
        });
        return DiagnosticText.Get("LangResDiagDeviceStatusHeader", "设备状态:") + "\n" + string.Join("\n", lines);
    }

    private static string DescribeHost(HostHealth host)
    {
        // A negative system CPU value means the reading was unavailable, and a separate text
        // replaces both percentages; otherwise both are rounded to whole percent by the 0 format.
        var cpu = host.SystemCpuPercent < 0
            ? DiagnosticText.Get("LangResDiagCpuUnavailable", "CPU: 取不到")
            : DiagnosticText.Format("LangResDiagCpuUsage", "CPU: 整机 {0:0}% / 本进程 {1:0}%", host.SystemCpuPercent, host.ProcessCpuPercent);
        return DiagnosticText.Format("LangResDiagHostSummary", "上位机: 线程池排队延迟峰值 {0:0}ms, 慢采样 {1} 次, {2}", host.MaxThreadPoolLatencyMs, host.SlowSampleCount, cpu);
    }
}
