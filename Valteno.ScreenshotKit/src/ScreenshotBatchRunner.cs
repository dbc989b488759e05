/*
 * Runs every job once under every variant, variant by variant: it first waits on the ready gate
 * (or a console Enter), activates each variant once, then for each job reaches the visual, builds
 * any annotations and hands both to ScreenshotCaptureService. Ordinary job failures become Failed
 * results and the batch continues. Cancellation and cleanup exceptions propagate instead. On
 * normal completion, results are printed as a summary and returned in variant-then-job order.
 */
using System.IO;
using System.Windows;

namespace Valteno.ScreenshotKit;

/// <summary>Generic, UI/API-agnostic batch driver.</summary>
public static class ScreenshotBatchRunner
{
    public static async Task<IReadOnlyList<CaptureResult>> RunAsync(
        IReadOnlyList<CaptureJob> jobs,
        IReadOnlyList<CaptureVariant> variants,
        string outputRootDir,
        Func<Task>? waitForReadyGate = null,
        CancellationToken ct = default)
    {
        if (waitForReadyGate is not null)
        {
            await waitForReadyGate();
        }
        else
        {
            // With no gate supplied, the runner prompts on the console and blocks until a line is
            // read.
            Console.WriteLine("请手动连接仿真器/平台并调整好界面状态,就绪后按回车继续截图批处理...");
            Console.ReadLine();
        }

        var results = new List<CaptureResult>();

        foreach (var variant in variants)
        {
            // Cancellation is checked before each variant's activation and again before each job.
            ct.ThrowIfCancellationRequested();

            await variant.Activate(ct);

            foreach (var job in jobs)
            {
                ct.ThrowIfCancellationRequested();

                // Like the tidy-up after the job, a throwing tidy-up before it escapes the runner.
                if (job.CloseBefore && job.Cleanup is not null)
                {
                    await job.Cleanup(ct);
                }

                // The outer try/finally runs cleanup after success, a recorded failure or a
                // propagating cancellation alike.
                try
                {
                    try
                    {
                        var visual = await job.Reach(ct);

                        IReadOnlyList<Annotation>? annotations = job.Annotate is null
                            ? null
                            : await job.Annotate(ct);

                        // Example: outputRootDir "out", variant "dark" and FileName "home" give
                        // out/dark/home.png.
                        var outputPath = Path.Combine(outputRootDir, variant.Key, job.FileName + ".png");
                        await ScreenshotCaptureService.SaveAsync(visual, outputPath, job.SettleDelayMs, annotations, ct);
                        results.Add(new CaptureResult(variant.Key, job.FileName, CaptureOutcome.Saved));
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        results.Add(new CaptureResult(variant.Key, job.FileName, CaptureOutcome.Failed, ex));
                    }
                }
                finally
                {
                    // Per-item isolation: tidy-up still runs even if this job
                    // threw, and is awaited before the next job starts, so a
                    // cleanup-induced change can't leak into the next capture.
                    if (job.Cleanup is not null)
                    {
                        await job.Cleanup(ct);
                    }
                }
            }
        }

        // The summary is printed only when every variant and job ran through. An exception
        // escaping the loop skips it and discards the collected results.
        PrintSummary(results);
        return results;
    }

    /// <summary>
    /// Prints the saved count against the total, then one line per failure with its variant, file
    /// name and exception message.
    /// </summary>
    private static void PrintSummary(IReadOnlyList<CaptureResult> results)
    {
        var saved = results.Count(r => r.Outcome == CaptureOutcome.Saved);
        var failed = results.Where(r => r.Outcome == CaptureOutcome.Failed).ToList();

        Console.WriteLine($"截图批处理完成:成功 {saved} / 共 {results.Count}");
        foreach (var fail in failed)
        {
            Console.WriteLine($"  失败 [{fail.VariantKey}] {fail.FileName}: {fail.Error?.Message}");
        }
    }
}
