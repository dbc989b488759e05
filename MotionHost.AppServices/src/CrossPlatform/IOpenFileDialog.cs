/*
 * Platform-neutral open-file dialog contract: set the title, directory, filter and multiselect
 * properties, call ShowDialog, then read FileName.
 */
namespace MotionHost.AppServices.CrossPlatform;

// Cross-platform file open dialog interface
public interface IOpenFileDialog
{
    string? Title { get; set; }
    string? InitialDirectory { get; set; }
    string? Filter { get; set; }
    bool Multiselect { get; set; }
    bool ShowDialog();
    string? FileName { get; set; }
}
