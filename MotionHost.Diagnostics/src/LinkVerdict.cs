/*
 * Turns a snapshot of device statuses and host health into one DiagnosticItem that says whether
 * the link is fine and, if not, which side is at fault. Judge keeps only configured devices and
 * splits the faulted ones by link kind. It then walks a fixed chain of cases, and the first match
 * returns. Host stalls matter only when no device is faulted. Join, DescribeDevices and
 * DescribeHost only build text: the evidence lists every device, enabled or not, followed by one
 * host summary line.
 */
using MotionHost.Core.Diagnostics;

namespace MotionHost.Diagnostics;

/// <summary>
/// 链路综合判断器. 约定: 返回一条综合结论, 回答「现在链路正常吗, 不正常的话是哪一侧的问题」.
///
/// 判据全部取自 <see cref="DeviceStatus.Link"/> / <see cref="DeviceStatus.IsConnected"/> /
/// <see cref="DeviceStatus.IsConfigured"/> 和 <see cref="HostHealth"/> 的读数, 不依赖任何具体设备或协议:
///
/// - 串口设备是完全独立的物理链路(USB→COM), 与以太网设备走的是不同的网卡与驱动. 所以「以太网设备和
///   串口设备同时异常」在因果上只能指向本机(线程池饥饿 / 整机 CPU 被别的进程占满 / 计时退化),
///   与网络无关.
/// - 反过来, 只有以太网设备异常而串口设备正常, 说明本机是好的, 问题
///   落在网线 / 交换机 / 以太网卡上.
/// - 是否出现过本机卡顿(<see cref="HostHealth.HasStalled"/>)也要算进去: 设备此刻虽然「连着」, 但卡顿会
///   让收发短暂停摆, 对操作者就是「偶发掉线」. 此时不能给「链路正常」的结论.
/// </summary>
public static class LinkVerdict
{
    /// <summary>
    /// This is an expression-bodied property, so the category text is fetched again on every access
    /// rather than cached.
    /// </summary>
    private static string Cat => DiagnosticText.Get("LangResDiagCategoryVerdict", "综合判定");

    public static DiagnosticItem Judge(IReadOnlyList<DeviceStatus> devices, HostHealth host)
    {
        // Unconfigured devices are left out of every judgment below, but they still appear in the
        // evidence text.
        var configured = devices.Where(v => v.IsConfigured).ToList();
        if (configured.Count == 0)
        {
            return new DiagnosticItem(
                Cat,
                DiagnosticText.Get("LangResDiagVerdictNoDevices", "没有启用任何设备, 无法判断链路状态"),
                DiagnosticLevel.Info,
                DescribeDevices(devices),
                DiagnosticText.Get("LangResDiagVerdictNoDevicesAdvice", "先在设置里启用要用的设备并连接, 再回来跑一次诊断。"));
        }

        // Each later list is a subset of configured, so faultedEthernet and faultedSerial together
        // make up faulted.
        var faulted = configured.Where(v => v.IsFaulted).ToList();
        var ethernet = configured.Where(v => v.Link == DeviceLink.Ethernet).ToList();
        var serial = configured.Where(v => v.Link == DeviceLink.SerialPort).ToList();
        var faultedEthernet = faulted.Where(v => v.Link == DeviceLink.Ethernet).ToList();
        var faultedSerial = faulted.Where(v => v.Link == DeviceLink.SerialPort).ToList();

        string evidence = DescribeDevices(devices) + "\n" + DescribeHost(host);

        // With nothing faulted, the verdict depends only on HasStalled: Ok with null advice when
        // the host never stalled, otherwise Warning.
        if (faulted.Count == 0)
        {
            if (!host.HasStalled)
            {
                return new DiagnosticItem(
                    Cat,
                    DiagnosticText.Get("LangResDiagVerdictAllOk", "设备都连着, 未发现链路异常"),
                    DiagnosticLevel.Ok,
                    evidence,
                    null);
            }

            return new DiagnosticItem(
                Cat,
                DiagnosticText.Get("LangResDiagVerdictStalled", "设备当前都连着, 但本机出现过卡顿"),
                DiagnosticLevel.Warning,
                evidence,
                DiagnosticText.Get("LangResDiagVerdictStalledAdvice", "设备现在是好的, 但本机卡顿会让收发短暂停摆, 表现成偶发掉线。看下面「本机」分项的成因归因: 如果是整机 CPU 被别的进程占满, 关掉那些程序再跑。"));
        }

        // 两类链路同时异常, 因果上只能是本机共同的那部分出了问题.
        if (faultedSerial.Count > 0 && faultedEthernet.Count > 0)
        {
            return new DiagnosticItem(
                Cat,
                DiagnosticText.Get("LangResDiagVerdictHostSide", "以太网设备和串口设备同时异常 → 问题在本机, 不是网络"),
                DiagnosticLevel.Error,
                evidence,
                DiagnosticText.Get("LangResDiagVerdictHostSideAdvice", "串口设备和以太网设备走的是完全不同的通道, 两边同时出问题, 共同点只有本机本身。先看「本机」分项: 线程池排队延迟高说明有东西占住了线程池; 整机 CPU 高而本进程占比低说明是别的程序在抢 CPU(编译、杀毒全盘扫描、虚拟机等), 关掉再试。"));
        }

        // Reaching this point means faulted is non-empty, so zero faulted Ethernet devices implies
        // at least one faulted serial device.
        if (faultedEthernet.Count == 0)
        {
            // 以太网设备都正常, 只有串口设备异常: 不可能是「网络侧」.
            return new DiagnosticItem(
                Cat,
                DiagnosticText.Format("LangResDiagVerdictSerialOnly", "只有串口设备异常({0}), 以太网设备都正常", Join(faultedSerial)),
                DiagnosticLevel.Error,
                evidence,
                DiagnosticText.Get("LangResDiagVerdictSerialOnlyAdvice", "以太网侧是好的, 问题局限在串口这一路。检查 USB 线是否插好、换个 USB 口、确认设备管理器里能看到对应的 COM 口、必要时重装 USB 转串口驱动。"));
        }

        // 以太网设备全部异常, 且串口设备正常: 把问题归到网络侧.
        if (faultedEthernet.Count == ethernet.Count && serial.Count > 0 && faultedSerial.Count == 0)
        {
            // After the host-side case, any faulted Ethernet device implies that no serial device
            // is faulted. This branch therefore needs every enabled Ethernet device down plus at
            // least one enabled serial device as a healthy reference.
            return new DiagnosticItem(
                Cat,
                DiagnosticText.Format("LangResDiagVerdictNetworkSide", "以太网设备全部异常({0} 台), 而串口设备正常 → 问题在网络侧", faultedEthernet.Count),
                DiagnosticLevel.Error,
                evidence,
                DiagnosticText.Get("LangResDiagVerdictNetworkSideAdvice", "串口设备好好的, 说明本机本身没卡; 所有以太网设备同时断, 说明问题在它们的公共通路上。按这个顺序换着试: ①换一根网线 ②换交换机的另一个端口或直连设备 ③改用另一块网卡。(实测遇到过一根劣化的网线, 直连时还能凑合、一经交换机就大量丢包。)"));
        }

        // 所有以太网设备都异常, 但本次没有启用任何串口设备作对照.
        if (faultedEthernet.Count == ethernet.Count)
        {
            // If this branch is skipped, some Ethernet devices are still up and execution falls to
            // the partial case. For example, three Ethernet devices with one faulted plus a
            // healthy serial device fail both all-down checks, and Join(faulted) then names only
            // that one Ethernet device.
            return new DiagnosticItem(
                Cat,
                DiagnosticText.Format("LangResDiagVerdictEthernetAllDown", "以太网设备全部异常({0} 台)", faultedEthernet.Count),
                DiagnosticLevel.Error,
                evidence,
                DiagnosticText.Get("LangResDiagVerdictEthernetAllDownAdvice", "所有以太网设备同时断, 优先怀疑它们的公共通路(网线/交换机/网卡)。本次没有启用任何串口设备, 所以无法据此排除本机自身卡顿 —— 把旋钮接上再跑一次, 就能区分这两种情况。"));
        }

        // 只有部分以太网设备异常.
        return new DiagnosticItem(
            Cat,
            DiagnosticText.Format("LangResDiagVerdictPartial", "部分设备异常({0}), 其余正常", Join(faulted)),
            DiagnosticLevel.Error,
            evidence,
            DiagnosticText.Get("LangResDiagVerdictPartialAdvice", "其它设备还连着, 说明本机和公共网络通路是通的, 问题局限在这几台设备或它们各自那一段线路上。检查这些设备的供电与网线, 以及它们的 IP 配置是否与本机在同一网段。"));
    }

    /// <summary>
    /// Names are joined with " / ", so devices A and B give "A / B"; an empty list gives an empty
    /// string.
    /// </summary>
    private static string Join(IEnumerable<DeviceStatus> devices) => string.Join(" / ", devices.Select(v => v.Name));

    private static string DescribeDevices(IReadOnlyList<DeviceStatus> devices)
    {
        string serial = DiagnosticText.Get("LangResDiagLinkSerial", "串口");
        string ethernet = DiagnosticText.Get("LangResDiagLinkEthernet", "以太网");
        string notEnabled = DiagnosticText.Get("LangResDiagStateNotEnabled", "未启用");
        string connected = DiagnosticText.Get("LangResDiagStateConnected", "已连接");
        string offline = DiagnosticText.Get("LangResDiagStateDisconnected", "未连接");

        var lines = devices.Select(v =>
        {
            // Any link value other than SerialPort is labeled as Ethernet.
            string link = v.Link == DeviceLink.SerialPort ? serial : ethernet;
            // The not-enabled state takes precedence, so an unconfigured device is never shown as
            // connected or offline, whatever IsConnected says.
            string state = !v.IsConfigured ? notEnabled : (v.IsConnected ? connected : offline);
            // A blank endpoint or note is omitted together with its leading spaces, so a bare
            // entry reads as "  Name(link): state".
            string endpoint = string.IsNullOrWhiteSpace(v.Endpoint) ? "" : $"  {v.Endpoint}";
            string note = string.IsNullOrWhiteSpace(v.Note) ? "" : $"  ({v.Note})";
            return $"  {v.Name}({link}): {state}{endpoint}{note}";
        });
        return DiagnosticText.Get("LangResDiagDeviceStatusHeader", "设备状态:") + "\n" + string.Join("\n", lines);
    }

    private static string DescribeHost(HostHealth host)
    {
        // A negative SystemCpuPercent marks the reading as unavailable. Otherwise both percentages
        // print rounded to whole numbers, so 87.6 shows as 88.
        string cpu = host.SystemCpuPercent < 0d
            ? DiagnosticText.Get("LangResDiagCpuUnavailable", "CPU: 取不到")
            : DiagnosticText.Format("LangResDiagCpuUsage", "CPU: 整机 {0:0}% / 本进程 {1:0}%", host.SystemCpuPercent, host.ProcessCpuPercent);

        // The thread-pool latency peak is also printed with no decimals, and the CPU text from
        // above is appended as the last field.
        return DiagnosticText.Format("LangResDiagHostSummary", "本机: 线程池排队延迟峰值 {0:0}ms, 慢采样 {1} 次, {2}", host.MaxThreadPoolLatencyMs, host.SlowSampleCount, cpu);
    }
}
