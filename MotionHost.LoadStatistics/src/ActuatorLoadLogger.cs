/*
 * Receives per-frame actuator data under a lock and feeds it into one ActuatorLoadRecorder per
 * session. Roughly every 6000 received frames it turns the recorder's totals into a report and
 * writes it as JSON under ReportDirectory. The report is built on the caller's thread, while the
 * file write is chained onto the previous write task so writes run in order on the thread pool.
 * EndSession does a last flush and resets, so the next frame starts a new recorder and a new file.
 */
using MotionHost.Core;
using MotionHost.Core.Enums;
using Serilog;
using ValteNo.CommonModule.Json;

namespace MotionHost.LoadStatistics;

/// <summary>
/// 挂在 <see cref="MotionBase"/> 上的电动缸负载记录器.
/// </summary>
public sealed class ActuatorLoadLogger : IActuatorLoadSink
{
    /// <summary>
    /// Called on each freshly built report to fill the device fields; AttachTo supplies one that
    /// reads the MotionBase's parameters at flush time, not at attach time.
    /// </summary>
    private readonly Action<ActuatorLoadReport> _fillDeviceInfo;

    /// <summary>6000 帧 (10 ms/帧) &#x2248; 1 分钟 flush 一次.</summary>
    private const int FlushIntervalFrames = 6000;
    private static readonly TimeSpan Retention = TimeSpan.FromDays(30);

    /// <summary>
    /// Guards the recorder, the path, the flush counter and the write chain, so that OnFrame,
    /// EndSession and WhenWritten see them consistently.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>报告目录.</summary>
    public static string? ReportDirectory { get; set; }
    /// <summary>
    /// Created by the first frame of a session and cleared by EndSession.
    /// </summary>
    private ActuatorLoadRecorder? _recorder;
    /// <summary>
    /// Set by the first flush that writes; later flushes of the same session overwrite this file.
    /// </summary>
    private string? _path;
    /// <summary>
    /// Holds ReceivedFrames at the last flush; a flush at 6000 sets it to 6000, so the next one
    /// comes at 12000.
    /// </summary>
    private long _framesAtLastFlush;
    /// <summary>串行化文件写入.</summary>
    private Task _lastWrite = Task.CompletedTask;

    public ActuatorLoadLogger(Action<ActuatorLoadReport> fillDeviceInfo) => _fillDeviceInfo = fillDeviceInfo;

    /// <summary>把负载统计挂到控制单元上; 设备信息 (IP/扭矩常数/缩放) 取自当前参数.</summary>
    public static ActuatorLoadLogger AttachTo(MotionBase motionBase)
    {
        var sink = new ActuatorLoadLogger(report =>
        {
            report.DeviceIp = motionBase.MotionBaseIP;
            report.MotorRatedTorqueNm = motionBase.MotorRatedTorque;
            report.GearRatio = motionBase.Ratio;
            report.ScrewLeadMm = motionBase.ScrewLead;
            report.MaxStrokeVelMmPerSec = motionBase.MaxStrokeVel;
        });
        motionBase.ActuatorLoadSink = sink;
        return sink;
    }

    public void OnFrame(eState state, uint sequence, ReadOnlySpan<float> torquePermille, ReadOnlySpan<float> strokeMm, float maxStrokeVel)
    {
        lock (_gate)
        {
            // The first frame after construction or EndSession starts a recorder whose start time
            // later names the file.
            _recorder ??= new ActuatorLoadRecorder(DateTime.Now);
            _recorder.OnFrame(state, sequence, torquePermille, strokeMm, maxStrokeVel);
            // Counts every received frame, loaded or not.
            if (_recorder.ReceivedFrames - _framesAtLastFlush >= FlushIntervalFrames)
                FlushLocked();
        }
    }

    public void EndSession()
    {
        lock (_gate)
        {
            // With no frames since the last reset there is nothing to flush.
            if (_recorder is null) return;
            // The final flush captures the frames since the last periodic flush.
            FlushLocked();
            _recorder = null;
            _path = null;
            _framesAtLastFlush = 0;
        }
    }

    /// <summary>同步生成报告并填入设备信息, 文件 IO 异步执行(控制周期不被阻塞).</summary>
    private void FlushLocked()
    {
        var r = _recorder!;
        // Moved forward before the loaded-data check, so a session with no loaded frames does not
        // retry the build on every frame.
        _framesAtLastFlush = r.ReceivedFrames;
        if (!r.HasLoadedData) return;

        // Built under the lock, so the write below only serializes this snapshot and never touches
        // the live recorder.
        var report = r.BuildReport(DateTime.Now);
        _fillDeviceInfo(report);

        var isFirstWrite = _path is null;
        // ReportDirectory must be set before the first write. Colons in the device IP (e.g.
        // "host:port") become underscores, and the session start is appended in a form that
        // ActuatorLoadReportStore.Parse splits back apart.
        _path ??= Path.Combine(ReportDirectory!, $"Load_{report.DeviceIp.Replace(':', '_')}_{r.SessionStart:yyyyMMdd_HHmmss}.json");
        var path = _path;
        var dir = ReportDirectory!;
        // Chaining onto the previous write keeps the files in flush order. The continuation runs
        // whatever the earlier write's outcome was.
        _lastWrite = _lastWrite.ContinueWith(_ =>
        {
            try
            {
                Directory.CreateDirectory(dir);
                // 老化清理只在会话第一次写报告时做.
                if (isFirstWrite) DeleteExpiredReports(dir);
                // The report goes to a temporary file first and is then swapped in, so a write
                // that fails partway does not replace the existing report.
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, report.ToJson());
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            catch (Exception ex)
            {
                // Failures are only logged, so the chain keeps going and later flushes still
                // write.
                Log.Warning(ex, "写电动缸负载统计报告失败: {Path}", path);
            }
        }, TaskScheduler.Default);
    }

    /// <summary>等待所有已入队的报告写入完成.</summary>
    internal Task WhenWritten()
    {
        // Returns the current tail of the chain; writes queued after this call are not covered.
        lock (_gate) return _lastWrite;
    }

    private static void DeleteExpiredReports(string dir)
    {
        // Age is judged by last write time; an active session's file is rewritten on each flush.
        var cutoff = DateTime.Now - Retention;
        foreach (var f in Directory.EnumerateFiles(dir, "Load_*.json"))
            if (File.GetLastWriteTime(f) < cutoff) File.Delete(f);
    }
}
