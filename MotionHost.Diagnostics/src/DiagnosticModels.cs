using System;
using System.Collections.Generic;

namespace MotionHost.Diagnostics;

/// <summary>
/// 诊断报告里的一条检查结果
/// </summary>
public sealed class DiagnosticItem
{
    /// <summary>
    /// 检查项所属的分类, 用于在报告和界面上分组显示
    /// </summary>
    public string Category { get; }

    /// <summary>
    /// 检查项名称, 例如 "HTTP 1.1 回环测试"
    /// </summary>
    public string Title { get; }

    /// <summary>
    /// 检查结果等级
    /// </summary>
    public DiagnosticLevel Level { get; }

    /// <summary>
    /// 更详细的结果说明, 可以是多行文本; 没有时为 null
    /// </summary>
    public string? Detail { get; }

    /// <summary>
    /// 出现问题时的处理建议; 一切正常时为 null
    /// </summary>
    public string? Advice { get; }

    /// <summary>
    /// Values are stored as given with no null or empty checks, so callers must pass a non-null
    /// category and title.
    /// </summary>
    public DiagnosticItem(string category, string title, DiagnosticLevel level, string? detail = null, string? advice = null)
    {
        Category = category;
        Title = title;
        Level = level;
        Detail = detail;
        Advice = advice;
    }

    public override string ToString() => $"[{Level}] {Category} / {Title}";
}

/// <summary>
/// 诊断里记录的一个运动设备的状态
/// </summary>
public sealed class DeviceStatus
{
    /// <summary>
    /// 设备显示名称, 例如 "Falcon1"
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// 设备挂在哪一条链路上, 决定它归哪个输出协议管
    /// </summary>
    public DeviceLink Link { get; }

    /// <summary>
    /// 这台设备是否在配置里处于启用状态
    /// </summary>
    public bool IsConfigured { get; }

    /// <summary>
    /// 这台设备现在是否真的连上了
    /// </summary>
    public bool IsConnected { get; }

    /// <summary>
    /// 用来连到它的地址或端点, 拿不到时为 null
    /// </summary>
    public string? Endpoint { get; }

    /// <summary>
    /// 额外的说明信息
    /// </summary>
    public string? Note { get; }

    /// <summary>
    /// 已在配置中启用但尚未连接, 这是最需要关注的一种情况
    /// </summary>
    public bool IsFaulted => IsConfigured && !IsConnected;

    /// <summary>
    /// No check ties the two flags together, so a device can be reported as connected while not
    /// configured.
    /// </summary>
    public DeviceStatus(string name, DeviceLink link, bool isConfigured, bool isConnected, string? endpoint = null, string? note = null)
    {
        Name = name;
        Link = link;
        IsConfigured = isConfigured;
        IsConnected = isConnected;
        Endpoint = endpoint;
        Note = note;
    }
}

/// <summary>
/// 一次完整的数据链路诊断结果
/// </summary>
public sealed class DiagnosticReport
{
    /// <summary>
    /// 诊断生成的时间, 使用 UTC
    /// </summary>
    public DateTime TimeUtc { get; }

    /// <summary>
    /// 顶部结论, 把所有检查结果归结成一句话, 适合在界面上醒目地展示
    /// </summary>
    public DiagnosticItem Verdict { get; }

    /// <summary>
    /// 全部检查结果条目, 保持检查顺序
    /// </summary>
    public IReadOnlyList<DiagnosticItem> Items { get; }

    /// <summary>
    /// 各运动设备的连接状态
    /// </summary>
    public IReadOnlyList<DeviceStatus> Devices { get; }

    /// <summary>
    /// 所有检查条目里最严重的等级, 用于决定界面整体用什么颜色
    /// </summary>
    public DiagnosticLevel WorstLevel
    {
        // The result depends on the numeric order of DiagnosticLevel, so reordering that enum
        // changes which level counts as worst.
        get
        {
            // Starting from Info means an empty Items list yields Info, and any level declared
            // below Info can never be returned.
            var worst = DiagnosticLevel.Info;
            foreach (var item in Items)
            {
                if (item.Level > worst) worst = item.Level;
            }
            return worst;
        }
    }

    /// <summary>
    /// The lists are kept by reference, so later changes to the caller's lists show up in Items,
    /// Devices and WorstLevel.
    /// </summary>
    public DiagnosticReport(DateTime timeUtc, IReadOnlyList<DiagnosticItem> items,
        IReadOnlyList<DeviceStatus> devices, DiagnosticItem verdict)
    {
        TimeUtc = timeUtc;
        // The Verdict is passed separately and is not counted in WorstLevel unless the caller also
        // puts it in Items.
        Items = items;
        Devices = devices;
        Verdict = verdict;
    }
}
