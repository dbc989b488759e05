/*
 * Builds a plain-text diagnostic report from a DiagnosticReport. The report runs in a fixed order:
 * a banner with the local generation time, the optional version and the machine name, then the
 * overall verdict under its own category header, then every item grouped by category, then a
 * footer. Every visible string goes through DiagnosticText with a key and a Chinese fallback.
 * AppendItem and Marker give the verdict and the items the same layout.
 */
using System.Text;

namespace MotionHost.Core.Diagnostics;

/// <summary>
/// 将诊断结果渲染为纯文本，供输出页展示、日志输出与“保存诊断报告”使用。
/// </summary>
public static class DiagnosticReportRenderer
{
    /// <summary>
    /// 渲染为可直接发回的纯文本报告。
    /// </summary>
    public static string ToText(DiagnosticReport report, string? appVersion = null)
    {
        var sb = new StringBuilder();
        sb.AppendLine("=========================================");
        sb.AppendLine("  " + DiagnosticText.Get("LangResDiagReportTitle", "MotionHost 数据链路诊断报告"));
        sb.AppendLine("=========================================");
        // TimeUtc is converted with ToLocalTime before formatting, so the printed stamp is in the
        // time zone of the machine rendering the report.
        sb.AppendLine(DiagnosticText.Format("LangResDiagReportTime", "生成时间: {0:yyyy-MM-dd HH:mm:ss}", report.TimeUtc.ToLocalTime()));
        // The version line is left out when appVersion is null, empty or only whitespace; the !
        // after it only silences the nullable warning that this check already covers.
        if (!string.IsNullOrWhiteSpace(appVersion))
        {
            sb.AppendLine(DiagnosticText.Format("LangResDiagReportVersion", "程序版本: {0}", appVersion!));
        }
        sb.AppendLine(DiagnosticText.Format("LangResDiagReportMachine", "计算机名: {0}", SafeMachineName()));
        sb.AppendLine();

        // The verdict is printed first under its own header. If it shares a category with entries
        // in Items, that header appears a second time in the grouped section below.
        sb.AppendLine(GroupHeader(report.Verdict.Category));
        AppendItem(sb, report.Verdict, "  ");
        sb.AppendLine();

        // GroupBy keeps categories in the order they first appear in Items. Within a group,
        // OrderByDescending sorts by the enum's underlying values and is stable, so items of equal
        // level keep their original order.
        foreach (var group in report.Items.GroupBy(v => v.Category))
        {
            sb.AppendLine(GroupHeader(group.Key));
            foreach (var item in group.OrderByDescending(v => v.Level))
            {
                AppendItem(sb, item, "  ");
            }
            sb.AppendLine();
        }

        sb.AppendLine("=========================================");
        sb.AppendLine(DiagnosticText.Get("LangResDiagReportFooter", "说明: 把这份报告连同 Logs 目录下最近的日志一起发回, 便于进一步定位。"));
        return sb.ToString();
    }

    private static string GroupHeader(string category)
    {
        return DiagnosticText.Format("LangResDiagGroupHeader", "【{0}】", category);
    }

    private static void AppendItem(StringBuilder sb, DiagnosticItem item, string indent)
    {
        sb.AppendLine($"{indent}{Marker(item.Level)} {item.Title}");
        if (!string.IsNullOrWhiteSpace(item.Detail))
        {
            // Detail is split on '\n' and each piece loses a trailing '\r', so LF and CRLF text
            // both print as separate lines indented four spaces past the title. A blank line
            // inside Detail still prints as an indented empty line.
            foreach (var line in item.Detail!.Split('\n'))
            {
                sb.AppendLine($"{indent}    {line.TrimEnd('\r')}");
            }
        }
        if (!string.IsNullOrWhiteSpace(item.Advice))
        {
            sb.AppendLine($"{indent}    → {DiagnosticText.Format("LangResDiagAdvice", "建议: {0}", item.Advice!)}");
        }
    }

    private static string Marker(DiagnosticLevel level)
    {
        // Every level other than Error, Warning and Ok, including Info or an undefined value,
        // falls to the info marker.
        return level switch
        {
            DiagnosticLevel.Error => DiagnosticText.Get("LangResDiagLevelError", "[异常]"),
            DiagnosticLevel.Warning => DiagnosticText.Get("LangResDiagLevelWarning", "[注意]"),
            DiagnosticLevel.Ok => DiagnosticText.Get("LangResDiagLevelOk", "[正常]"),
            _ => DiagnosticText.Get("LangResDiagLevelInfo", "[信息]"),
        };
    }

    private static string SafeMachineName()
    {
        // Environment.MachineName can throw; any exception is replaced by a localized placeholder
        // so that rendering the report does not fail on it.
        try
        {
            return Environment.MachineName;
        }
        catch (Exception)
        {
            return DiagnosticText.Get("LangResDiagUnavailable", "(取不到)");
        }
    }
}
