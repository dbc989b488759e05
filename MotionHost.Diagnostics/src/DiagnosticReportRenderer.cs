/*
 * Renders a DiagnosticReport as plain text in a fixed order: a header block, then the verdict,
 * then every item grouped by category, then a footer. ToText sets that order, and GroupHeader,
 * AppendItem and Marker format the pieces. All visible wording is fetched through DiagnosticText
 * by key, each with a default string.
 */
using System;
using System.Linq;
using System.Text;
using MotionHost.Core.Diagnostics;

namespace MotionHost.Diagnostics;

/// <summary>
/// 把诊断结果渲染成便于查看的文本
/// </summary>
public static class DiagnosticReportRenderer
{
    /// <summary>
    /// 生成纯文本的诊断报告
    /// </summary>
    /// <param name="report">诊断结果</param>
    /// <param name="appVersion">程序版本号, 由主程序传入, 没有时为 null</param>
    public static string ToText(DiagnosticReport report, string? appVersion = null)
    {
        var sb = new StringBuilder();
        sb.AppendLine("=========================================");
        sb.AppendLine("  " + DiagnosticText.Get("LangResDiagReportTitle", "MotionHost 数据链路诊断报告"));
        sb.AppendLine("=========================================");
        // TimeUtc is stored in UTC, so it is shifted to the machine's local zone before printing.
        sb.AppendLine(DiagnosticText.Format("LangResDiagReportTime", "生成时间: {0:yyyy-MM-dd HH:mm:ss}", report.TimeUtc.ToLocalTime()));
        if (!string.IsNullOrWhiteSpace(appVersion))
        {
            // The version line appears only when a non-blank version is passed in.
            sb.AppendLine(DiagnosticText.Format("LangResDiagReportVersion", "程序版本: {0}", appVersion!));
        }
        sb.AppendLine(DiagnosticText.Format("LangResDiagReportMachine", "计算机名: {0}", SafeMachineName()));
        sb.AppendLine();

        // 顶部结论单独醒目地放在最前面
        sb.AppendLine(GroupHeader(report.Verdict.Category));
        AppendItem(sb, report.Verdict, "  ");
        sb.AppendLine();

        // GroupBy keeps groups in the order in which each category first appears in Items, so the
        // sections follow the check order.
        foreach (var group in report.Items.GroupBy(i => i.Category))
        {
            sb.AppendLine(GroupHeader(group.Key));
            // 同一分组内把异常和提示项排在前面, 正常项排在后面
            foreach (var item in group.OrderByDescending(i => i.Level))
            {
                // Higher Level values come first, and because the sort is stable, items with equal
                // levels keep their order from Items.
                AppendItem(sb, item, "  ");
            }
            sb.AppendLine();
        }

        sb.AppendLine("=========================================");
        sb.AppendLine(DiagnosticText.Get("LangResDiagReportFooter", "说明: 把这份报告连同 Logs 目录下最近的日志一起发回, 便于进一步定位。"));
        return sb.ToString();
    }

    private static string GroupHeader(string category) => DiagnosticText.Format("LangResDiagGroupHeader", "【{0}】", category);

    private static void AppendItem(StringBuilder sb, DiagnosticItem item, string indent)
    {
        sb.AppendLine($"{indent}{Marker(item.Level)} {item.Title}");
        if (item.Detail != null && !string.IsNullOrWhiteSpace(item.Detail))
        {
            // 详情可能是多行的, 逐行保持统一的缩进
            foreach (var line in item.Detail.Split('\n'))
            {
                // Splitting on '\n' and trimming '\r' handles both line endings: "a\r\nb" gives
                // "a" and "b", each indented four spaces past the title.
                sb.AppendLine($"{indent}    {line.TrimEnd('\r')}");
            }
        }
        if (!string.IsNullOrWhiteSpace(item.Advice))
        {
            sb.AppendLine($"{indent}    → {DiagnosticText.Format("LangResDiagAdvice", "建议: {0}", item.Advice!)}");
        }
    }

    /// <summary>
    /// Info and any level other than Error, Warning or Ok get the info marker.
    /// </summary>
    private static string Marker(DiagnosticLevel level) => level switch
    {
        DiagnosticLevel.Error => DiagnosticText.Get("LangResDiagLevelError", "[异常]"),
        DiagnosticLevel.Warning => DiagnosticText.Get("LangResDiagLevelWarning", "[注意]"),
        DiagnosticLevel.Ok => DiagnosticText.Get("LangResDiagLevelOk", "[正常]"),
        _ => DiagnosticText.Get("LangResDiagLevelInfo", "[信息]"),
    };

    private static string SafeMachineName()
    {
        try
        {
            // Environment.MachineName throws InvalidOperationException when the name cannot be
            // read, so a placeholder is printed instead and the report is still produced.
            return Environment.MachineName;
        }
        catch (Exception)
        {
            return DiagnosticText.Get("LangResDiagUnavailable", "(取不到)");
        }
    }
}
