/*
 * Adapts the Microsoft.Win32 OpenFileDialog to IOpenFileDialog. Each property passes straight
 * through to one dialog instance made in the constructor, so settings and the chosen file stay on
 * it across repeated ShowDialog calls.
 */
using MotionHost.ViewModels.CrossPlatform;
using Microsoft.Win32;

namespace MotionHost;

public class Win32OpenFileDialogWrap : IOpenFileDialog
{
    private readonly OpenFileDialog _openFileDialog;

    public Win32OpenFileDialogWrap()
    {
        _openFileDialog = new OpenFileDialog();
    }

    public string? Title
    {
        get => _openFileDialog.Title;
        set => _openFileDialog.Title = value;
    }

    public string? InitialDirectory
    {
        get => _openFileDialog.InitialDirectory;
        set => _openFileDialog.InitialDirectory = value;
    }

    public string? Filter
    {
        get => _openFileDialog.Filter;
        set => _openFileDialog.Filter = value;
    }

    public bool Multiselect
    {
        get => _openFileDialog.Multiselect;
        set => _openFileDialog.Multiselect = value;
    }

    /// <summary>
    /// The native result is nullable; a null result is reported as false, the same as a cancel.
    /// </summary>
    public bool ShowDialog()
        => _openFileDialog.ShowDialog() ?? false;

    public string FileName
    {
        get => _openFileDialog.FileName;
        set => _openFileDialog.FileName = value;
    }

}
