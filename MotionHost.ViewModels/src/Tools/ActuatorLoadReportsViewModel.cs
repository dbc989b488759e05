/*
 * Lists stored actuator load report files as checkable rows, shows the selected report as
 * formatted text, and exports the checked reports into one JSON file. Refresh runs from the
 * constructor and from RefreshCommand, and it rebuilds Items. It also subscribes to each row's
 * PropertyChanged, so toggling a checkbox re-raises IsAllChecked and re-evaluates ExportCommand's
 * CanExecute. Every selection change loads that report from the store again, and export reloads
 * each checked report at write time. ActuatorLoadReportItem wraps one file and its checked flag.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using MotionHost.ViewModels.CrossPlatform;
using MotionHost.Core;
using MotionHost.Core.Diagnostics;
using MotionHost.LoadStatistics;
using Prism.Commands;
using Serilog;
using ValteNo.CommonModule.Json;

namespace MotionHost.ViewModels.Tools
{
    public class ActuatorLoadReportsViewModel : ViewModelBase
    {
        private ActuatorLoadReportItem selectedItem;
        private string selectedText = "";
        private string lastExportMessage;
        private DelegateCommand _refreshCommand;
        private DelegateCommand _exportCommand;

        public ActuatorLoadReportsViewModel()
        {
            // Refresh runs here so the list and its first selection exist as soon as the view
            // model is constructed.
            Refresh();
        }

        public ObservableCollection<ActuatorLoadReportItem> Items { get; } = new ObservableCollection<ActuatorLoadReportItem>();

        public ActuatorLoadReportItem SelectedItem
        {
            get { return selectedItem; }
            set
            {
                // Reselecting the same item returns early, so the report file is not read again.
                if (object.Equals(selectedItem, value))
                {
                    return;
                }

                selectedItem = value;
                // OnSelectedItemChanged runs before the SelectedItem notification, so SelectedText
                // is already current when bindings react to the new selection.
                OnSelectedItemChanged();
                OnPropertyChanged(nameof(SelectedItem));
            }
        }

        public string SelectedText
        {
            get { return selectedText; }
            private set
            {
                if (string.Equals(selectedText, value, StringComparison.Ordinal))
                {
                    return;
                }

                selectedText = value;
                OnPropertyChanged(nameof(SelectedText));
            }
        }

        public string LastExportMessage
        {
            get { return lastExportMessage; }
            private set
            {
                if (string.Equals(lastExportMessage, value, StringComparison.Ordinal))
                {
                    return;
                }

                lastExportMessage = value;
                OnPropertyChanged(nameof(LastExportMessage));
            }
        }

        public bool HasItems => Items.Count > 0;

        public bool IsAllChecked
        {
            // An empty list reports false, so select-all shows unchecked when there are no rows
            // instead of being vacuously true.
            get { return Items.Count > 0 && Items.All(i => i.IsChecked); }
            set
            {
                if (IsAllChecked == value)
                {
                    return;
                }
                // Each changed item raises its own IsChecked notification, which
                // Item_PropertyChanged turns into OnCheckedChanged, so IsAllChecked is announced
                // once per changed row and once more below.
                foreach (ActuatorLoadReportItem item in Items)
                {
                    item.IsChecked = value;
                }
                OnPropertyChanged(nameof(IsAllChecked));
            }
        }

        private void OnSelectedItemChanged()
        {
            if (SelectedItem == null)
            {
                SelectedText = "";
                return;
            }

            // A null result from the store is shown as the unreadable-report message rather than
            // as formatted text.
            ActuatorLoadReport report = ActuatorLoadReportStore.Load(SelectedItem.File.Path);
            SelectedText = report == null
                ? DiagnosticText.Get("LangResLoadRptUnreadable", "无法读取这份报告 (文件可能已被删除或损坏)。")
                : ActuatorLoadReportFormatter.ToText(report);
        }

        public DelegateCommand RefreshCommand => _refreshCommand ?? (_refreshCommand = new DelegateCommand(Refresh));

        private void Refresh()
        {
            // Handlers are detached before Clear so discarded rows no longer reference this view
            // model through the event.
            foreach (ActuatorLoadReportItem item in Items)
            {
                item.PropertyChanged -= Item_PropertyChanged;
            }

            Items.Clear();
            foreach (ActuatorLoadReportFile file in ActuatorLoadReportStore.List())
            {
                var item = new ActuatorLoadReportItem(file);
                item.PropertyChanged += Item_PropertyChanged;
                Items.Add(item);
            }

            // FirstOrDefault gives null on an empty store, which clears SelectedText. HasItems and
            // the checked state are raised by hand because nothing else notifies them.
            SelectedItem = Items.FirstOrDefault();
            OnPropertyChanged(nameof(HasItems));
            OnCheckedChanged();
        }

        private void Item_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ActuatorLoadReportItem.IsChecked))
            {
                OnCheckedChanged();
            }
        }

        private void OnCheckedChanged()
        {
            OnPropertyChanged(nameof(IsAllChecked));
            // The export command cannot see item checkbox changes by itself, so CanExecute is
            // re-queried here.
            ExportCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Export is enabled only while at least one row is checked.
        /// </summary>
        public DelegateCommand ExportCommand => _exportCommand
            ?? (_exportCommand = new DelegateCommand(Export, () => Items.Any(i => i.IsChecked)));

        private void Export()
        {
            // If there is no dialog factory, or the factory returns null, export quietly does
            // nothing.
            ISaveFileDialog dialog = CurrentPlatform.CreateSaveFileDialog?.Invoke();
            if (dialog == null)
            {
                return;
            }

            dialog.Filter = DiagnosticText.Get("LangResLoadRptJsonFilter", "负载报告 (*.json)|*.json");
            // The suggested name ends in a local timestamp in yyyyMMdd_HHmmss form, so exports
            // made in different seconds get different default names.
            dialog.FileName = $"{DiagnosticText.Get("LangResLoadRptExportBaseName", "电动缸负载报告")}_{DateTime.Now:yyyyMMdd_HHmmss}.json";
            // ShowDialog returns a nullable bool, so both cancel and null stop the export here.
            if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.FileName))
            {
                return;
            }

            try
            {
                // 导出时再读原文: 导出的是报告原样, 不是表格里那份脱水的汇总
                ActuatorLoadReport[] checkedReports = Items.Where(i => i.IsChecked)
                    .Select(i => ActuatorLoadReportStore.Load(i.File.Path))
                    .OfType<ActuatorLoadReport>()
                    .ToArray();
                // Reports that fail to load are dropped by OfType. With three rows checked and one
                // unreadable, the file and the message both count 2.
                File.WriteAllText(dialog.FileName, checkedReports.ToJson());
                LastExportMessage = DiagnosticText.Format("LangResLoadRptExported", "已导出 {0} 份到 {1}", checkedReports.Length, dialog.FileName);
            }
            catch (Exception ex)
            {
                // A failure to load, serialize or write is logged and shown in LastExportMessage
                // instead of propagating to the caller.
                Log.Error(ex, "导出电动缸负载报告失败");
                LastExportMessage = DiagnosticText.Format("LangResLoadRptExportFailed", "导出失败: {0}", ex.Message);
            }
        }
    }

    /// <summary>
    /// 负载报告列表的一行
    /// </summary>
    public class ActuatorLoadReportItem : ViewModelBase
    {
        private bool isChecked;

        public ActuatorLoadReportItem(ActuatorLoadReportFile file)
        {
            File = file;
        }

        public ActuatorLoadReportFile File { get; }

        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                if (isChecked == value)
                {
                    return;
                }
                isChecked = value;
                OnPropertyChanged(nameof(IsChecked));
            }
        }

        /// <summary>
        /// A row from a session started at 09:30:00 on a given day shows that date as yyyy-MM-dd,
        /// then 09:30:00, then two spaces and the device IP.
        /// </summary>
        public string DisplayName => $"{File.SessionStart:yyyy-MM-dd HH:mm:ss}  {File.DeviceIp}";
    }
}
