/*
 * Runs a one-shot link diagnosis and refreshes live receive metrics for the motion platform link
 * every 500 ms. A timer calls RefreshLiveMetrics, which turns cumulative receive and loss counters
 * into per-interval figures. It then pushes the property updates through the platform UI
 * dispatcher when one exists, and RefreshObservation rebuilds the list of link events since the
 * observation start. Run collects device statuses and probe targets, runs the engine off the UI
 * thread, merges its items with the observation verdict and builds ReportText. A non-empty
 * ReportText enables the copy, save and zip-export commands. Activate and Deactivate start and
 * stop the timer.
 */
using MotionHost.ViewModels.Contributors;
using MotionHost.Core;
using MotionHost.Core.Diagnostics;
using MotionHost.Diagnostics;
using Prism.Commands;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Timers;
using Timer = System.Timers.Timer;
using System.Threading.Tasks;
using ValteNo.CommonModule;

namespace MotionHost.ViewModels.Tools
{
    /// <summary>
    /// 链路检测 ViewModel. 一键诊断 + 周期刷新实时指标.
    /// </summary>
    public class LinkDiagnosticsViewModel : ViewModelBase
    {
        /// <summary>
        /// Also the divisor in the rate formula: 50 new packets in one tick give 50 * 1000 / 500 =
        /// 100 Hz.
        /// </summary>
        private const int RefreshIntervalMs = 500;

        private readonly MotionBase _motionBase;
        /// <summary>
        /// Enumerated on every run, once for probe targets and once for extra device statuses.
        /// </summary>
        private readonly System.Collections.Generic.IEnumerable<IDeviceStatusContributor> _contributors;
        public ObservableCollection<DiagnosticItem> Items { get; } = new ObservableCollection<DiagnosticItem>();

        private DiagnosticItem _verdict;
        /// <summary>
        /// Cleared at the start of each run, then set from the engine report or from an error item
        /// if the run throws.
        /// </summary>
        public DiagnosticItem Verdict
        {
            get => _verdict;
            private set
            {
                if (Equals(_verdict, value)) return;
                _verdict = value;
                OnPropertyChanged();
            }
        }

        private bool _isRunning;
        /// <summary>
        /// Also raises a change for RunCommand, which observes this property, so the button's
        /// enabled state follows the run.
        /// </summary>
        public bool IsRunning
        {
            get => _isRunning;
            private set
            {
                if (_isRunning == value) return;
                _isRunning = value;
                OnPropertyChanged(nameof(RunCommand));
                OnPropertyChanged();
            }
        }

        /// <summary>最近一次诊断的文本报告 (供复制/导出). null 表示尚未运行诊断。</summary>
        private string reportText;
        /// <summary>
        /// Null until the first successful run and reset to null when a run starts. Each change
        /// re-raises HasReport and the three export commands so their CanExecute is re-queried.
        /// </summary>
        public string ReportText
        {
            get => reportText;
            private set
            {
                if (string.Equals(reportText, value, StringComparison.Ordinal)) return;
                reportText = value;
                OnPropertyChanged(nameof(HasReport));
                OnPropertyChanged(nameof(CopyReportCommand));
                OnPropertyChanged(nameof(SaveReportCommand));
                OnPropertyChanged(nameof(ExportBundleCommand));
                OnPropertyChanged(nameof(ReportText));
            }
        }

        public bool HasReport => !string.IsNullOrEmpty(ReportText);

        private DelegateCommand _runCommand;
        /// <summary>
        /// Created lazily on first access; CanExecute is false while a run is in progress, which
        /// together with the guard in Run stops overlapping runs.
        /// </summary>
        public DelegateCommand RunCommand =>
            _runCommand ?? (_runCommand = new DelegateCommand(Run, () => !IsRunning).ObservesProperty(() => IsRunning));

        /// <summary>
        /// One engine instance is reused for every run.
        /// </summary>
        private readonly LinkDiagnosticEngine _engine = new LinkDiagnosticEngine();
        /// <summary>
        /// A System.Timers.Timer raises Elapsed on a thread-pool thread, which is why
        /// RefreshLiveMetrics routes its property updates through the UI dispatcher.
        /// </summary>
        private readonly Timer _refreshTimer = new Timer(RefreshIntervalMs);

        // 转发观察期, 由"重置观察期"钮起算. 转发计数 / 观察期相关传输错误只统计这之后发生的, 打开应用时
        // 老的超时重传 / RST 不再触发结论 —— 否则点"立即检测"又检出 "错过订阅更新并重传".
        private DateTime _observationStartUtc = DateTime.UtcNow;

        public ObservableCollection<LinkEvent> RecentEvents { get; } = new ObservableCollection<LinkEvent>();
        /// <summary>
        /// Recomputed from a fresh snapshot of link events on every read, so each access reflects
        /// the events logged up to that moment.
        /// </summary>
        public DiagnosticItem ObservationVerdict => ObservationSummary.Summarize(
            _motionBase.LinkEvents.SnapshotSince(_observationStartUtc), ObservationDuration);
        /// <summary>
        /// Grows continuously; RefreshObservation raises the change for the formatted text on every
        /// tick so the displayed duration keeps moving.
        /// </summary>
        public TimeSpan ObservationDuration => DateTime.UtcNow - _observationStartUtc;
        public string ObservationDurationText => ObservationSummary.FormatDuration(ObservationDuration);
        private int recentEventCount;
        /// <summary>
        /// Holds the size of the last rendered snapshot and serves as the change check in
        /// RefreshObservation.
        /// </summary>
        public int RecentEventCount { get => recentEventCount; private set { if (recentEventCount == value) return; recentEventCount = value; OnPropertyChanged(); } }
        private DelegateCommand _resetObservationCommand;
        public DelegateCommand ResetObservationCommand => _resetObservationCommand ?? (_resetObservationCommand = new DelegateCommand(ResetObservation));

        /// <summary>
        /// Moving the start time to now drops every earlier event from later snapshots. Clearing
        /// the list and zeroing the count keeps them in step, so the next tick rebuilds the list
        /// only if new events arrive.
        /// </summary>
        private void ResetObservation()
        {
            _observationStartUtc = DateTime.UtcNow;
            RecentEvents.Clear();
            RecentEventCount = 0;
            LastExportMessage = DiagnosticText.Get("LangResDiagObservationRestarted", "观察期已重新起算");
        }

        private void RefreshObservation()
        {
            var events = _motionBase.LinkEvents.SnapshotSince(_observationStartUtc);
            // Comparing counts avoids clearing and refilling the bound collection on every 500 ms
            // tick when nothing new was logged.
            if (events.Count != RecentEventCount)
            {
                RecentEvents.Clear();
                // The list is filled newest first for display; RenderEventTimeline reverses it
                // back to chronological order.
                foreach (var v in events.OrderByDescending(v => v.TimeUtc)) RecentEvents.Add(v);
                RecentEventCount = events.Count;
            }
            OnPropertyChanged(nameof(ObservationDurationText));
        }

        public LinkDiagnosticsViewModel(MotionBase motionBase, System.Collections.Generic.IEnumerable<IDeviceStatusContributor> contributors)
        {
            _motionBase = motionBase;
            _contributors = contributors;
            // The first sample happens immediately, so the rate and recent loss start at 0 and the
            // next tick has a baseline to diff against.
            _refreshTimer.Elapsed += delegate { RefreshLiveMetrics(); };
            _refreshTimer.Start();
            RefreshLiveMetrics();
        }

        /// <summary>
        /// async void suits a command handler; every exception is caught below, so none escapes to
        /// the caller's context.
        /// </summary>
        private async void Run()
        {
            if (IsRunning) return;
            IsRunning = true;
            Items.Clear();
            Verdict = null;
            // Clearing the report disables copy, save and export while the run is in progress.
            ReportText = null;
            OnPropertyChanged(nameof(HasReport));

            try
            {
                // Device statuses are read on the calling thread before the work moves to the
                // thread pool.
                var devices = CollectDeviceStatuses();
                // Unlike CollectDeviceStatuses, contributors here have no per-item try/catch, so a
                // throwing contributor fails the whole run through the outer catch.
                var probes = _contributors.SelectMany(v => v.GetTcpProbeTargets()).ToList();

                // Task.Run unwraps the engine's task. ConfigureAwait(true) resumes on the captured
                // context, so Items and the bound properties below are updated there.
                var report = await Task.Run(() => _engine.RunAsync(_motionBase, devices, probes))
                    .ConfigureAwait(true);

                Verdict = report.Verdict;
                // 先刷新转发观察期: 诊断期间(含顺序探测的 1-2 s)仍有转发 / timeout / 重传,
                // 综合结论必须把它们算进去, 否则结论与时间线自相矛盾 -> "立即检测: 链路正常".
                RefreshObservation();
                // The report items are copied so the observation verdict can be appended without
                // touching the engine's report.
                var items = report.Items.ToList();
                items.Add(ObservationVerdict);
                // Items with higher Level values are listed first, with the observation verdict
                // sorted in among the engine's items.
                foreach (var it in items.OrderByDescending(v => v.Level)) Items.Add(it);
                // 报告基于追加了观察期结论(在此之前的)的合并结果重建; 时间线在 RefreshObservation()
                // 之后渲染, 故其内容已是诊断发生时刻的快照, 不会与面板结论矛盾.
                var finalReport = new DiagnosticReport(report.TimeUtc, items, report.Devices, report.Verdict);
                // The timeline is built from RecentEvents, which RefreshObservation has just
                // refreshed, so the text and the panel show the same events.
                ReportText = DiagnosticReportRenderer.ToText(finalReport, AppVersion) + RenderEventTimeline();
                OnPropertyChanged(nameof(HasReport));
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "链路诊断执行失败");
                // On failure only the verdict is shown, carrying the exception message. Items
                // stays empty and ReportText stays null, so the export commands remain disabled.
                Verdict = new DiagnosticItem(DiagnosticText.Get("LangResDiagCategoryVerdict", "综合判定"), DiagnosticText.Get("LangResDiagRunFailed", "诊断过程出错"),
                    DiagnosticLevel.Error, ex.Message);
            }
            finally
            {
                // Runs on success and failure alike, re-enabling RunCommand.
                IsRunning = false;
            }
        }

        private static string Connecting => DiagnosticText.Get("LangResDiagConnecting", "连接中");
        private static string ExportBaseName => DiagnosticText.Get("LangResDiagExportBaseName", "链路诊断");

        /// <summary>
        /// Builds three fixed entries, for the platform, turntable and external IO, then appends
        /// whatever each contributor reports. The platform counts as configured when its IP is not
        /// blank; the other two use their settings' enabled flag. The status note is the
        /// "connecting" text only while a connection attempt is under way, otherwise null.
        /// </summary>
        private System.Collections.Generic.List<DeviceStatus> CollectDeviceStatuses()
        {
            var list = new System.Collections.Generic.List<DeviceStatus>
            {
                new DeviceStatus(DiagnosticText.Get("LangResDiagDevicePlatform", "运动平台"), DeviceLink.Ethernet,
                    !string.IsNullOrWhiteSpace(_motionBase.MotionBaseIP), _motionBase.IsConnected,
                    FormatEndpoint(_motionBase.MotionBaseIP, _motionBase.MotionBasePort),
                    _motionBase.IsConnecting ? Connecting : null),

                new DeviceStatus(DiagnosticText.Get("LangResDiagDeviceTurntable", "转台"), DeviceLink.Ethernet,
                    Settings.TurntableSettings.Default.IsEnabled,
                    Devices.TurntableClient.Default.IsConnected,
                    FormatEndpoint(Settings.TurntableSettings.Default.MotionBaseIP, Settings.TurntableSettings.Default.MotionBasePort),
                    Devices.TurntableClient.Default.IsConnecting ? Connecting : null),

                new DeviceStatus(DiagnosticText.Get("LangResDiagDeviceExternalIO", "外部 IO"), DeviceLink.Ethernet,
                    Settings.ExternalIOSettings.Default.IsEnabled,
                    Devices.ExternalIODevice.ExternalIOClient.Default.IsConnected, null,
                    Devices.ExternalIODevice.ExternalIOClient.Default.IsConnecting ? Connecting : null),
            };

            // 其余设备 (相机等) 由各自的贡献者提供, 与 DeviceStatusPanelViewModel 复用同一来源.
            foreach (var contributor in _contributors)
            {
                try
                {
                    // A failing contributor is logged and skipped, so one faulty source does not
                    // empty the whole status list.
                    list.AddRange(contributor.GetDeviceStatuses());
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex, "设备状态贡献者 {Type} 取状态失败", contributor.GetType().Name);
                }
            }
            return list;
        }

        /// <summary>
        /// A host string with port 5000 becomes "host:5000"; a blank or null IP yields null so no
        /// endpoint is shown.
        /// </summary>
        private static string FormatEndpoint(string ip, int port) =>
            string.IsNullOrWhiteSpace(ip) ? null : $"{ip}:{port}";

        // --- 实时指标 ---

        private double _packetRateHz;
        public double PacketRateHz
        {
            get => _packetRateHz;
            // A rate change also re-raises IsPacketRateAbnormal, which depends on it together with
            // the connection flag.
            private set { if (_packetRateHz == value) return; _packetRateHz = value; OnPropertyChanged(nameof(IsPacketRateAbnormal)); OnPropertyChanged(); }
        }

        private long _lostPacketCount;
        public long LostPacketCount { get => _lostPacketCount; private set { if (_lostPacketCount == value) return; _lostPacketCount = value; OnPropertyChanged(); } }

        /// <summary>最近一次刷新周期内新增的丢包数 (>0 说明丢包正在发生, 与累计值区分)。</summary>
        private long _recentLostPackets;
        /// <summary>
        /// Differs from LostPacketCount: this is the loss between two consecutive samples, so a
        /// non-zero value means loss is happening now.
        /// </summary>
        public long RecentLostPackets { get => _recentLostPackets; private set { if (_recentLostPackets == value) return; _recentLostPackets = value; OnPropertyChanged(); } }

        private double _msSinceLastPacket;
        public double MillisecondsSinceLastPacket { get => _msSinceLastPacket; private set { if (_msSinceLastPacket == value) return; _msSinceLastPacket = value; OnPropertyChanged(); } }

        private double _threadPoolLatencyMs;
        public double ThreadPoolLatencyMs { get => _threadPoolLatencyMs; private set { if (_threadPoolLatencyMs == value) return; _threadPoolLatencyMs = value; OnPropertyChanged(); } }

        private double _maxThreadPoolLatencyMs;
        public double MaxThreadPoolLatencyMs { get => _maxThreadPoolLatencyMs; private set { if (_maxThreadPoolLatencyMs == value) return; _maxThreadPoolLatencyMs = value; OnPropertyChanged(); } }

        /// <summary>系统总 CPU 占用, 与 ProcessCpuPercent 配合判别调度丢包根因。</summary>
        private double _systemCpuPercent;
        public double SystemCpuPercent { get => _systemCpuPercent; private set { if (_systemCpuPercent == value) return; _systemCpuPercent = value; OnPropertyChanged(); } }

        private double _processCpuPercent;
        public double ProcessCpuPercent { get => _processCpuPercent; private set { if (_processCpuPercent == value) return; _processCpuPercent = value; OnPropertyChanged(); } }

        private bool _isMotionBaseConnected;
        /// <summary>
        /// Also re-raises IsPacketRateAbnormal, because a low rate only counts as abnormal while
        /// connected.
        /// </summary>
        public bool IsMotionBaseConnected { get => _isMotionBaseConnected; private set { if (_isMotionBaseConnected == value) return; _isMotionBaseConnected = value; OnPropertyChanged(nameof(IsPacketRateAbnormal)); OnPropertyChanged(); } }

        /// <summary>仅已连接时才报"包频偏低"; 未连接平台无包可收, 那是"链路未通", 另一个结论。</summary>
        public bool IsPacketRateAbnormal => IsMotionBaseConnected && PacketRateHz < 80;

        // 接收计数只增不减, 这里换算成 Hz、丢包计数取相邻两次采样之差; 第一次采样没有基准, 两个量都视为 0.
        private ulong _lastReceiveCount;
        private long _lastLostCount;
        /// <summary>
        /// False until the first sample, so that sample yields a rate and recent loss of 0 instead
        /// of diffing against zero counters.
        /// </summary>
        private bool _hasLastSample;

        /// <summary>
        /// The deltas are computed on the calling thread and the baseline fields are only touched
        /// here. Only the property assignments are deferred into Apply.
        /// </summary>
        private void RefreshLiveMetrics()
        {
            double rate = 0d;
            long lost = _motionBase.ReceiveDiagnostics.LostPacketCount, recentLost = 0;
            // 计数回退 (重新连接 / 统计重置) 时本次采样作废, 不制造巨大的负数.
            // 两个计数必须来自同一时刻: 回退了任何一个都会让差值取负而非置 0.
            ulong count = _motionBase.ReceiveCount;
            // Say the previous sample saw 1000 packets and 3 lost, and this one sees 1050 and 5.
            // That gives (1050 - 1000) * 1000 / 500 = 100 Hz and recentLost = 2. If either counter
            // is below its baseline, both stay 0 for this tick.
            if (_hasLastSample && count >= _lastReceiveCount && lost >= _lastLostCount)
            {
                rate = (count - _lastReceiveCount) * 1000.0 / RefreshIntervalMs;
                recentLost = lost - _lastLostCount;
            }
            // The baseline is updated even when the sample was discarded, so after a counter reset
            // the next tick diffs against the new lower values.
            _lastReceiveCount = count;
            _lastLostCount = lost;
            _hasLastSample = true;

            // Captures rate, lost and recentLost from this tick. The monitor and connection values
            // are read when Apply runs, which may be later on the UI thread.
            void Apply()
            {
                var monitor = ThreadPoolLatencyMonitor.Default;
                PacketRateHz = rate;
                LostPacketCount = lost;
                RecentLostPackets = recentLost;
                MillisecondsSinceLastPacket = _motionBase.MillisecondsSinceLastPacket();
                ThreadPoolLatencyMs = monitor.LastLatencyMs;
                MaxThreadPoolLatencyMs = monitor.MaxLatencyMs;
                SystemCpuPercent = monitor.LastSystemCpuPercent;
                ProcessCpuPercent = monitor.LastProcessCpuPercent;
                IsMotionBaseConnected = _motionBase.IsConnected;
                OnPropertyChanged(nameof(IsPacketRateAbnormal));
                // Called inside Apply so the RecentEvents collection is changed on the same thread
                // as the other bound properties.
                RefreshObservation();
            }

            // UI 绑定在 UI 线程运行; ViewModel 不直接引用 System.Windows 类型。
            var ui = CrossPlatform.CurrentPlatform.UIDispatcherInvokeAsync;
            // Without a dispatcher delegate, Apply runs inline on the timer's thread.
            if (ui != null) ui(Apply);
            else Apply();
        }

        private DelegateCommand _copyReportCommand;
        public DelegateCommand CopyReportCommand => _copyReportCommand
            ?? (_copyReportCommand = new DelegateCommand(CopyReport, () => HasReport).ObservesProperty(() => ReportText));

        /// <summary>
        /// The clipboard setter is optional on the platform object, so the call goes through a
        /// null-conditional Invoke.
        /// </summary>
        private void CopyReport()
        {
            if (string.IsNullOrEmpty(ReportText)) return;
            CrossPlatform.CurrentPlatform.SetClipboardText?.Invoke(ReportText);
            LastExportMessage = DiagnosticText.Get("LangResDiagCopied", "报告已复制到剪贴板");
        }

        private DelegateCommand _saveReportCommand;
        public DelegateCommand SaveReportCommand => _saveReportCommand
            ?? (_saveReportCommand = new DelegateCommand(SaveReport, () => HasReport).ObservesProperty(() => ReportText));

        /// <summary>
        /// Returns silently if there is no report, no dialog factory, the dialog is cancelled or
        /// the chosen name is blank. Write errors are logged and shown through LastExportMessage
        /// instead of being thrown.
        /// </summary>
        private void SaveReport()
        {
            if (string.IsNullOrEmpty(ReportText)) return;
            var dlg = CrossPlatform.CurrentPlatform.CreateSaveFileDialog?.Invoke();
            if (dlg is null) return;
            dlg.Filter = DiagnosticText.Get("LangResDiagTxtFilter", "文本文件 (*.txt)|*.txt");
            // The suggested name uses the local time in yyyyMMdd_HHmmss form, so repeated saves
            // get distinct default names.
            dlg.FileName = $"{ExportBaseName}_{DateTime.Now:yyyyMMdd_HHmmss}.txt";
            if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.FileName)) return;
            try
            {
                File.WriteAllText(dlg.FileName, ReportText);
                LastExportMessage = DiagnosticText.Format("LangResDiagSaved", "已保存到 {0}", dlg.FileName);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "保存诊断报告失败");
                LastExportMessage = DiagnosticText.Format("LangResDiagSaveFailed", "保存失败: {0}", ex.Message);
            }
        }

        private DelegateCommand _exportBundleCommand;
        public DelegateCommand ExportBundleCommand => _exportBundleCommand
            ?? (_exportBundleCommand = new DelegateCommand(ExportBundle, () => HasReport).ObservesProperty(() => ReportText));

        /// <summary>
        /// 导出诊断包 (.zip): 含诊断报告 + 最近 N 个日志文件. 用户点击"链路诊断"时这是想让客户回传给开发的
        /// 最完整证据; 自包含意味着不会缺"跨进程关联"或"启动序列"这类需要日志的老问题.
        /// </summary>
        private void ExportBundle()
        {
            // Uses the same guards as SaveReport. The archive gets the report at its root and up
            // to five recent log files under a Logs folder.
            if (string.IsNullOrEmpty(ReportText)) return;
            var dlg = CrossPlatform.CurrentPlatform.CreateSaveFileDialog?.Invoke();
            if (dlg is null) return;
            dlg.Filter = DiagnosticText.Get("LangResDiagZipFilter", "压缩包 (*.zip)|*.zip");
            dlg.FileName = $"{ExportBaseName}_{DateTime.Now:yyyyMMdd_HHmmss}.zip";
            if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.FileName)) return;

            try
            {
                using (var zip = ZipFile.Open(dlg.FileName, ZipArchiveMode.Create))
                {
                    var reportEntry = zip.CreateEntry(DiagnosticText.Get("LangResDiagReportEntryName", "诊断报告") + ".txt");
                    // Disposing the writer closes the entry stream. A zip archive opened for
                    // creation allows only one open entry at a time, so this must finish before
                    // the log entries are created.
                    using (var stream = new StreamWriter(reportEntry.Open()))
                        stream.Write(ReportText);

                    int attached = 0;
                    foreach (var logFile in RecentLogFiles())
                    {
                        try
                        {
                            var entry = zip.CreateEntry("Logs/" + Path.GetFileName(logFile));
                            // FileShare.ReadWrite lets a log file still held open for writing by
                            // the logger be read.
                            using (var source = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            using (var dest = entry.Open())
                            {
                                source.CopyTo(dest);
                                // Counts only logs whose copy completed. A failure on one file is
                                // logged and the loop moves on to the next.
                                attached++;
                            }
                        }
                        catch (Exception ex)
                        {
                            Serilog.Log.Warning(ex, "打包日志 {File} 失败, 跳过", logFile);
                        }
                    }

                    // The message reports how many logs were attached, which can be fewer than
                    // five when files fail or fewer exist.
                    LastExportMessage = DiagnosticText.Format("LangResDiagExported", "已导出 {0} (含 {1} 个日志文件)", dlg.FileName, attached);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "导出诊断压缩包失败");
                LastExportMessage = DiagnosticText.Format("LangResDiagExportFailed", "导出失败: {0}", ex.Message);
            }
        }

        /// <summary>
        /// 把观察期的事件按时间先后追加到报告尾部, 让看报告的人能看到转发重传 / 超时的时间线.
        /// </summary>
        private string RenderEventTimeline()
        {
            // With no events since the observation start the report gets nothing appended.
            if (RecentEvents.Count == 0) return "";
            var sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("=========================================");
            sb.AppendLine("  " + DiagnosticText.Format("LangResDiagTimelineHeader", "观察期事件时间线 (共 {0} 条, 观察 {1})", RecentEvents.Count, ObservationDurationText));
            sb.AppendLine("=========================================");
            // Enumerable.Reverse yields a reversed sequence without changing the bound collection,
            // turning its newest-first order into oldest first.
            foreach (var ev in RecentEvents.Reverse())
            {
                // Each event takes one line with its local time and fault side. A non-blank detail
                // follows on an indented second line.
                sb.AppendLine($"{ev.TimeLocal:HH:mm:ss}  [{LinkFaultSideText.Describe(ev.Side)}] {ev.Summary}");
                if (!string.IsNullOrWhiteSpace(ev.Detail))
                    sb.AppendLine($"          {ev.Detail}");
            }
            return sb.ToString();
        }

        /// <summary>取最近修改的 N 个日志文件的完整路径, 供导出使用.</summary>
        private static IEnumerable<string> RecentLogFiles(int count = 5)
        {
            // 用 FileLoggerV2.LogDir 而非自己拼 <AppData>\Serilog: "导出诊断包"和"打开日志目录"必须指向同一处.
            try
            {
                // The newest files by last write time are chosen, up to count. ToList materializes
                // inside the try so enumeration errors are caught here and yield an empty list.
                var dir = FileLoggerV2.LogDir;
                if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
                    return Array.Empty<string>();
                return new DirectoryInfo(dir)
                    .GetFiles("*.log")
                    .OrderByDescending(v => v.LastWriteTimeUtc)
                    .Take(count)
                    .Select(v => v.FullName)
                    .ToList();
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "枚举日志文件失败");
                return Array.Empty<string>();
            }
        }

        private string lastExportMessage;
        public string LastExportMessage { get => lastExportMessage; private set { if (string.Equals(lastExportMessage, value, StringComparison.Ordinal)) return; lastExportMessage = value; OnPropertyChanged(); } }

        private DelegateCommand _openLogFolderCommand;
        public DelegateCommand OpenLogFolderCommand => _openLogFolderCommand
            ?? (_openLogFolderCommand = new DelegateCommand(OpenLogFolder));

        private static void OpenLogFolder()
        {
            try
            {
                // Launches Explorer on the log directory; any failure is only logged.
                System.Diagnostics.Process.Start("explorer.exe", FileLoggerV2.LogDir);
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "打开日志目录失败");
            }
        }

        /// <summary>
        /// Falls back to the localized "unknown" text when there is no entry assembly or version.
        /// </summary>
        private static string AppVersion => Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? DiagnosticText.Get("LangResDiagUnknown", "(未知)");

        public void Deactivate()
        {
            // Stops the periodic refresh, so the live metrics and event list stop updating until
            // Activate is called.
            _refreshTimer.Stop();
        }

        public void Activate()
        {
            // Refreshes immediately after restarting so the view does not wait a full interval for
            // fresh values.
            _refreshTimer.Start();
            RefreshLiveMetrics();
        }
    }
}
