/*
 * Save-file dialog contract: set Title, InitialDirectory and Filter, call ShowDialog (nullable
 * result), then read FileName.
 */
namespace MotionHost.AppServices.CrossPlatform;

// Cross-platform file save dialog interface
public interface ISaveFileDialog
{
    string? Title { get; set; }
    string? InitialDirectory { get; set; }
    string? Filter { get; set; }
    bool? ShowDialog();
    string? FileName { get; set; }
}
