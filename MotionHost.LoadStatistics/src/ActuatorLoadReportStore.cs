/*
 * Finds, loads and imports actuator load reports. List scans ActuatorLoadLogger.ReportDirectory
 * for Load_*.json files, recovers the device and session start from each file name alone, drops
 * names that do not parse, and puts the newest session first. Load reads one file, and ParseJson
 * turns imported text into one or more reports.
 */
using Serilog;
using ValteNo.CommonModule.Json;

namespace MotionHost.LoadStatistics;

public sealed record ActuatorLoadReportFile(string Path, string DeviceIp, DateTime SessionStart);

public static class ActuatorLoadReportStore
{
    public static IReadOnlyList<ActuatorLoadReportFile> List()
    {
        var dir = ActuatorLoadLogger.ReportDirectory;
        // An unset or missing directory yields an empty list.
        if (!Directory.Exists(dir)) return [];
        return Directory.EnumerateFiles(dir, "Load_*.json")
            .Select(Parse)
            .OfType<ActuatorLoadReportFile>()
            .OrderByDescending(f => f.SessionStart)
            .ToList();
    }

    /// <summary>加载报告; 文件损坏或版本不可解时返回 null(已记日志), 不抛异常.</summary>
    public static ActuatorLoadReport? Load(string path)
    {
        try
        {
            // Any failure to read or deserialize is logged and returned as null.
            return File.ReadAllText(path).FromJson<ActuatorLoadReport>();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "读取电动缸负载报告失败: {Path}", path);
            return null;
        }
    }
    /// <summary>把导入的 json 解析成报告数组: 以 '[' 开头按数组解析, 否则按单份.</summary>
    public static ActuatorLoadReport[] ParseJson(string json)
    {
        json = json.TrimStart();
        // The text is checked after trimming leading whitespace; empty text takes the
        // single-report branch.
        return json.Length > 0 && json[0] == '['
            ? json.FromJson<ActuatorLoadReport[]>()
            : [json.FromJson<ActuatorLoadReport>()];
    }

    /// <summary>
    /// 只看文件名: Load_{ip} 自身可能含下划线, 故从末尾切两段时间戳, 剩余为 ip.
    /// </summary>
    private static ActuatorLoadReportFile? Parse(string path)
    {
        var seg = Path.GetFileNameWithoutExtension(path).Split('_');
        // At least prefix, IP, date and time segments are needed.
        if (seg.Length < 4) return null;
        var stamp = seg[^2] + "_" + seg[^1];
        if (!DateTime.TryParseExact(stamp, "yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var session)) return null;
        // An IP written as "host:port" was saved as "host_port", giving five segments; this
        // rejoins them as "host_port" and does not restore the colon.
        var ip = string.Join("_", seg, 1, seg.Length - 3);
        return new ActuatorLoadReportFile(path, ip, session);
    }
}
