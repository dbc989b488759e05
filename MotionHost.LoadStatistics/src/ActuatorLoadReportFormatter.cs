/*
 * Renders an ActuatorLoadReport as plain text. It writes header lines for device, motor
 * parameters, frame counts and state times, then one block per scope with a line per actuator and,
 * where a threshold was crossed, an overload line. Each template is looked up by key through
 * DiagnosticText, which is also given the Chinese text.
 */
using MotionHost.Core.Diagnostics;

namespace MotionHost.LoadStatistics;

/// <summary>报告的纯文本摘要, 供预览与导出. 不含任何 WPF 依赖.</summary>
public static class ActuatorLoadReportFormatter
{
    public static string ToText(ActuatorLoadReport r)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(F("LangResLoadRptDevice", "设备 {0}    会话开始 {1:yyyy-MM-dd HH:mm:ss}    最后更新 {2:yyyy-MM-dd HH:mm:ss}", r.DeviceIp, r.SessionStart, r.ReportTime));
        sb.AppendLine(F("LangResLoadRptMotor", "电机额定扭矩 {0:0.###} N·m    减速比 {1:0.###}    导程 {2:0.###} mm    最大缸速 {3:0.#} mm/s",
            r.MotorRatedTorqueNm, r.GearRatio, r.ScrewLeadMm, r.MaxStrokeVelMmPerSec));
        sb.AppendLine(F("LangResLoadRptFrames", "收到 {0} 帧, 丢帧 {1}", r.ReceivedFrames, r.LostFrames));
        // States are listed in dictionary order, with times to one decimal.
        sb.AppendLine(F("LangResLoadRptStates", "各状态时长: {0}", string.Join(", ", r.StateSeconds.Select(kv => $"{kv.Key} {kv.Value:0.#}s"))));
        sb.AppendLine(DiagnosticText.Get("LangResLoadRptUnit", "扭矩单位: 额定扭矩的 %"));

        AppendScope(sb, DiagnosticText.Get("LangResLoadRptLoaded", "带载 (判发热)"), r.Loaded);
        AppendScope(sb, DiagnosticText.Get("LangResLoadRptRunning", "运行 (判过载/功率)"), r.Running);
        AppendScope(sb, DiagnosticText.Get("LangResLoadRptNeutral", "中位静止 (看负载/重心)"), r.Neutral);
        sb.AppendLine();
        sb.AppendLine(DiagnosticText.Get("LangResLoadRptMore", "速度-扭矩分布等完整数据包含在导出文件中。"));
        return sb.ToString();
    }

    private static void AppendScope(System.Text.StringBuilder sb, string title, LoadScopeReport scope)
    {
        sb.AppendLine();
        sb.AppendLine(F("LangResLoadRptScope", "【{0}】 共 {1:0.#} 秒", title, scope.Seconds));
        // A scope with no time prints only its header line.
        if (scope.Seconds <= 0) return;

        // Actuators are printed with one-based numbers.
        for (var a = 0; a < scope.Actuators.Length; a++)
        {
            var s = scope.Actuators[a];
            sb.AppendLine(F("LangResLoadRptAxis", "缸{0}: RMS {1:0.0}  窗口RMS 10s/60s/600s {2}/{3}/{4}  峰值 {5:0.0} @{6:0.0}s 行程 {7:0.0}mm  均值 {8:0.0}",
                a + 1, s.RmsPercent, N(s.MaxRms10sPercent), N(s.MaxRms60sPercent), N(s.MaxRms600sPercent),
                s.PeakPercent, s.PeakAtSessionSeconds, s.PeakStrokeMm, s.MeanPercent));

            // Only thresholds with at least one episode are shown, on one indented line under the
            // actuator.
            var hits = s.Overloads.Where(o => o.Episodes > 0).ToList();
            if (hits.Count > 0)
                sb.AppendLine("      " + string.Join("; ", hits.Select(o => F("LangResLoadRptOverload", ">{0}%: {1:0.00}s ({2:0.00%}) {3}次 最长 {4:0.00}s", o.ThresholdPercent, o.Seconds, o.Ratio, o.Episodes, o.LongestEpisodeSeconds))));
        }
    }

    /// <summary>
    /// Windows that never filled print as "-"; the invariant culture keeps the decimal point
    /// independent of locale.
    /// </summary>
    private static string N(double? v) => v?.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) ?? "-";

    /// <summary>
    /// Passes the key, the Chinese text and the arguments to DiagnosticText.Format.
    /// </summary>
    private static string F(string key, string zh, params object[] args) => DiagnosticText.Format(key, zh, args);
}
