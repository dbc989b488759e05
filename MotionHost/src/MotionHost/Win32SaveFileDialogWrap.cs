/*
 * Adapts the Microsoft.Win32 SaveFileDialog to ISaveFileDialog, forwarding title, start directory,
 * filter and file name to one dialog instance made in the constructor.
 */
using Microsoft.Win32;
using MotionHost.ViewModels.CrossPlatform;

namespace MotionHost;

public class Win32SaveFileDialogWrap : ISaveFileDialog
{
    private readonly SaveFileDialog _saveFileDialog;

    public Win32SaveFileDialogWrap()
    {
        _saveFileDialog = new SaveFileDialog();
    }

    public string? Title
    {
        get => _saveFileDialog.Title;
        set => _saveFileDialog.Title = value;
    }

    public string? InitialDirectory
    {
        get => _saveFileDialog.InitialDirectory;
        set => _saveFileDialog.InitialDirectory = value;
    }

    public string? Filter
    {
        get => _saveFileDialog.Filter;
        set => _saveFileDialog.Filter = value;
    }
    /// <summary>
    /// The nullable result is returned unchanged, so callers must handle null as well as true or
    /// false.
    /// </summary>
    public bool? ShowDialog()
    {
        return _saveFileDialog.ShowDialog();
    }

    public string FileName
    {
        get => _saveFileDialog.FileName;
        set => _saveFileDialog.FileName = value;
    }
}
