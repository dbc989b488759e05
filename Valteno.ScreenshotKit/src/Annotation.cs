using System.Windows;

namespace Valteno.ScreenshotKit;

/// <summary>
/// A numbered callout to composite onto a capture, positioned relative to
/// <paramref name="Target"/>'s own rendered size and then shifted by the
/// given offsets.
/// </summary>
public sealed record Annotation(
    UIElement Target,
    int Number,
    double RelativeX = 0.5,
    double RelativeY = 0.5,
    double OffsetX = 0,
    double OffsetY = 0);
