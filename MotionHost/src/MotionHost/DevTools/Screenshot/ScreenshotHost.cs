/*
 * Drives a screenshot batch from the main window. The user confirms hardware readiness through a
 * WPF E2E host, the capture manifest supplies the jobs, and the kit's batch runner captures every
 * job under two language variants into User Manual/Screenshots beneath the project root.
 * Afterwards the default language is restored, each failure is logged, and a summary dialog lists
 * them.
 */
using System.IO;
using System.Windows;
using Prism.Ioc;
using Serilog;
using MotionHost.DevTools.E2E;
using MotionHost.E2E;
using Valteno.ScreenshotKit;

namespace MotionHost.DevTools.Screenshot;

/// <summary>
/// 截图批处理入口:硬件就绪确认 → 装配清单与语言 → 工具执行 → 汇报结果。
/// 流程阶段的抽象与执行器由 ScreenshotKit 项目提供,本类只做玩家侧的装配。
/// </summary>
public static class ScreenshotHost
{
    /// <summary>失败汇总最多逐条列出的条数,超出部分用一行计数链接日志。</summary>
    private const int MaxFailureLinesInDialog = 12;

    public static async Task RunAsync(Window mainWindow, IContainerProvider container)
    {
        var confirmation = await HardwareReadyCheck.ConfirmAsync(
            new WpfE2EHost(mainWindow, container),
            container,
            "截图批处理 — 硬件就绪确认",
            """
            截图批处理会按 zh-CN / en-US 各跑一遍整个清单，期间会自动开关窗口、切换页面和语言，
            全程请不要动鼠标键盘。相关硬件必须全部接通，否则对应的图会失败或截成空壳。
            """,
            """
            旋钮跟着摇杆一起连，没启用就是摇杆图上少 2 / 7 两个标注圈(设计如此)。
            报警历史那张要下位机真有报警记录才有内容。
            """);
        if (!confirmation.Proceed)
            return;

        await Task.Delay(500);
        Log.Information("[Screenshot] 开始截图批处理");

        var jobs = CaptureManifest.BuildJobs(mainWindow, container);

        // Each variant switches the UI language before its pass: the zh-CN key applies "chs" and
        // the en-US key applies "en".
        static Task LightTheme(CancellationToken _) { LanguageChanger.ChangeLanguage("chs"); return Task.CompletedTask; }
        static Task DarkTheme(CancellationToken _) { LanguageChanger.ChangeLanguage("en"); return Task.CompletedTask; }
        var variants = new[]
        {
            new CaptureVariant("zh-CN", LightTheme),
            new CaptureVariant("en-US", DarkTheme),
        };

        var outputRoot = Path.Combine(FindProjectRoot(), "User Manual", "Screenshots");
        // Passes a delegate that does nothing and CancellationToken.None, so the batch cannot be
        // cancelled once it starts.
        var results = await ScreenshotBatchRunner.RunAsync(
            jobs,
            variants,
            outputRoot,
            static () => Task.CompletedTask,
            CancellationToken.None);

        // Needed because the variant delegates leave whichever language ran last applied.
        LanguageChanger.LoadDefaultLanguage();

        var failed = results.Where(r => r.Outcome == CaptureOutcome.Failed).ToList();
        // saved holds the number of failed results; with 40 results and 3 failures the dialog
        // reads 37 / 40, and a count of zero picks the all-success text and the information icon.
        int saved = failed.Count;
        Log.Information("[Screenshot] 批处理完成: 成功 {Saved} / 共 {Total}, 输出目录 {OutputRoot}", results.Count - saved, results.Count, outputRoot);
        foreach (var result in failed)
            Log.Warning(result.Error, "[Screenshot] 截图失败 [{Variant}] {FileName}: {Reason}", result.VariantKey, result.FileName, result.Error?.Message);

        string summary = saved == 0
            ? $"截图批处理完成,成功 {results.Count} 张。\n\n输出目录:\n{outputRoot}"
            : $"截图批处理完成,成功 {results.Count - saved} / 共 {results.Count}。\n\n"
                + $"以下 {saved} 张失败:\n{FailureDetails(failed)}\n\n输出目录:\n{outputRoot}";
        System.Windows.MessageBox.Show(mainWindow, summary, "截图批处理", MessageBoxButton.OK,
            saved == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>拼出主窗口弹框里的失败明细;超出上限的部分用一行计数链接日志。</summary>
    private static string FailureDetails(IReadOnlyList<CaptureResult> failed)
    {
        // With 15 failures the first 12 get their own line and a 13th line reports the remaining
        // 3; a failure with no error message shows the fallback text.
        var lines = failed
            .Take(MaxFailureLinesInDialog)
            .Select(f => $"  · [{f.VariantKey}] {f.FileName}: {f.Error?.Message ?? "未知原因"}")
            .ToList();
        if (failed.Count > MaxFailureLinesInDialog)
            lines.Add($"  · ...另有 {failed.Count - MaxFailureLinesInDialog} 张,详见日志");
        return string.Join("\n", lines);
    }

    private static string FindProjectRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the base directory until a folder holds MotionHost.csproj; if none does,
        // the output lands under the base directory itself.
        while (dir is not null && dir.GetFiles("MotionHost.csproj").Length == 0)
            dir = dir.Parent;
        return dir?.FullName ?? AppContext.BaseDirectory;
    }
}
