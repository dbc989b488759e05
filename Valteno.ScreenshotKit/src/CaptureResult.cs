/*
 * Per-variant, per-job outcome; the runner sets Error only for failures.
 */
namespace Valteno.ScreenshotKit;

public enum CaptureOutcome { Saved, Failed }

public sealed record CaptureResult(
    string VariantKey,
    string FileName,
    CaptureOutcome Outcome,
    Exception? Error = null);
