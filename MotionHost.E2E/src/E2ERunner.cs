/*
 * Runs hardware acceptance scenarios in order and records each as passed, failed or skipped.
 * RunAsync compares each scenario's hardware flags with the context's readiness result. It hands
 * ready scenarios to RunOneAsync and stops early on cancellation or three failures in a row.
 * RunOneAsync gives each scenario its own timeout, maps exceptions to outcomes, then always runs
 * the scenario's cleanup and returns the base to neutral. After the loop the base is lowered and a
 * summary logged; FormatReport and WriteReport turn the returned list into a Markdown file.
 */
using System.Diagnostics;

using MotionHost.Core.Enums;

using Serilog;

namespace MotionHost.E2E;

/// <summary>单场景的判定结果。</summary>
/// <remarks>
/// PASSED / FAILED / SKIPPED 三态 —— 没有 PENDING。本套件在装置上全程真跑, 软件能判定的东西必须自动判,
/// "待人工确认"只会变成永远没人看的噪音报告。
/// </remarks>
internal sealed record E2EResult(string Chapter, string Name, E2EOutcome Outcome, long ElapsedMs, string? Reason = null);

/// <summary>
/// E2E 场景执行器: 按序执行, 超时/失败各记一条, 并在每条场景后做忠实收尾。
/// </summary>
/// <remarks>
/// 设计成整轮无人值守 —— 软件判定通过 / 失败 / 跳过, 汇总写进日志并输出 Markdown 报告。
/// 只有在"设备可能真受威胁 / 后续结果已不可信"时才中止整轮, 其余场景失败照常记录后往下跑。
/// </remarks>
internal static class E2ERunner
{
    /// <summary>整轮中止阈值: 连续失败这么多条就停 —— 此时更可能是设备卡在异常状态而不是单条场景的问题。</summary>
    private const int ConsecutiveFailureLimit = 3;

    /// <summary>
    /// Results come back in scenario order and may be fewer than the input when the loop stops on
    /// cancellation or the failure limit. In both cases the descent and summary still run, and
    /// cancellation is not rethrown.
    /// </summary>
    internal static async Task<IReadOnlyList<E2EResult>> RunAsync(IReadOnlyList<E2EScenario> scenarios, E2EContext ctx, CancellationToken ct)
    {
        var results = new List<E2EResult>();
        var consecutiveFailures = 0;

        Log.Information("[E2E] ===== 开始验收, 共 {Count} 条场景 =====", scenarios.Count);
        foreach (var scenario in scenarios)
        {
            // Checked only between scenarios; a scenario already running sees cancellation through
            // its linked token instead.
            if (ct.IsCancellationRequested) { Log.Warning("[E2E] 整轮被取消, 剩余场景不再执行"); break; }

            // 有意跳过一定要和失败分开 —— 失败会顶掉正常场景的 token, 跳过不会
            var missing = Missing(scenario.RequiredHardware, ctx.Hardware);
            if (missing is not null)
            {
                Log.Information("[E2E] [{Chapter}] {Name} — 跳过({Missing} 未就绪)", scenario.Chapter, scenario.Name, missing);
                results.Add(new E2EResult(scenario.Chapter, scenario.Name, E2EOutcome.Skipped, 0, $"{missing} 未就绪"));
                continue; // 跳过不计入连续失败: 它不代表可能出事, 别因为设备没装就停
            }

            var r = await RunOneAsync(scenario, ctx, ct);
            results.Add(r);
            // Passed or Skipped resets the count, while a hardware skip above leaves it untouched.
            // Example: Failed, Failed, hardware skip, Failed reaches 3 and stops. Failed, Failed,
            // E2ESkipException, Failed only reaches 1.
            consecutiveFailures = r.Outcome == E2EOutcome.Failed ? consecutiveFailures + 1 : 0;

            if (consecutiveFailures >= ConsecutiveFailureLimit)
            {
                // 只有连续失败才中止 —— 那往往说明设备卡在异常状态, 继续只会放大错误。单条失败不构成中止条件
                Log.Error("[E2E] 连续 {Count} 条失败, 中止整轮 —— 设备多半已不在预期状态, 继续跑只会放大错误", consecutiveFailures);
                break;
            }
        }

        // 整轮收尾: 非 Ready 状态下 ObliqueMotion 会拒绝移动, 让设备停在干净的起点
        await SafeDescendAsync(ctx);

        LogSummary(results);
        return results;
    }

    // ── 单场景: 归位作为公共收尾, 场景内的收尾失败不影响结果 ──────────

    private static async Task<E2EResult> RunOneAsync(E2EScenario scenario, E2EContext ctx, CancellationToken ct)
    {
        Log.Information("[E2E] [{Chapter}] {Name} — 开始", scenario.Chapter, scenario.Name);
        var sw = Stopwatch.StartNew();
        // The linked source fires on the run-wide token or after TimeoutMs; disposing it at method
        // exit also drops the timer.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(scenario.TimeoutMs);

        E2EResult result;
        try
        {
            try
            {
                await scenario.RunAsync(ctx, cts.Token);
                sw.Stop();
                Log.Information("[E2E] [{Chapter}] {Name} — 通过 ({Elapsed}ms)", scenario.Chapter, scenario.Name, sw.ElapsedMilliseconds);
                result = new E2EResult(scenario.Chapter, scenario.Name, E2EOutcome.Passed, sw.ElapsedMilliseconds);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                sw.Stop();
                // The filter separates a per-scenario timeout from whole-run cancellation. When
                // the caller's token is cancelled this clause does not match, and the general
                // handler records Failed with the exception type name.
                var reason = $"超时({scenario.TimeoutMs}ms)未完成";
                Log.Error("[E2E] [{Chapter}] {Name} — 失败: {Reason}", scenario.Chapter, scenario.Name, reason);
                result = new E2EResult(scenario.Chapter, scenario.Name, E2EOutcome.Failed, sw.ElapsedMilliseconds, reason);
            }
            catch (E2ESkipException ex)
            {
                sw.Stop();
                // A skip thrown from inside the scenario keeps the time spent so far, unlike a
                // hardware skip, which records 0 ms.
                Log.Information("[E2E] [{Chapter}] {Name} — 跳过: {Reason}", scenario.Chapter, scenario.Name, ex.Message);
                result = new E2EResult(scenario.Chapter, scenario.Name, E2EOutcome.Skipped, sw.ElapsedMilliseconds, ex.Message);
            }
            catch (E2EAssertException ex)
            {
                sw.Stop();
                Log.Error("[E2E] [{Chapter}] {Name} — 失败: {Reason}", scenario.Chapter, scenario.Name, ex.Message);
                result = new E2EResult(scenario.Chapter, scenario.Name, E2EOutcome.Failed, sw.ElapsedMilliseconds, ex.Message);
            }
            catch (Exception ex)
            {
                sw.Stop();
                Log.Error(ex, "[E2E] [{Chapter}] {Name} — 异常", scenario.Chapter, scenario.Name);
                result = new E2EResult(scenario.Chapter, scenario.Name, E2EOutcome.Failed, sw.ElapsedMilliseconds, $"{ex.GetType().Name}: {ex.Message}");
            }
        }
        finally
        {
            // 每条场景后忠实收尾, 30s 超时防止场景半途挂住把后续全拖死
            await SafeCleanupAsync(scenario, ctx);
            // 公共收尾: 每条场景结束都归位。
            await SafeNeutralAsync(ctx);
        }

        // Cleanup and neutral have both run by now, even after failure or timeout, and neither can
        // replace result because each catches its own exceptions.
        return result;
    }

    private static async Task SafeCleanupAsync(E2EScenario scenario, E2EContext ctx)
    {
        // Cleanup gets a fresh 30 s token not linked to the run token, so it still runs after a
        // scenario timeout or whole-run cancellation.
        if (scenario.Cleanup is null) return;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await scenario.Cleanup(ctx, cts.Token);
        }
        catch (Exception ex)
        {
            // Only logged; the outcome already set in RunOneAsync stays unchanged.
            Log.Warning(ex, "[E2E] [{Chapter}] {Name} — 收尾失败, 继续往下跑", scenario.Chapter, scenario.Name);
        }
    }

    /// <summary>归一真机设备 —— 每条场景共用, 失败只记日志(后续场景仍可执行, 但要在日志里醒目标出来)。</summary>
    private static async Task SafeNeutralAsync(E2EContext ctx)
    {
        try
        {
            // 已经归位就立即返回
            if (ctx.MotionBase.StatusWord == eState.STATE_Neutral) return;
            Log.Information("[E2E]   归位中 (当前 {StatusWord})…", ctx.MotionBase.StatusWord);
            // WaitAsync only stops waiting after 60 s without cancelling the underlying task; the
            // TimeoutException lands in the catch below and the next scenario still runs.
            await ctx.MotionBase.NeutralAndWait().WaitAsync(TimeSpan.FromSeconds(60));
        }
        catch (Exception ex)
        {
            // 归位失败说明设备可能卡在异常状态, 后续场景的起始状态就不可信了 —— 这条必须醒目
            Log.Error(ex, "[E2E] 归位失败! 后续场景的起始状态不可信, 建议中止并人工检查设备");
        }
    }

    /// <summary>整轮收尾: 落回底位。非 Ready 状态下 ObliqueMotion 会拒绝移动, 所以没这步设备就停在半空。</summary>
    private static async Task SafeDescendAsync(E2EContext ctx)
    {
        try
        {
            Log.Information("[E2E] 整轮结束, 落回底位…");
            // Same pattern with a 90 s wait; on failure the results are still summarised and
            // returned.
            await ctx.MotionBase.DescendAndWait().WaitAsync(TimeSpan.FromSeconds(90));
        }
        catch (Exception ex) { Log.Error(ex, "[E2E] 落回底位失败, 请人工确认设备状态"); }
    }

    private static string? Missing(E2EHardware required, HardwareReadyCheck.HardwareReadyResult hw)
    {
        // Null when nothing is required or every required device is ready. Example:
        // Joystick|ExternalIo with both not ready gives "摇杆 / 外部IO".
        var miss = new List<string>();
        if (required.HasFlag(E2EHardware.Joystick) && !hw.JoystickReady) miss.Add("摇杆");
        if (required.HasFlag(E2EHardware.Turntable) && !hw.TurntableReady) miss.Add("转盘");
        if (required.HasFlag(E2EHardware.ExternalIo) && !hw.ExternalIoReady) miss.Add("外部IO");
        return miss.Count == 0 ? null : string.Join(" / ", miss);
    }

    // ──────────────────────────────── 结果输出 ────────────────────────────────

    private static void LogSummary(IReadOnlyList<E2EResult> results)
    {
        // Counts are taken over the three outcomes, then each failure is listed with its reason.
        var passed = results.Count(r => r.Outcome == E2EOutcome.Passed);
        var failed = results.Count(r => r.Outcome == E2EOutcome.Failed);
        var skipped = results.Count(r => r.Outcome == E2EOutcome.Skipped);

        Log.Information("[E2E] ===== 验收结束: 通过 {Passed} / 失败 {Failed} / 跳过 {Skipped} =====", passed, failed, skipped);
        foreach (var f in results.Where(r => r.Outcome == E2EOutcome.Failed))
            Log.Error("[E2E]   ✗ [{Chapter}] {Name}: {Reason}", f.Chapter, f.Name, f.Reason);
    }

    /// <summary>把每条场景的判定落成 Markdown 报告, 回归对比时可直接入库。</summary>
    internal static string FormatReport(IReadOnlyList<E2EResult> results)
    {
        var passed = results.Count(r => r.Outcome == E2EOutcome.Passed);
        var failed = results.Count(r => r.Outcome == E2EOutcome.Failed);
        var skipped = results.Count(r => r.Outcome == E2EOutcome.Skipped);

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("# MotionHost 真机验收报告");
        sb.AppendLine();
        sb.AppendLine($"- 时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"- 结果: 通过 {passed} / 失败 {failed} / 跳过 {skipped} (共 {results.Count})");
        sb.AppendLine();
        sb.AppendLine("| 章节 | 场景 | 结果 | 耗时 | 说明 |");
        sb.AppendLine("|---|---|---|---:|---|");
        foreach (var r in results)
        {
            // Anything that is neither Passed nor Failed is shown as skipped.
            var mark = r.Outcome switch
            {
                E2EOutcome.Passed => "✅ 通过",
                E2EOutcome.Failed => "❌ 失败",
                _ => "⬜ 跳过",
            };
            // A null reason prints as an empty cell; the separator row right-aligns the elapsed
            // column.
            sb.AppendLine($"| {r.Chapter} | {r.Name} | {mark} | {r.ElapsedMs}ms | {r.Reason ?? ""} |");
        }
        return sb.ToString();
    }

    /// <summary>
    /// 把报告写成文件; <paramref name="reportPath"/> 为空时落到 ApplicationData 下一个按时间命名的文件。
    /// </summary>
    /// <remarks>写失败只记日志不抛 —— 报告是附带产物, 不能反过来把刚跑完的验收判成进程异常。</remarks>
    internal static string? WriteReport(IReadOnlyList<E2EResult> results, string? reportPath)
    {
        try
        {
            var path = reportPath;
            // A blank or whitespace path falls back to a per-user application data folder with a
            // file name timestamped to the second.
            if (string.IsNullOrWhiteSpace(path))
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Torlalin", "MotionHost", "E2EReports");
                Directory.CreateDirectory(dir);
                path = Path.Combine(dir, $"E2E_{DateTime.Now:yyyyMMdd_HHmmss}.md");
            }
            else
            {
                // Relative paths resolve against the current directory; a root path yields no
                // directory, so nothing is created.
                var dir = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            }

            File.WriteAllText(path, FormatReport(results));
            Log.Information("[E2E] 报告已写入 {Path}", path);
            return path;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[E2E] 报告写入失败(结果仍在日志里)");
            // Null tells the caller no file was written.
            return null;
        }
    }
}
