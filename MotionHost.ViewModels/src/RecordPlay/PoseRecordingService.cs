/*
 * Writes the six platform DOF values, plus the turntable angle when the turntable is enabled, as
 * rows of a timestamped CSV file. Attach subscribes to the motion base's M2HReceived event, and
 * each tick appends one row while recording is on. Start and Stop create and dispose the writer
 * under _sync, and the tick handler writes under the same lock, so a row never lands on a disposed
 * writer. RecordingChanged is raised outside the lock after a start attempt or a stop.
 */
using MotionHost.Core;
using MotionHost.Devices;
using MotionHost.ViewModels.Settings;
using Serilog;
using System.Threading;

namespace MotionHost.ViewModels.RecordPlay;

/// <summary>
/// 六自由度姿态记录服务
/// </summary>
public class PoseRecordingService
{
    private const int DofCount = 6; // Roll, Pitch, Yaw, Surge, Sway, Heave
    private readonly TurntableClient _turntable;
    /// <summary>
    /// Fixed at Start to 6 or 7 and used to slice both the header and every row, so a file keeps
    /// one column count even if the turntable is toggled mid-recording.
    /// </summary>
    private int _columnCount = DofCount;
        
    /// <summary>
    /// 转台客户端（可供界面绑定实时角度）
    /// </summary>
    public TurntableClient Turntable => _turntable;

    private readonly Lock _sync = new();

    private CsvWriter? _csvWriter;
    private MotionBase? _motionBase;
    /// <summary>
    /// Volatile so the tick handler, which may run on another thread, can read it without the lock
    /// as a cheap early exit.
    /// </summary>
    private volatile bool _isRecording;
    private int _rowCount;

    /// <summary>
    /// 当前录制的文件路径。停止后保留，直至下一次开始录制
    /// </summary>
    public string CurrentFile { get; private set; } = string.Empty;

    public PoseRecordingService(TurntableClient? turntable = null)
    {
        _turntable = turntable ?? TurntableClient.Default;
    }

    /// <summary>
    /// 绑定运动平台
    /// </summary>
    public void Attach(MotionBase? motionBase)
    {
        // Re-attaching the same instance is a no-op, which avoids a double subscription; a
        // different instance first loses its handler from the old base.
        if (ReferenceEquals(_motionBase, motionBase)) return;
        if (_motionBase is not null) _motionBase.M2HReceived -= OnMotionBaseTick;
        _motionBase = motionBase;
        if (_motionBase is not null) _motionBase.M2HReceived += OnMotionBaseTick;
    }

    public bool IsRecording => _isRecording;

    /// <summary>
    /// 当前已记录的数据行数
    /// </summary>
    public int RowCount => Volatile.Read(ref _rowCount);

    public DateTime StartedAt { get; private set; }

    /// <summary>
    /// 录制文件输出目录，默认 脚本根目录\pose；可在设置中自定义
    /// </summary>
    public string OutputDirectory
    {
        get
        {
            var customizedDirectory = MainSettings.Default.RecordingDirectory;
            // A null, empty or whitespace setting falls back to the pose script directory.
            return !string.IsNullOrWhiteSpace(customizedDirectory) ? customizedDirectory : ScriptDirectories.Pose;
        }
    }

    /// <summary>
    /// 是否可以开始录制：运动平台已连接，且已启用转台时转台已就绪
    /// </summary>
    public bool CanRecord => _motionBase is { IsConnected: true } && (!_turntable.IsEnable || _turntable.IsConnected);

    public event EventHandler? RecordingChanged;

    public void Start()
    {
        lock (_sync)
        {
            // A second Start while recording returns before the event is raised, so listeners see
            // no change.
            if (_isRecording) return;
            try
            {
                var directory = new DirectoryInfo(OutputDirectory);
                if (!directory.Exists) directory.Create();
                var fileName = MakeUniqueFileName(directory.FullName);
                _csvWriter?.Dispose();
                _csvWriter = new CsvWriter(fileName);
                string[] columnTitles = ["Roll", "Pitch", "Yaw", "Surge", "Sway", "Heave", "Turntable"];
                // Example: with the turntable enabled the count is 7 and the header includes
                // "Turntable"; otherwise the slice stops at "Heave".
                _columnCount = _turntable.IsEnable ? 7 : 6;
                _csvWriter.LogData([.. columnTitles[.._columnCount]]);
                CurrentFile = fileName;
                StartedAt = DateTime.Now;
                Volatile.Write(ref _rowCount, 0);
                _isRecording = true;
                Log.Information("[Recording] 开始录制 {File}", fileName);
            }
            catch (Exception ex)
            {
                // Any failure, such as directory creation or file open, leaves no writer and not
                // recording; RecordingChanged is still raised below so the UI rereads the false
                // state.
                _csvWriter?.Dispose();
                _csvWriter = null;
                _isRecording = false;
                Log.Error(ex, "[Recording] 开始录制失败");
            }
        }
        // Invoked outside the lock so handlers that read IsRecording or RowCount, or call back
        // into the service, never run while holding _sync.
        RecordingChanged?.Invoke(this, EventArgs.Empty);
    }

    private static string MakeUniqueFileName(string directory)
    {
        var timestamp = $"{DateTime.Now:yyyyMMdd_HHmmss}";
        var path      = Path.Combine(directory, timestamp + ".csv");
        // Tries name.csv, then name_1.csv and so on while the path exists; the loop stops at _999
        // and returns that path whatever its state.
        for (var i = 1; File.Exists(path) && i < 1000; i++)
        {
            path = Path.Combine(directory, $"{timestamp}_{i}.csv");
        }
        return path;
    }

    public void Stop()
    {
        lock (_sync)
        {
            // Returns only when both the flag and the writer are clear, so a writer left over
            // without the flag is still disposed and the event still fires.
            if (!_isRecording && _csvWriter is null) return;
            _isRecording = false;
            _csvWriter?.Dispose();
            _csvWriter = null;
            Log.Information("[Recording] 停止录制 {File}, 共 {Rows} 行", CurrentFile, RowCount);
        }
        RecordingChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnMotionBaseTick(object? sender, EventArgs e)
    {
        // Unlocked fast path; the writer is rechecked under the lock because Stop can run in
        // between.
        if (!_isRecording) return;
        // Local copy, so an Attach that swaps or clears the field mid-tick cannot null it under
        // this read.
        MotionBase? motionBase = _motionBase;
        if (motionBase is null) return;

        // Seven floats on the stack avoid a heap allocation each tick; the turntable slot is
        // always filled and then dropped by the slice when only 6 columns are in use.
        Span<float> data = stackalloc float[DofCount + 1]; // Roll, Pitch, Yaw, Surge, Sway, Heave, Turntable

        for (var i = 0; i < DofCount; i++)
        {
            data[i] = motionBase.DOFs[i].ActualValue;
        }
        data[DofCount] = _turntable.Angle; // 转台角度
        using (_sync.EnterScope())
        {
            if (_csvWriter is null || _csvWriter.IsDisposed) return;
            _csvWriter.LogData(data[.._columnCount]);
            // Length includes the header row; for example, 101 written lines give RowCount 100.
            Volatile.Write(ref _rowCount, _csvWriter.Length - 1); // 减去表头
        }
    }
    /// <summary>
    /// Shared instance built on TurntableClient.Default.
    /// </summary>
    public static PoseRecordingService   Default { get; } = new();
}
