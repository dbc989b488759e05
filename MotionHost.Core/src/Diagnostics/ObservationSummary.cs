/*
 * Condenses the link events gathered during an observation period into one diagnostic item.
 * Summarize tallies events by kind and by fault side and builds a breakdown text. It then returns
 * the first matching case: no events, any disconnect, too few attributed events, or a leaning
 * toward the side with the most events. BuildSideAdvice and the leaning label use the same tie
 * order, so the headline and the advice name the same side.
 */
namespace MotionHost.Core.Diagnostics;

/// <summary>
/// 「观察期」的结论 —— 把监视器攒下来的事件折成一句话判断, 不需要操作手自己从密密麻麻的时间线里推。
/// </summary>
public static class ObservationSummary
{
    /// <summary>低于这个数就不敢下结论 —— 个别一两次的丢包/卡顿太多了, 拿来当倾向做判断是拿噪音定罪.</summary>
    public const int MinEventsForVerdict = 3;

    /// <summary>分项标签. 通过属性每次重绘求值, 切换界面语言后能跟着变.</summary>
    private static string Category => DiagnosticText.Get("LangResDiagCategoryObservation", "观察期");

    public static DiagnosticItem Summarize(IReadOnlyList<LinkEvent> events, TimeSpan duration)
    {
        // Negative durations are clamped to zero; the minute count only decides whether the
        // short-observation advice appears.
        var minutes = Math.Max(duration.TotalMinutes, 0);

        // With no events, an observation under ten minutes adds advice to keep watching; ten
        // minutes or more gives no advice.
        if (events.Count == 0)
        {
            return new DiagnosticItem(Category,
                DiagnosticText.Format("LangResDiagObsNoEvents", "观察 {0}, 未发生任何链路事件", FormatDuration(duration)),
                DiagnosticLevel.Ok,
                DiagnosticText.Get("LangResDiagObsNoEventsDetail", "没有出现收包间隙、丢包、慢帧或断线。"),
                minutes < 10
                    ? DiagnosticText.Get("LangResDiagObsTooShortAdvice", "观察时间还短。间歇性问题往往几十分钟才出现一次 —— 怀疑偶发掉线的话, 把窗口开着多挂一会儿再看。")
                    : null);
        }

        // Kinds absent from the grouping read as zero through Count.
        var byKind = events.GroupBy(v => v.Kind).ToDictionary(g => g.Key, g => g.Count());
        var gaps = Count(byKind, LinkEventKind.PacketGap);
        var losses = Count(byKind, LinkEventKind.PacketLoss);
        var slowFrames = Count(byKind, LinkEventKind.SlowFrame);
        var disconnects = Count(byKind, LinkEventKind.Disconnected);

        var network = events.Count(v => v.Side == LinkFaultSide.Network);
        var host = events.Count(v => v.Side == LinkFaultSide.Host);
        var device = events.Count(v => v.Side == LinkFaultSide.Device);
        // Events whose side is none of the three are left out of sided and reported as
        // unattributed in the breakdown.
        var sided = network + host + device;

        var breakdown = DiagnosticText.Format("LangResDiagObsDetail",
            "观察时长: {0}\n事件: 收包间隙 {1} 次, 丢包 {2} 次, 慢帧 {3} 次, 断线 {4} 次\n责任归属: 网络侧 {5} 次, 上位机侧 {6} 次, 下位机侧 {7} 次",
            FormatDuration(duration), gaps, losses, slowFrames, disconnects, network, host, device)
            + (sided < events.Count ? DiagnosticText.Format("LangResDiagObsDetailUnattributed", ", 无法归属 {0} 次", events.Count - sided) : "");

        // Any disconnect makes the result an Error however few events there are. The generic
        // timeline advice is used only when no event has a side.
        if (disconnects > 0)
        {
            var sideAdvice = BuildSideAdvice(network, host, device, sided);
            return new DiagnosticItem(Category,
                DiagnosticText.Format("LangResDiagObsDisconnected", "观察 {0} 内断线 {1} 次", FormatDuration(duration), disconnects),
                DiagnosticLevel.Error, breakdown,
                sideAdvice ?? DiagnosticText.Get("LangResDiagObsDisconnectedAdvice", "看下面的事件时间线, 逐条对照断线前后发生了什么。"));
        }

        // The threshold counts attributed events, not all events. events is non-empty here, so
        // this case yields Warning. Example: five gaps with only two attributed stay in this case.
        if (sided < MinEventsForVerdict)
        {
            return new DiagnosticItem(Category,
                DiagnosticText.Format("LangResDiagObsFewEvents", "观察 {0}, 发生 {1} 次链路事件", FormatDuration(duration), events.Count),
                events.Count > 0 ? DiagnosticLevel.Warning : DiagnosticLevel.Ok,
                breakdown,
                DiagnosticText.Get("LangResDiagObsFewEventsAdvice", "事件次数还不足以判断倾向。继续挂着观察, 攒够几次再看归属统计。"));
        }

        var advice = BuildSideAdvice(network, host, device, sided);
        // Ties go to network over host and device, then to host over device. Example: network 2,
        // host 2, device 1 leans network.
        var leaningSide = network >= host && network >= device ? DiagnosticText.Get("LangResDiagSideNetwork", "网络侧")
            : host >= device ? DiagnosticText.Get("LangResDiagSideHost", "上位机侧")
            : DiagnosticText.Get("LangResDiagSideDevice", "下位机侧");

        return new DiagnosticItem(Category,
            DiagnosticText.Format("LangResDiagObsLeaning", "观察 {0}, {1} 次事件中多数指向{2}", FormatDuration(duration), events.Count, leaningSide),
            DiagnosticLevel.Warning, breakdown, advice);
    }

    private static int Count(IReadOnlyDictionary<LinkEventKind, int> byKind, LinkEventKind kind)
        => byKind.TryGetValue(kind, out var v) ? v : 0;

    /// <summary>多数事件指哪一侧, 就给那一侧的排查建议.</summary>
    private static string? BuildSideAdvice(int network, int host, int device, int sided)
    {
        if (sided == 0) return null;

        if (network >= host && network >= device)
            return DiagnosticText.Get("LangResDiagObsAdviceNetwork", "多数事件是「下位机在发但包丢在路上」—— 优先按网络侧排查: ①换一根网线 ②换交换机端口或改直连 ③改用另一块网卡。");
        if (host >= device)
            return DiagnosticText.Get("LangResDiagObsAdviceHost", "多数事件是「包已经到了内核缓冲、上位机没来得及读」—— 问题在上位机侧。看「上位机」分项的线程池排队延迟与 CPU 归因: 整机 CPU 被别的进程占满时, 关掉那些程序(编译、杀毒全盘扫描、虚拟机)再观察。");
        return DiagnosticText.Get("LangResDiagObsAdviceDevice", "多数事件是「下位机这段时间确实没发」—— 问题在设备侧, 检查下位机的供电与运行状态。");
    }

    public static string FormatDuration(TimeSpan d)
    {
        // Example: 90 minutes gives 1 hour 30 minutes, 2 minutes 59 seconds gives 2 minutes, and
        // 45 seconds gives 45 seconds; each unit is truncated, not rounded.
        if (d.TotalHours >= 1) return DiagnosticText.Format("LangResDiagDurationHours", "{0} 小时 {1} 分钟", (int)d.TotalHours, d.Minutes);
        if (d.TotalMinutes >= 1) return DiagnosticText.Format("LangResDiagDurationMinutes", "{0} 分钟", (int)d.TotalMinutes);
        return DiagnosticText.Format("LangResDiagDurationSeconds", "{0} 秒", (int)d.TotalSeconds);
    }
}
