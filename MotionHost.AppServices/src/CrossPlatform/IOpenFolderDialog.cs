/*
 * Folder-picker contract: unlike the file dialog, ShowDialog returns a nullable bool, and the
 * choice is read from FolderName.
 */
namespace MotionHost.AppServices.CrossPlatform;

// Cross-platform folder selection dialog interface
public interface IOpenFolderDialog
{
    string? Title { get; set; }
    string? InitialDirectory { get; set; }
    bool Multiselect { get; set; }
    bool? ShowDialog();
    string? FolderName { get; set; }
}
