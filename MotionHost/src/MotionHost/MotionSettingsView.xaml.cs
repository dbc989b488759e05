/*
 * Adds two interactions to the motion settings view. Ctrl plus mouse wheel over any text box
 * changes the font size on the MotionSettingsViewModel, clamped to 12 through 60. While a file is
 * dragged over a text box, a drop hint and a localized status message say whether the drop would
 * be accepted. Dropping a file on the text box tagged RawJson reads the whole file into it. The
 * hint is hidden again on drag leave, mouse leave and drop.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using MahApps.Metro.Controls;
using Microsoft.Win32;
using MotionHost.ViewModels;
using MotionHost.ViewModels.CrossPlatform;
using Serilog;

namespace MotionHost
{
    /// <summary>
    /// MotionSettingsView.xaml 的交互逻辑
    /// </summary>
    public partial class MotionSettingsView : UserControl
    {
        public MotionSettingsView()
        {
            InitializeComponent();
            PreviewMouseWheel += OnPreviewMouseWheel;
        }

        /// <summary>
        /// Walks up the visual tree from the element under the mouse to the nearest TextBox;
        /// without Ctrl, or outside a text box, the wheel event is left alone and scrolls as usual.
        /// </summary>
        private void OnPreviewMouseWheel(object? sender, MouseWheelEventArgs e)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                DependencyObject? source = e.OriginalSource as DependencyObject;
                if (source is not null)
                {
                    DependencyObject? parent = VisualTreeHelper.GetParent(source);
                    while (parent is not null && parent is not TextBox)
                    {
                        parent = VisualTreeHelper.GetParent(parent);
                    }

                    if (parent is TextBox textBox)
                    {
                        // One point per wheel notch of 120: Delta 120 gives +1 and Delta -240
                        // gives -2, so 13 becomes 11 and is clamped up to 12.
                        double delta = (e.Delta / 120.0) * 1;
                        double newFontSize = textBox.FontSize + delta;

                        newFontSize = Math.Max(12, Math.Min(60, newFontSize));

                        // The size goes to the view model rather than the text box, so every
                        // control bound to FontSize changes together. If the DataContext is
                        // another type nothing changes, but the wheel is still consumed.
                        if (DataContext is MotionSettingsViewModel viewModel)
                        {
                            viewModel.FontSize = newFontSize;
                        }

                        // Marking the preview event handled keeps the wheel from also scrolling
                        // the view.
                        e.Handled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Runs repeatedly during a drag. Effects becomes Copy only for exactly one existing file
        /// of at most 10240 bytes. Every other case shows a red status message and the no-drop
        /// cursor.
        /// </summary>
        private void TextBox_PreviewDragOver(object? sender, DragEventArgs e)
        {
            dropHint.Visibility = Visibility.Visible;

            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                if (e.Data.GetData(DataFormats.FileDrop) is not string[] files)
                    return;

                if (files.Length == 1)
                {
                    string filePath = files[0];
                    FileInfo fileInfo = new FileInfo(filePath);
                    // The comparison is strict: a file of exactly 10240 bytes passes and one of
                    // 10241 bytes is rejected.
                    long maxFileSize = 10240; // 限制为 10KB

                    if (!fileInfo.Exists)
                    {
                        e.Effects = DragDropEffects.None;
                        // GetResource is called null-conditionally, so when no resource lookup is
                        // set the status text becomes null.
                        statusText.Text = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResPleaseDragAndDropAFile") as string;
                        statusText.Foreground = Brushes.IndianRed;
                    }
                    else if (fileInfo.Length > maxFileSize)
                    {
                        e.Effects = DragDropEffects.None;
                        statusText.Text = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResFileIsTooLarge") as string;
                        statusText.Foreground = Brushes.IndianRed;
                    }
                    else
                    {
                        e.Effects = DragDropEffects.Copy;
                        // For example, dropping over with settings.json shows the localized prefix
                        // followed by ": settings.json".
                        statusText.Text = (CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResDropFileToOpen") as string) + ": " + Path.GetFileName(filePath);
                        statusText.Foreground = Brushes.White;
                    }
                }
                else
                {
                    e.Effects = DragDropEffects.None;
                    statusText.Text = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResOnlySingleFileDragAndDropIsSupported") as string;
                    statusText.Foreground = Brushes.IndianRed;
                }
            }
            else
            {
                e.Effects = DragDropEffects.None;
                statusText.Text = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResPleaseDragAndDropAFile") as string;
                statusText.Foreground = Brushes.IndianRed;
            }

            e.Handled = true; // 标记为已处理，以禁用默认行为
        }

        private void TextBox_MouseLeave(object? sender, MouseEventArgs e)
        {
            dropHint.Visibility = Visibility.Collapsed;
        }

        private void TextBox_DragLeave(object? sender, DragEventArgs e)
        {
            dropHint.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Only a TextBox whose Tag is "RawJson" accepts drops. Only the first file is read, and a
        /// missing file is silently ignored.
        /// </summary>
        private async void TextBox_Drop(object? sender, DragEventArgs e)
        {
            dropHint.Visibility = Visibility.Collapsed;

            if (e.Source is not TextBox tb || tb.Tag as string != "RawJson") return;

            // 放置后把拖入文件的内容读进文本框
            try
            {
                if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
                if (e.Data.GetData(DataFormats.FileDrop) is not string[] files) return;
                if (files.Length == 0) return;
                string filePath = files[0];
                if (!File.Exists(filePath)) return;

                string content = await File.ReadAllTextAsync(filePath);
                // SetCurrentValue changes the text without replacing any binding on TextProperty,
                // so the view model still receives the loaded content.
                tb.SetCurrentValue(TextBox.TextProperty, content);
            }
            catch (Exception ex)
            {
                // The log records only whether file data was present, not the path. The user sees
                // the exception message after the localized prefix, or after the Chinese fallback
                // when no resource is found.
                Log.Warning(ex, "Drop file read failed {File}",
                    e.Data.GetDataPresent(DataFormats.FileDrop) ? "<see exception>" : "<no file>");
                statusText.Text = (CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResReadFileFailed") as string ?? "读取文件失败") + ": " + ex.Message;
                statusText.Foreground = Brushes.IndianRed;
            }
        }
    }
}
