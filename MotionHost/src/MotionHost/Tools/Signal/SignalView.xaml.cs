/*
 * Code-behind that forwards user actions to a SignalViewModel. Opening the combo box drop-down
 * reloads its file list. A mouse press on a file item selects that item the first time; pressing
 * the same item again reads its CSV file.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MotionHost.ViewModels;
using MotionHost.ViewModels.Tools.Signal;

namespace MotionHost.Tools.Signal
{
    /// <summary>
    /// SignalView.xaml 的交互逻辑
    /// </summary>
    public partial class SignalView : UserControl
    {
        public SignalView()
        {
            InitializeComponent();
        }

        private void ComboBox_OnDropDownOpened(object? sender, EventArgs e)
        {
            if (DataContext is SignalViewModel signalViewModel)
            {
                signalViewModel.ReloadFiles();
            }
        }

        private void UIElement_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.Source is FrameworkElement { DataContext: FileListItem fileListItem })
            {
                if (DataContext is SignalViewModel signalViewModel)
                {
                    // Compared by reference: pressing any other instance only changes the
                    // selection, and only a second press on the current one triggers the read.
                    if (!ReferenceEquals(signalViewModel.SelectedFile, fileListItem))
                    {
                        signalViewModel.SelectedFile = fileListItem;
                    }
                    else
                    {
                        signalViewModel.ReadCsvFile();
                    }
                    
                }
            }
        }
    }
}
