/*
 * Adapts the Microsoft.Win32 OpenFolderDialog to IOpenFolderDialog by forwarding title, start
 * directory, multi-select and the chosen folder to one dialog instance made in the constructor.
 */
using Microsoft.Win32;
using MotionHost.ViewModels.CrossPlatform;

namespace MotionHost
{
    public class Win32OpenFolderDialogWrap : IOpenFolderDialog
    {
        private readonly OpenFolderDialog _openFolderDialog;

        public Win32OpenFolderDialogWrap()
        {
            _openFolderDialog= new OpenFolderDialog();
        }
        public string? Title
        {
            get => _openFolderDialog.Title;
            set => _openFolderDialog.Title = value;
        }

        public string? InitialDirectory
        {
            get => _openFolderDialog.InitialDirectory;
            set => _openFolderDialog.InitialDirectory = value;
        }

        public bool Multiselect
        {
            get => _openFolderDialog.Multiselect;
            set => _openFolderDialog.Multiselect = value;
        }

        /// <summary>
        /// Unlike the open-file wrapper, this passes the nullable result on unchanged, so callers
        /// see null as well as true or false.
        /// </summary>
        public bool? ShowDialog()
        {
            return _openFolderDialog.ShowDialog();
        }

        /// <summary>
        /// Only the single FolderName is exposed; the dialog's list of several selected folders is
        /// not passed through here.
        /// </summary>
        public string FolderName { 
            get => _openFolderDialog.FolderName; 
            set => _openFolderDialog.FolderName = value; 
        }
    }
}
