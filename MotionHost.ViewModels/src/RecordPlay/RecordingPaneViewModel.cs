/*
 * Drives the recording panel on top of PoseRecordingService. IsRecording maps the UI toggle to
 * Start and Stop. Service, motion base and turntable events are turned into property notifications
 * on the UI thread through Invoke. RecordedFiles mirrors the CSV files in the output directory,
 * newest first: it is rebuilt from disk after a stop and gets the new file inserted at the top on
 * a start. Elapsed and recorded times assume one row per 10 ms. Commands let the user pick and
 * save the output folder and open it or a file in Explorer.
 */
using MotionHost.ViewModels.CrossPlatform;
using MotionHost.Core;
using MotionHost.Devices;
using MotionHost.ViewModels.Settings;
using Prism.Commands;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace MotionHost.ViewModels.RecordPlay;

public class RecordingPaneViewModel : ViewModelBase
{
    /// <summary>
    /// Allowed gap, in seconds, between wall-clock time and row-derived time before HasFrameGap
    /// reports a loss.
    /// </summary>
    private const double FrameGapWarnSeconds = 1.0;
    public PoseRecordingService                      Service { get; }
    public ObservableCollection<FileListItem>        RecordedFiles { get; } = [];
    public MotionBase                                MotionBase { get; }

    public RecordingPaneViewModel(PoseRecordingService service, MotionBase motionBase)
    {
        Service                      = service;
        MotionBase                   = motionBase;
        Service.Attach(motionBase);
        Service.RecordingChanged     += Service_RecordingChanged;
        MotionBase.PropertyChanged   += MotionBase_PropertyChanged;
        Service.Turntable.PropertyChanged += Turntable_PropertyChanged;
        // Snapshot of the service's directory; it is refreshed only after the user picks a new
        // folder.
        OutputDirectory              = Service.OutputDirectory;
        ReloadRecordedFiles();
    }

    /// <summary>
    /// Stricter than the service's CanRecord: it also blocks while the platform is in maintenance.
    /// </summary>
    public bool CanRecord => MotionBase is { IsConnected: true, IsInMaintenance: false } && !IsTurntableNotConnected;

    /// <summary>
    /// 转台已启用但未连接：据此禁用开始录制按钮并给出提示
    /// </summary>
    public bool IsTurntableNotConnected => Service.Turntable is { IsEnable: true, IsConnected: false };

    private void Turntable_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not (nameof(TurntableClient.IsEnable) or nameof(TurntableClient.IsConnected))) return;
        Invoke(() =>
        {
            OnPropertyChanged(nameof(IsTurntableNotConnected));
            OnPropertyChanged(nameof(CanRecord));
        });
    }
    private void MotionBase_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these two property names trigger a re-evaluation; IsInMaintenance itself is read
        // fresh inside the callback.
        if (e.PropertyName is not (nameof(MotionBase.IsConnected) or nameof(MotionBase.StatusWord))) return;
        Invoke(() =>
        {
            // 运动平台进入维护状态时强制结束录制
            if (MotionBase.IsInMaintenance && IsRecording)
            {
                // Goes through the setter, so Service.Stop runs and its RecordingChanged refreshes
                // the file list.
                IsRecording = false;
            }
            OnPropertyChanged(nameof(CanRecord));
        });
    }

    public bool IsRecording
    {
        get => Service.IsRecording;
        set
        {
            // The notification below fires even without a change or after a failed Start, so a
            // bound toggle snaps back to the service's real state.
            if (value != Service.IsRecording)
            {
                if (value) Service.Start();
                else Service.Stop();
            }
            OnPropertyChanged(nameof(IsRecording));
        }
    }

    private void Service_RecordingChanged(object? sender, EventArgs e)
    {
        Invoke(() =>
        {
            OnPropertyChanged(nameof(IsRecording));
            RefreshLowFrequencyState();
            // After a stop the finished file is on disk, so a full rescan is used; on start only
            // the new file is added, without a disk scan.
            if (!Service.IsRecording)
            {
                ReloadRecordedFiles();
            }
            else
            {
                InsertCurrentFileAtTop();
            }
        });
    }

    public int RowCount        => Service.RowCount;
    /// <summary>
    /// Rows are taken as 10 ms apart; for example, 6000 rows give 60000 ms, shown as 00:01:00.000.
    /// </summary>
    public string RecordingTimeText => TimeSpan.FromMilliseconds(RowCount * 10d).ToString(@"hh\:mm\:ss\.fff");
    /// <summary>
    /// While recording this uses wall-clock time since StartedAt; once stopped it falls back to the
    /// row-based time.
    /// </summary>
    public string ElapsedTimeText => (
        Service.IsRecording ? DateTime.Now - Service.StartedAt : TimeSpan.FromMilliseconds(RowCount * 10d)
    ).ToString(@"hh\:mm\:ss\.fff");

    /// <summary>
    /// 录制中实际用时与按行数推算的时间不一致：采样丢失；停止后不再告警
    /// </summary>
    public bool HasFrameGap
    {
        get
        {
            if (!Service.IsRecording) return false;
            var recorded = TimeSpan.FromMilliseconds(RowCount * 10d);
            // Example: after 30 s of wall time, 2900 rows mean 29 s recorded, a 1 s gap and no
            // warning; 2800 rows give 2 s and trip it.
            return Math.Abs((DateTime.Now - Service.StartedAt - recorded).TotalSeconds) > FrameGapWarnSeconds;
        }
    }

    private string _currentFileName = string.Empty;

    public string CurrentFileName
    {
        get => _currentFileName;
        private set
        {
            if (string.Equals(_currentFileName, value, StringComparison.Ordinal)) return;
            _currentFileName = value;
            OnPropertyChanged(nameof(CurrentFileName));
        }
    }
    /// <summary>
    /// 在 UI 线程批量刷新低频绑定属性
    /// </summary>
    private void RefreshLowFrequencyState()
    {
        Invoke(() =>
        {
            // Shows only the file name, and an empty string before the first recording.
            CurrentFileName = string.IsNullOrEmpty(Service.CurrentFile) ? string.Empty : Path.GetFileName(Service.CurrentFile);
            OnPropertyChanged(nameof(CanRecord));
        });
    }
    private string             _outputDirectory = string.Empty;
    public string              OutputDirectory        
    {
        get => _outputDirectory;
        private set
        {
            if (string.Equals(_outputDirectory, value, StringComparison.Ordinal)) return;
            SetField(ref _outputDirectory, value);
            OnPropertyChanged(nameof(OutputDirectory));
        }
    }

    private DelegateCommand? _browseOutputDirectoryCommand;
    public DelegateCommand BrowseOutputDirectoryCommand =>
        _browseOutputDirectoryCommand ??= new(BrowseOutputDirectory);

    private void BrowseOutputDirectory()
    {
        // Platforms without a folder-dialog factory leave the command doing nothing.
        var dialog = CurrentPlatform.CreateOpenFolderDialog?.Invoke();
        if (dialog is null) return;
        dialog.Multiselect = false;
        dialog.InitialDirectory = Service.OutputDirectory;
        // A cancelled dialog or a blank folder leaves the saved setting untouched.
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.FolderName)) return;

        MainSettings.Default.RecordingDirectory = dialog.FolderName;
        MainSettings.Default.Save();
        // Reread through the service so its fallback rule for blank settings still applies.
        OutputDirectory = Service.OutputDirectory;
        ReloadRecordedFiles();
    }

    private DelegateCommand? _openOutputFolderCommand;
    public DelegateCommand OpenOutputFolderCommand => _openOutputFolderCommand ??= new(OpenOutputFolder);

    private void OpenOutputFolder()
    {
        var outputDirectory = Service.OutputDirectory;
        if (!Directory.Exists(outputDirectory))
        {
            // Created first so Explorer is always handed an existing folder.
            Directory.CreateDirectory(outputDirectory);
        }
        Process.Start("explorer.exe", outputDirectory);
    }

    private FileListItem? selectedRecordedFile;
    public FileListItem? SelectedRecordedFile
    {
        get => selectedRecordedFile;
        set
        {
            if (Equals(selectedRecordedFile, value)) return;
            selectedRecordedFile = value;
            OnPropertyChanged(nameof(SelectedRecordedFile));
        }
    }

    private DelegateCommand? _refreshRecordedFilesCommand;
    public DelegateCommand RefreshRecordedFilesCommand => _refreshRecordedFilesCommand ??= new(ReloadRecordedFiles);

    private DelegateCommand<FileListItem>? _revealFileCommand;
    public DelegateCommand<FileListItem> RevealFileCommand =>
        _revealFileCommand ??= new(RevealFile);

    private void RevealFile(FileListItem? item)
    {
        // A null item or a file deleted since listing falls back to opening the whole folder.
        if (item is null || !File.Exists(item.FullName))
        {
            OpenOutputFolder();
            return;
        }

        // The /select, switch with the quoted path makes Explorer open the folder with that file
        // highlighted.
        Process.Start("explorer.exe", "/select,\"" + item.FullName + "\"");
    }

    private void ReloadRecordedFiles()
    {
        // The disk scan runs on the calling thread; only the collection edits are marshalled.
        var directory = new DirectoryInfo(Service.OutputDirectory);
        if (!directory.Exists) directory.Create();
        var filesOnDisk = directory.EnumerateFiles().Where(v => string.Equals(v.Extension, ".csv", StringComparison.OrdinalIgnoreCase))
                                    .OrderByDescending(v => v.LastWriteTime)
                                    .ToList();
        // 刷新可能从后台线程触发，集合操作需切回 UI 线程
        Invoke(() =>
        {
            // Walks backwards so RemoveAt does not shift entries not yet checked. The name match
            // here is case-sensitive, unlike the add check below.
            for (var i = RecordedFiles.Count - 1; i >= 0; i--)
            {
                if (!filesOnDisk.Exists(v => v.Name == RecordedFiles[i].FileName))
                    RecordedFiles.RemoveAt(i);
            }
            for (var i = 0; i < filesOnDisk.Count; i++)
            {
                var fileInfo = filesOnDisk[i];
                if (RecordedFiles.Any(v => v.FileName.Equals(fileInfo.Name, StringComparison.OrdinalIgnoreCase))) continue;
                // Inserting at index i, capped to the list size, keeps new entries in newest-first
                // order; for example, with [B] listed and disk order [A, B], A goes to index 0.
                RecordedFiles.Insert(Math.Min(i, RecordedFiles.Count), new()
                {
                    FileName = fileInfo.Name,
                    FullName = fileInfo.FullName,
                });
            }
        });
    }

    private void InsertCurrentFileAtTop()
    {
        // Returns early when no recording has started yet; a name already listed is not
        // duplicated.
        if (string.IsNullOrEmpty(Service.CurrentFile)) return;
        var name = Path.GetFileName(Service.CurrentFile);
        if (RecordedFiles.Any(v => v.FileName.Equals(name, StringComparison.OrdinalIgnoreCase))) return;
        RecordedFiles.Insert(0, new()
        {
            FileName = name,
            FullName = Service.CurrentFile
        });
    }

    private static void Invoke(Action action)
    {
        // With a dispatcher the action is queued and may run after this returns; without one it
        // runs inline on the caller's thread.
        if (CurrentPlatform.UIDispatcherInvokeAsync is not null)
        {
            CurrentPlatform.UIDispatcherInvokeAsync(action);
        }
        else
        {
            action();
        }
    }
}
