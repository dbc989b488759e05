/*
 * Renders a visual to a PNG file. It first lets pending dispatcher work drain and waits the settle
 * delay, then sizes the target and draws it through a VisualBrush into a 96-DPI bitmap. When
 * annotations are given, a second bitmap is composed from the first plus numbered circles. The
 * result is PNG-encoded and written to the path, creating its directory if needed.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Valteno.ScreenshotKit;

/// <summary>
/// RenderTargetBitmap-based PNG capture used by <see cref="ScreenshotBatchRunner"/>
/// and exposed publicly so an app's own test/dev tooling calls the exact same
/// path rather than re-implementing it.
/// </summary>
public static class ScreenshotCaptureService
{
    public static async Task SaveAsync(
        Visual target,
        string path,
        int settleDelayMs,
        IReadOnlyList<Annotation>? annotations = null,
        CancellationToken ct = default)
    {
        // Without a WPF Application, the calling thread's dispatcher is used.
        var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

        // Let async visuals (bindings, queued layout/arrange) complete before
        // measuring/rendering, so a capture right after navigation gets a
        // complete, non-blank tree.
        await dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
        // The second hop runs any Loaded-priority work queued while the Background hop was
        // pending.
        await dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
        if (settleDelayMs > 0)
        {
            // A cancelled token makes this delay throw, so no file is written.
            await Task.Delay(settleDelayMs, ct);
        }

        // A UIElement uses its arranged RenderSize. Any other Visual uses the size of its
        // descendants' bounds.
        var size = target is UIElement element
            ? element.RenderSize
            : VisualTreeHelper.GetDescendantBounds(target).Size;

        // Fractional sizes round up, so a 120.4 x 30 target becomes a 121 x 30 bitmap and no
        // partial pixel is cut off.
        var pixelWidth = (int)Math.Ceiling(size.Width);
        var pixelHeight = (int)Math.Ceiling(size.Height);
        // A collapsed or not-yet-arranged element has a zero size and fails here. The runner
        // records that as Failed.
        if (pixelWidth <= 0 || pixelHeight <= 0)
        {
            throw new InvalidOperationException(
                $"Capture target has no measurable size ({size.Width}x{size.Height}); is it laid out and visible?");
        }

        // At 96 DPI one device-independent unit is one pixel, so the bitmap matches the size
        // computed above.
        var bitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, 96, 96, PixelFormats.Pbgra32);
        // Drawing through a brush renders the target from its own origin rather than its layout
        // offset within the parent.
        var bounds = new Rect(size);
        // Because Viewbox and Viewport are the same absolute rectangle with no stretching, the
        // target maps 1:1 onto the bitmap.
        var brush = new VisualBrush(target)
        {
            Stretch = Stretch.None,
            ViewboxUnits = BrushMappingMode.Absolute,
            Viewbox = bounds,
            ViewportUnits = BrushMappingMode.Absolute,
            Viewport = bounds,
        };
        var snapshot = new DrawingVisual();
        using (var dc = snapshot.RenderOpen())
        {
            dc.DrawRectangle(brush, null, bounds);
        }

        bitmap.Render(snapshot);

        // Null and empty annotation lists both skip composition.
        if (annotations is { Count: > 0 })
        {
            bitmap = ComposeAnnotations(bitmap, target, annotations, pixelWidth, pixelHeight);
        }

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));

        // A bare file name has no directory part, so nothing is created and the file lands in the
        // current directory.
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // File.Create overwrites an existing file of the same name.
        await using var stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// Draws the captured bitmap as background, then each annotation's circle and number on top,
    /// and renders all of it into a new bitmap of the same pixel size.
    /// </summary>
    private static RenderTargetBitmap ComposeAnnotations(
        RenderTargetBitmap original,
        Visual root,
        IReadOnlyList<Annotation> annotations,
        int pixelWidth,
        int pixelHeight)
    {
        var brush = new SolidColorBrush(Color.FromArgb(0xEB, 0xD9, 0x53, 0x19)); // #EBD95319
        var pen = new Pen(Brushes.White, 2);
        var typeface = new Typeface(
            new FontFamily("Segoe UI"),
            FontStyles.Normal,
            FontWeights.Bold,
            FontStretches.Normal);

        var back = new DrawingVisual();
        using (var dc = back.RenderOpen())
        {
            dc.DrawImage(original, new Rect(0, 0, pixelWidth, pixelHeight));

            foreach (var annotation in annotations)
            {
                // Example: a 200 x 40 target at RelativeX/Y 0.5 gives (100, 20) in the target's
                // own coordinates. TransformToVisual then maps that into the captured root's
                // coordinates before the offsets are added.
                var local = new Point(
                    annotation.Target.RenderSize.Width * annotation.RelativeX,
                    annotation.Target.RenderSize.Height * annotation.RelativeY);
                var transformed = annotation.Target.TransformToVisual(root).Transform(local);
                var center = new Point(transformed.X + annotation.OffsetX, transformed.Y + annotation.OffsetY);

                // Radius 15 gives a 30-unit circle, and parts falling outside the bitmap are
                // clipped.
                dc.DrawEllipse(brush, pen, center, 15, 15);

                // A pixelsPerDip of 1 matches the 96-DPI bitmaps.
                var text = new FormattedText(
                    annotation.Number.ToString(CultureInfo.InvariantCulture),
                    CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    typeface,
                    16,
                    Brushes.White,
                    1);
                // Subtracting half the measured text size centres the number on the circle's
                // centre.
                dc.DrawText(text, new Point(center.X - (text.Width / 2), center.Y - (text.Height / 2)));
            }
        }

        var composed = new RenderTargetBitmap(pixelWidth, pixelHeight, 96, 96, PixelFormats.Pbgra32);
        composed.Render(back);
        return composed;
    }
}
