/*
 * Code-behind for a view with text boxes, handling two mouse gestures. Ctrl plus mouse wheel over
 * a text box computes a new font size between 12 and 60 and writes it to the view model. Dragging
 * a file over a text box shows a hint and a status message, and allows the drop only for a single
 * existing file of at most 10 KB. Dropping reads the first file's text into the box
 * asynchronously; read failures are logged and shown in the status text.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MotionHost.ViewModels;

namespace MotionHost;

/// <summary>
/// Interaction logic for TFTPSettingsView.xaml
/// </summary>
public partial class TFTPSettingsView : UserControl
{
    public TFTPSettingsView()
    {
        InitializeComponent();

        // 绑定 Ctrl+鼠标滚轮 控制字体大小
        PreviewMouseWheel += OnPreviewMouseWheel;
    }

    private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control)
        {
            return;
        }

        if (e.OriginalSource is not DependencyObject src)
        {
            return;
        }

        //仅当鼠标位于 TextBox 内才调整字体
        var candidate = VisualTreeHelper.GetParent(src);
        // The walk starts at the source's parent and climbs until it finds a TextBox or reaches
        // the root, so only a TextBox that is an ancestor counts.
        while (candidate != null && candidate is not TextBox)
            candidate = VisualTreeHelper.GetParent(candidate);

        if (candidate is not TextBox)
        {
            return;
        }

        const double step = 1;
        // Delta is 120 per wheel notch, so one notch up adds 1 point: FontSize 14 with Delta 120
        // gives 15, and Delta -240 gives 12.
        var delta = e.Delta / 120.0 * step;
        // Only the view model receives the new size; the TextBox's FontSize is never set here, so
        // the box changes only if it is bound to that property.
        var newSize = ((TextBox)candidate).FontSize + delta;

        // 限制 12 → 60
        newSize = Math.Max(12, Math.Min(60, newSize));

        // 顺便写回 ViewModel
        if (DataContext is ViewModels.TftpSettingsViewModel vm)
            vm.FontSize = newSize;

        // Marking the event handled stops the wheel from also scrolling; this happens even when
        // the DataContext is not the expected view model.
        e.Handled = true;
    }

    /// <summary>
    /// Runs on every drag-over event, so the hint and status text are re-evaluated continuously,
    /// and Effects tells the drag source whether a drop is allowed.
    /// </summary>
    private void TextBox_PreviewDragOver(object sender, DragEventArgs e)
    {
        dropHint.Visibility = Visibility.Visible;
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            //必须为单文件，否则不可打开
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
            {
                if (files.Length == 1)
                {
                    var fileName = files[0];
                    var fileInfo = new FileInfo(fileName);
                    if (!fileInfo.Exists)
                    {
                        e.Effects = DragDropEffects.None;
                        // If GetResource is null or returns a non-string, the status text becomes
                        // null and shows nothing.
                        statusText.Text = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResPleaseDragAndDropAFile") as string;
                        statusText.Foreground = System.Windows.Media.Brushes.IndianRed;
                    }
                    else if (fileInfo.Length > 10 * 1024)
                    {
                        // The size limit is 10 * 1024 = 10,240 bytes: a 10,240-byte file passes,
                        // while 10,241 bytes is rejected here.
                        e.Effects = DragDropEffects.None;
                        statusText.Text = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResFileIsTooLarge") as string;
                        statusText.Foreground = System.Windows.Media.Brushes.IndianRed;
                    }
                    else
                    {
                        e.Effects = DragDropEffects.Link;
                        statusText.Text = (CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResDropFileToOpen") as string) + ": " + Path.GetFileName(fileName);
                        statusText.Foreground = System.Windows.Media.Brushes.White;
                    }
                }
                else
                {
                    e.Effects = DragDropEffects.None;
                    statusText.Text = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResOnlySingleFileDragAndDropIsSupported") as string ;
                    statusText.Foreground = System.Windows.Media.Brushes.IndianRed;
                   
                }
            }
            else
            {
                // Leaves Effects and Handled untouched, so the default drag handling applies.
                return;
            }
        }
        else
        {
            e.Effects = DragDropEffects.None;
            statusText.Text = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResPleaseDragAndDropAFile") as string;
            statusText.Foreground = System.Windows.Media.Brushes.IndianRed;
        }

        // Handling the event keeps the TextBox's own drag-over logic from replacing the Effects
        // chosen above.
        e.Handled = true;
    }

    private void TextBox_MouseLeave(object sender, MouseEventArgs e)
    {
        dropHint.Visibility = Visibility.Hidden;
    }

    private void TextBox_DragLeave(object sender, DragEventArgs e)
    {
        dropHint.Visibility = Visibility.Hidden;
    }

    private async void TextBox_Drop(object sender, DragEventArgs e)
    {
        dropHint.Visibility = Visibility.Hidden;
        var editor = e.Source;
        // e.Source is the element the event is currently routed through; drops that reach a
        // non-TextBox are ignored.
        if (!(editor is TextBox tb))
        {
            return;
        }

        try
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop) &&
                e.Data.GetData(DataFormats.FileDrop) is string[] files &&
                files.Length > 0 &&
                File.Exists(files[0]))
            {
                var content = await File.ReadAllTextAsync(files[0]);
                // SetCurrentValue replaces the text without removing a binding on Text, so a
                // two-way binding still carries the content to its source.
                tb.SetCurrentValue(TextBox.TextProperty, content);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Drop file read failed {File}", (e.Data.GetDataPresent(DataFormats.FileDrop) ? "<see exception>" : "<no file>"));
            // Falls back to a built-in message when the resource lookup gives no string, then
            // appends the exception message.
            statusText.Text = (CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResReadFileFailed") as string??"读取文件失败")+": " + ex.Message;
            statusText.Foreground = System.Windows.Media.Brushes.IndianRed;
        }
    }
}
