using System.Windows.Media;

namespace Valteno.ScreenshotKit;

/// <summary>One capture to produce.</summary>
/// <param name="FileName">Output file name, with no extension (.png is appended).</param>
/// <param name="Reach">Navigates to and returns the visual to capture.</param>
/// <param name="Cleanup">Optional per-job tidy-up, run once this job has finished (success or failure alike) before the next job starts.</param>
/// <param name="SettleDelayMs">Minimum delay after layout updates before capturing, giving async visuals time to render. Default 400ms.</param>
/// <param name="RequiresLiveDevice">Marks a capture that needs the live device/platform.</param>
/// <param name="Annotate">Optional: builds numbered <see cref="Annotation"/>s that are composited over the capture after rendering.</param>
/// <param name="CloseBefore">Runs <paramref name="Cleanup"/> before the job as well, so whatever it closes is closed before the job reaches its visual.</param>
public sealed record CaptureJob(
    string FileName,
    Func<CancellationToken, Task<Visual>> Reach,
    Func<CancellationToken, Task>? Cleanup = null,
    int SettleDelayMs = 400,
    bool RequiresLiveDevice = false,
    Func<CancellationToken, Task<IReadOnlyList<Annotation>>>? Annotate = null,
    bool CloseBefore = false);
