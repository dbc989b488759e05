/*
 * Condenses the link events recorded over an observation window into one DiagnosticItem. Summarize
 * counts events by kind and by fault side and builds a shared evidence text. It then picks the
 * first matching case: no events, any disconnect, too few attributed events, or a leaning toward
 * the most frequent side. In the leaning case, BuildSideAdvice uses the same tie-breaking order as
 * the headline, so the advice names the same side. FormatDuration renders the window length
 * everywhere.
 */
using MotionHost.Core.Diagnostics;

namespace MotionHost.Diagnostics;

/// <summary>
/// 观察期的综合归类约定: 把一段时间内的链路事件列表, 换成一条「是不是出过问题 / 更倾向于哪一侧」的结论.
///
/// 和 <see cref="LinkVerdict"/> 的分工: 综合判定回答「现在链路正常吗」, 针对此刻的读数; 这里回答
/// 「过去这段时间链路出过几次问题, 倾向于哪一侧」, 针对的是挂机观察的积累. 两条结论在报告里会各占一条,
/// 让操作者自己对照着看.
/// </summary>
public static class ObservationSummary
{
    /// <summary>
    /// 已归属的事件数不足这个数时, 给「倾向哪侧」的明确判词缺乏依据.
    /// </summary>
    public const int MinEventsForVerdict = 3;

    private static string Category => DiagnosticText.Get("LangResDiagCategoryObservation", "观察期");

    public static DiagnosticItem Summarize(IReadOnlyList<LinkEvent> events, TimeSpan duration)
    {
        // Negative durations are clamped to zero minutes, so they count as a short window below.
        double minutes = Math.Max(duration.TotalMinutes, 0.0);

        if (events.Count == 0)
        {
            // An empty event list is Ok. Extra advice is added only when the window is under ten
            // minutes; at ten minutes or more the advice is null.
            return new DiagnosticItem(
                Category,
                DiagnosticText.Format("LangResDiagObsNoEvents", "观察 {0}, 未发生任何链路事件", FormatDuration(duration)),
                DiagnosticLevel.Ok,
                DiagnosticText.Get("LangResDiagObsNoEventsDetail", "没有出现收包间隙、丢包、慢帧或断线。"),
                minutes < 10
                    ? DiagnosticText.Get("LangResDiagObsTooShortAdvice", "观察时间还短。间歇性问题往往几十分钟才出现一次 —— 怀疑偶发掉线的话, 把窗口开着多挂一会儿再看。")
                    : null);
        }

        // Kinds that never occurred are absent from the dictionary, and the local Count helper
        // maps them to zero.
        var byKind = events.GroupBy(v => v.Kind).ToDictionary(g => g.Key, g => g.Count());
        int gapCount = Count(byKind, LinkEventKind.PacketGap);
        int lossCount = Count(byKind, LinkEventKind.PacketLoss);
        int slowCount = Count(byKind, LinkEventKind.SlowFrame);
        int disconnectCount = Count(byKind, LinkEventKind.Disconnected);

        var bySide = events.GroupBy(v => v.Side).ToDictionary(g => g.Key, g => g.Count());
        int network = bySide.GetValueOrDefault(LinkFaultSide.Network);
        int host = bySide.GetValueOrDefault(LinkFaultSide.Host);
        int device = bySide.GetValueOrDefault(LinkFaultSide.Device);
        // sided counts only the three named sides. Events with any other Side value are reported
        // as unattributed in the evidence; for example, 5 events with 4 sided adds 1 unattributed.
        int sided = network + host + device;

        string evidence = DiagnosticText.Format("LangResDiagObsDetail", "观察时长: {0}\n事件: 收包间隙 {1} 次, 丢包 {2} 次, 慢帧 {3} 次, 断线 {4} 次\n责任归属: 网络侧 {5} 次, 本机侧 {6} 次, 运动平台侧 {7} 次", FormatDuration(duration), gapCount, lossCount, slowCount, disconnectCount, network, host, device) +
            (sided < events.Count ? DiagnosticText.Format("LangResDiagObsDetailUnattributed", ", 无法归属 {0} 次", events.Count - sided) : "");

        // A single disconnect makes the result Error no matter how many events are attributed. The
        // side advice is used when any event is sided; otherwise a generic timeline hint is given.
        if (disconnectCount > 0)
        {
            string sideAdvice = BuildSideAdvice(network, host, device, sided);
            return new DiagnosticItem(
                Category,
                DiagnosticText.Format("LangResDiagObsDisconnected", "观察 {0} 内断线 {1} 次", FormatDuration(duration), disconnectCount),
                DiagnosticLevel.Error,
                evidence,
                sideAdvice ?? DiagnosticText.Get("LangResDiagObsDisconnectedAdvice", "看下面的事件时间线, 逐条对照断线前后发生了什么。"));
        }

        // Fewer than three attributed events give a Warning without naming a side; for example,
        // two network-side events plus four unattributed ones still land here.
        if (sided < MinEventsForVerdict)
        {
            return new DiagnosticItem(
                Category,
                DiagnosticText.Format("LangResDiagObsFewEvents", "观察 {0}, 发生 {1} 次链路事件", FormatDuration(duration), events.Count),
                events.Count > 0 ? DiagnosticLevel.Warning : DiagnosticLevel.Ok,
                evidence,
                DiagnosticText.Get("LangResDiagObsFewEventsAdvice", "事件次数还不足以判断倾向。继续挂着观察, 攒够几次再看归属统计。"));
        }

        string advice = BuildSideAdvice(network, host, device, sided);
        string sideNetwork = DiagnosticText.Get("LangResDiagSideNetwork", "网络侧");
        string sideHost = DiagnosticText.Get("LangResDiagSideHost", "本机侧");
        string sideDevice = DiagnosticText.Get("LangResDiagSideDevice", "运动平台侧");
        // Ties go to the network side first, then host wins over device. For example, network 2,
        // host 2 and device 1 names the network side. Because sided is at least three here, the
        // advice is never null.
        string side = network >= host && network >= device ? sideNetwork : host >= device ? sideHost : sideDevice;
        return new DiagnosticItem(
            Category,
            DiagnosticText.Format("LangResDiagObsLeaning", "观察 {0}, {1} 次事件中多数指向{2}", FormatDuration(duration), events.Count, side),
            DiagnosticLevel.Warning,
            evidence,
            advice);

        static int Count(IReadOnlyDictionary<LinkEventKind, int> byKind, LinkEventKind kind)
            => byKind.TryGetValue(kind, out var count) ? count : 0;
    }

    /// <summary>
    /// 按归属给建议. 约定: 没有任何定侧事件时返回 <c>null</c>; 否则取次数最多的一侧 ——
    /// 「多数不是全部」: 归类只代表倾向.
    /// </summary>
    private static string BuildSideAdvice(int network, int host, int device, int sided)
    {
        // Returning null lets the disconnect case fall back to its generic advice.
        if (sided == 0)
        {
            return null;
        }

        // These comparisons mirror the side choice in Summarize, so the headline and the advice
        // pick the same side on ties.
        if (network >= host && network >= device)
        {
            return DiagnosticText.Get("LangResDiagObsAdviceNetwork", "多数事件是「运动平台在发但包丢在路上」—— 优先按网络侧排查: ①换一根网线 ②换交换机端口或改直连 ③改用另一块网卡。");
        }

        if (host >= device)
        {
            return DiagnosticText.Get("LangResDiagObsAdviceHost", "多数事件是「包已经到了内核缓冲、本机没来得及读」—— 问题在本机侧。看「本机」分项的线程池排队延迟与 CPU 归因: 整机 CPU 被别的进程占满时, 关掉那些程序(编译、杀毒全盘扫描、虚拟机)再观察。");
        }

        return DiagnosticText.Get("LangResDiagObsAdviceDevice", "多数事件是「运动平台这段时间确实没发」—— 问题在运动平台侧, 检查运动平台的供电与运行状态。");
    }

    public static string FormatDuration(TimeSpan d)
    {
        // At one hour or more, hours are truncated and only the remaining minute component is
        // shown, so 95 minutes gives 1 hour 35 minutes; seconds are dropped.
        if (d.TotalHours >= 1)
        {
            return DiagnosticText.Format("LangResDiagDurationHours", "{0} 小时 {1} 分钟", (int)d.TotalHours, d.Minutes);
        }
        // Below an hour the value is truncated to whole minutes, so 90 seconds shows as 1 minute;
        // under a minute, whole seconds are shown.
        return d.TotalMinutes >= 1 ? DiagnosticText.Format("LangResDiagDurationMinutes", "{0} 分钟", (int)d.TotalMinutes) : DiagnosticText.Format("LangResDiagDurationSeconds", "{0} 秒", (int)d.TotalSeconds);
    }
}
