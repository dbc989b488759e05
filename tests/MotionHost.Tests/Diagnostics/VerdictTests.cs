/*
 * Tests the verdict, observation and report-rendering logic on hand-built inputs, with no link.
 * Devices and Events turn short spec strings into device and event lists. LinkVerdict.Judge and
 * ObservationSummary.Summarize are checked for the expected level and title text.
 * DiagnosticReportRenderer.ToText is checked for the order of sections and items and for how
 * details and advice are indented.
 */
using MotionHost.Core.Diagnostics;
using MotionHost.Diagnostics;

namespace MotionHost.Tests.Diagnostics;

public class VerdictTests
{
    /// <summary>
    /// Host figures below any stall, so device states alone decide the verdict unless a case swaps
    /// in a stalled host.
    /// </summary>
    private static readonly HostHealth Calm = new() { MaxThreadPoolLatencyMs = 20, SystemCpuPercent = 10, ProcessCpuPercent = 5 };

    /// <summary>
    /// One device per word: E Ethernet, S serial; + connected, - not connected; lower case for a
    /// device that is not enabled. Devices are named dev0, dev1, ... in order.
    /// </summary>
    private static List<DeviceStatus> Devices(string spec) =>
        spec.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select((w, i) => new DeviceStatus($"dev{i}", char.ToUpperInvariant(w[0]) == 'S' ? DeviceLink.SerialPort : DeviceLink.Ethernet,
                isConfigured: char.IsUpper(w[0]), isConnected: w[1] == '+'))
            .ToList();

    /// <summary>
    /// A lone disabled device gives Info, and enabled devices all up give Ok, or Warning after a
    /// stall. Both kinds down points to the host, and only serial down names that device. Ethernet
    /// down with serial up points to the network. All Ethernet down with no serial gives a count,
    /// and a partial failure names the down device.
    /// </summary>
    [Theory]
    [InlineData("e-", false, DiagnosticLevel.Info, "没有启用任何设备")]
    [InlineData("E+ s-", false, DiagnosticLevel.Ok, "未发现链路异常")]
    [InlineData("E+ S+", true, DiagnosticLevel.Warning, "本机出现过卡顿")]
    [InlineData("E- S-", false, DiagnosticLevel.Error, "问题在本机")]
    [InlineData("E+ S-", false, DiagnosticLevel.Error, "只有串口设备异常(dev1)")]
    [InlineData("E- E- S+", false, DiagnosticLevel.Error, "问题在网络侧")]
    [InlineData("E- E-", false, DiagnosticLevel.Error, "以太网设备全部异常(2 台)")]
    [InlineData("E- E+", false, DiagnosticLevel.Error, "部分设备异常(dev0)")]
    public void TheVerdictNamesTheSideTheFaultedLinksPointTo(string devices, bool hostStalled, DiagnosticLevel level, string title)
    {
        // A thread-pool latency of exactly StallThresholdMs already counts as a stall.
        var host = hostStalled ? new HostHealth { MaxThreadPoolLatencyMs = HostHealth.StallThresholdMs } : Calm;

        var verdict = LinkVerdict.Judge(Devices(devices), host);

        Assert.Equal(level, verdict.Level);
        Assert.Contains(title, verdict.Title);
    }

    /// <summary>
    /// Each word is Kind/Side, both parsed as enum names; the kind name also serves as the event's
    /// text.
    /// </summary>
    private static List<LinkEvent> Events(string spec) =>
        spec.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.Split('/'))
            .Select(p => new LinkEvent(Enum.Parse<LinkEventKind>(p[0]), p[0], side: Enum.Parse<LinkFaultSide>(p[1])))
            .ToList();

    /// <summary>
    /// One disconnect makes it an Error. Two network events of three do not lean while the third is
    /// unattributed, but do once all three have a side; with two of three on one side, that side is
    /// named.
    /// </summary>
    [Theory]
    [InlineData("", DiagnosticLevel.Ok, "未发生任何链路事件")]
    [InlineData("PacketGap/Network Disconnected/Unknown", DiagnosticLevel.Error, "断线 1 次")]
    [InlineData("PacketGap/Network PacketLoss/Network SlowFrame/Unknown", DiagnosticLevel.Warning, "发生 3 次链路事件")]
    [InlineData("PacketGap/Network PacketLoss/Network SlowFrame/Host", DiagnosticLevel.Warning, "多数指向网络侧")]
    [InlineData("SlowFrame/Host SlowFrame/Host PacketGap/Device", DiagnosticLevel.Warning, "多数指向本机侧")]
    [InlineData("PacketGap/Device PacketGap/Device SlowFrame/Host", DiagnosticLevel.Warning, "多数指向运动平台侧")]
    public void AnObservationLeansToASideOnlyOnceEnoughEventsAreAttributed(string events, DiagnosticLevel level, string title)
    {
        var summary = ObservationSummary.Summarize(Events(events), TimeSpan.FromMinutes(30));

        Assert.Equal(level, summary.Level);
        Assert.Contains(title, summary.Title);
    }

    [Fact]
    public void TheObservationEvidenceCountsEachKindAndSide()
    {
        var events = Events("PacketGap/Network PacketGap/Device PacketLoss/Network SlowFrame/Host Disconnected/Unknown ProtocolError/Unknown");

        // 90 s shows as 1 minute, so the duration is given in whole minutes with the rest dropped.
        var summary = ObservationSummary.Summarize(events, TimeSpan.FromSeconds(90));

        Assert.Contains("观察时长: 1 分钟", summary.Detail);
        Assert.Contains("收包间隙 2 次, 丢包 1 次, 慢帧 1 次, 断线 1 次", summary.Detail);
        // The Disconnected and ProtocolError events have Unknown sides and make the 2
        // unattributed.
        Assert.Contains("网络侧 2 次, 本机侧 1 次, 运动平台侧 1 次, 无法归属 2 次", summary.Detail);
    }

    [Fact]
    public void TheReportPutsTheVerdictFirstAndTheWorstItemsFirstInEachGroup()
    {
        var items = new List<DiagnosticItem>
        {
            new("网络配置", "网卡清单", DiagnosticLevel.Info, "eth0\r\neth1"),
            new("链路质量", "ping 正常", DiagnosticLevel.Ok),
            new("网络配置", "没有网卡同网段", DiagnosticLevel.Error, advice: "检查 IP"),
        };
        // The items are given unsorted; the verdict item is passed separately and rendered first.
        var report = new DiagnosticReport(DateTime.UtcNow, items, [], new DiagnosticItem("综合判定", "设备都连着", DiagnosticLevel.Ok));

        // The second argument is the version printed in the header.
        var text = DiagnosticReportRenderer.ToText(report, "1.2.3");

        Assert.Contains("程序版本: 1.2.3", text);
        int Pos(string s) => text.IndexOf(s, StringComparison.Ordinal);
        Assert.True(Pos("【综合判定】") < Pos("  [正常] 设备都连着"));
        Assert.True(Pos("  [正常] 设备都连着") < Pos("【网络配置】"));
        // Within a group, the Error item comes before the Info item, although it was listed after
        // it.
        Assert.True(Pos("【网络配置】") < Pos("  [异常] 没有网卡同网段") && Pos("  [异常] 没有网卡同网段") < Pos("  [信息] 网卡清单"));
        Assert.True(Pos("  [信息] 网卡清单") < Pos("【链路质量】"));
        Assert.Contains("      → 建议: 检查 IP", text);
        // A multi-line detail is split on CRLF, and each line is indented six spaces and ended
        // with Environment.NewLine.
        Assert.Contains("      eth0" + Environment.NewLine + "      eth1" + Environment.NewLine, text);
    }
}
