namespace Valteno.ScreenshotKit;

/// <summary>One backend/state combination the runner iterates over.</summary>
/// <param name="Key">Stable key; used as the subfolder name.</param>
/// <param name="Activate">Brings this variant live / into the desired state before its first job.</param>
public sealed record CaptureVariant(
    string Key,
    Func<CancellationToken, Task> Activate);
