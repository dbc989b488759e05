/*
 * Dialog abstractions that view models configure and show without referencing a UI toolkit;
 * CurrentPlatform holds the factories that create them. Set the properties, call ShowDialog, then
 * read FileName or FolderName from the same instance.
 */
namespace MotionHost.ViewModels.CrossPlatform;

public interface IOpenFileDialog
{
    string? Title { get; set; }

    string? InitialDirectory { get; set; }

    string? Filter { get; set; }

    bool Multiselect { get; set; }

    bool ShowDialog();

    string? FileName { get; set; }
}

public interface IOpenFolderDialog
{
    string? Title { get; set; }

    string? InitialDirectory { get; set; }

    bool Multiselect { get; set; }

    bool? ShowDialog();

    string? FolderName { get; set; }
}

public interface ISaveFileDialog
{
    string? Title { get; set; }

    string? InitialDirectory { get; set; }

    string? Filter { get; set; }

    bool? ShowDialog();

    string? FileName { get; set; }
}
