/*
 * Holds the immutable data of one diagnostic run: single findings with a category, title, level
 * and optional detail and advice, and per-link connection snapshots. A report bundles a UTC
 * timestamp, the findings, the snapshots and one overall verdict. All values are set once through
 * constructors and exposed as get-only properties, which DiagnosticReportRenderer reads to produce
 * text.
 */
namespace MotionHost.Core.Diagnostics;

/// <summary>
/// 一条诊断结论；可序列化为纯文本，作为用户反馈包的一部分带出。
/// </summary>
public sealed class DiagnosticItem
{
    public DiagnosticItem(string category, string title, DiagnosticLevel level, string? detail = null, string? advice = null)
    {
        Category = category;
        Title = title;
        Level = level;
        Detail = detail;
        Advice = advice;
    }

    /// <summary>所属分类，如 OSC 链路 / 运动平台 / USB-CAN / OSC 日志 / 环境。</summary>
    public string Category { get; }

    public string Title { get; }

    public DiagnosticLevel Level { get; }

    public string? Detail { get; }

    public string? Advice { get; }

    /// <summary>
    /// Single-line form such as "[Warning] category / title" that leaves out Detail and Advice.
    /// </summary>
    public override string ToString() => $"[{Level}] {Category} / {Title}";
}

/// <summary>
/// 单路设备/链路的连接状态快照，供诊断与主界面图标共用同一口径。
/// </summary>
public sealed class DeviceStatus
{
    public DeviceStatus(string name, DeviceLink link, bool isConfigured, bool isConnected, string? endpoint = null, string? note = null)
    {
        Name = name;
        Link = link;
        IsConfigured = isConfigured;
        IsConnected = isConnected;
        Endpoint = endpoint;
        Note = note;
    }

    /// <summary>设备显示名，如 “OSC / SDK2 控制器”。</summary>
    public string Name { get; }

    public DeviceLink Link { get; }

    /// <summary>是否已配置（配置中的对端 IP/端口，或上位机 IP）。</summary>
    public bool IsConfigured { get; }

    /// <summary>是否已建立连接/打开成功。</summary>
    public bool IsConnected { get; }

    /// <summary>当前端点描述，如 “192.168.1.101:12335”；未配置或未连接时可为空。</summary>
    public string? Endpoint { get; }

    public string? Note { get; }

    /// <summary>已配置但未连接，即“故障”。</summary>
    public bool IsFaulted => IsConfigured && !IsConnected;
}

/// <summary>
/// 一次诊断的结果快照，可序列化为纯文本用于反馈包。
/// </summary>
public sealed class DiagnosticReport
{
    /// <summary>
    /// The lists are stored as the references passed in; the constructor does not copy them.
    /// </summary>
    public DiagnosticReport(DateTime timeUtc, IReadOnlyList<DiagnosticItem> items, IReadOnlyList<DeviceStatus> devices, DiagnosticItem verdict)
    {
        TimeUtc = timeUtc;
        Items = items;
        Devices = devices;
        Verdict = verdict;
    }

    public DateTime TimeUtc { get; }

    /// <summary>综合结论，用于弹窗与输出页顶部。</summary>
    public DiagnosticItem Verdict { get; }

    public IReadOnlyList<DiagnosticItem> Items { get; }

    /// <summary>各数据链路的连接状态（平台 TCP/UDP、动感设备 UDP、USB-CAN、OSC 等）。</summary>
    public IReadOnlyList<DeviceStatus> Devices { get; }

    public DiagnosticLevel WorstLevel
    {
        get
        {
            // Starts from Info and takes any item whose level has a larger underlying integer. An
            // empty Items list therefore yields Info, and levels whose value is below Info never
            // win. Verdict is not part of this scan.
            var worst = DiagnosticLevel.Info;
            foreach (var item in Items)
            {
                if ((int)item.Level > (int)worst)
                {
                    worst = item.Level;
                }
            }
            return worst;
        }
    }
}
