/*
 * Records startup milestones. Mark stores the time since the previous mark, since this class was
 * first used, and since the process started. Note stores a side remark without advancing the step
 * timer, and Measure wraps a call and marks its own duration. Lines collect in a memory buffer
 * under one lock, and Flush appends them to a log file. The switch has three states: unset buffers
 * silently, true also logs and lets Flush write, and false stops recording and discards the
 * buffer.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using Serilog;

namespace MotionHost.AppServices;

/// <summary>
/// 启动耗时记录——在关键阶段之间打点,记下每一步的增量耗时、累计耗时和自进程启动以来的耗时。
/// 记录先缓冲在内存里,由 <see cref="Flush"/> 一次写入
/// <c>%APPDATA%\Torlalin\MotionHost\Logs\StartupTiming.log</c>;开关打开时同时写一条 Serilog 日志。
/// </summary>
public static class StartupTimer
{
    /// <summary>
    /// Started when the class is first initialized, so "total" counts from the first use of
    /// StartupTimer, not from process start.
    /// </summary>
    private static readonly Stopwatch Sw = Stopwatch.StartNew();

    /// <summary>进程启动时刻。</summary>
    private static readonly DateTime ProcessStart = Process.GetCurrentProcess().StartTime;

    private static readonly object Gate = new();
    private static readonly StringBuilder Pending = new();
    private static long _lastMs;
    private static bool _headerWritten;

    private static bool? _enabled; // null = 尚未设定:照常缓冲,但不写日志、不落盘

    // 缓冲上限;超出时清空缓冲,免得长期不落盘时无限增长。
    private const int PendingLimitChars = 64 * 1024;

    /// <summary>计时开关。关掉时不再打点,并丢弃尚未落盘的缓冲。</summary>
    public static bool IsEnabled
    {
        get
        {
            // Unset reads as false here, even though marks are still being buffered in that state.
            lock (Gate) return _enabled ?? false;
        }
        set
        {
            lock (Gate)
            {
                _enabled = value;
                if (!value) Pending.Clear(); // 收工后残留的旁注不必再落盘
            }
        }
    }

    /// <summary>在关键阶段之间打一下。<paramref name="step"/> 随手写，读日志一眼能懂。</summary>
    public static void Mark(string step)
    {
        long total, delta, sinceProcess;
        bool enabled;
        lock (Gate)
        {
            // Only an explicit false stops recording. While the switch is null, lines are still
            // buffered, so early marks survive until the switch is set.
            if (_enabled == false) return;
            total = Sw.ElapsedMilliseconds;
            // For example, marks at stopwatch times of 120 ms and then 450 ms give delta 330 and
            // total 450.
            delta = total - _lastMs;
            _lastMs = total;
            sinceProcess = (long)(DateTime.Now - ProcessStart).TotalMilliseconds;
            // Over the limit, the whole buffer is dropped rather than trimmed, and then this line
            // is appended.
            if (Pending.Length > PendingLimitChars) Pending.Clear();
            Pending.AppendLine($"  +{delta,6}ms | 累计 {total,6}ms | 进程 {sinceProcess,6}ms | {step}");
            enabled = _enabled ?? false;
        }
        // Logging runs outside the lock, and only when the switch was true at the moment of this
        // mark.
        if (!enabled) return;
        Log.Information("[StartupTiming] +{DeltaMs}ms {Step} — 累计 {ElapsedMs}ms (自进程启动 {SinceProcessMs}ms)",
            delta, step, total, sinceProcess);
    }

    /// <summary>
    /// 记一条与耗时无关的旁注(例如计数)。它不属于 <see cref="Mark"/> 的步骤序列,
    /// 不影响累计/增量口径;同样受开关门控。
    /// </summary>
    public static void Note(string message)
    {
        long sinceProcess;
        bool enabled;
        lock (Gate)
        {
            if (_enabled == false) return;
            sinceProcess = (long)(DateTime.Now - ProcessStart).TotalMilliseconds;
            if (Pending.Length > PendingLimitChars) Pending.Clear();
            Pending.AppendLine($"        (旁注) | 进程 {sinceProcess,6}ms | {message}");
            enabled = _enabled ?? false;
        }
        if (!enabled) return;
        Log.Information("[StartupTiming] (旁注) {Message} — 自进程启动 {SinceProcessMs}ms", message, sinceProcess);
    }

    /// <summary>给一个动作报净耗时——读日志时一眼分出"这一步自己花了多久"和"累计"。</summary>
    public static void Measure(string step, Action action) =>
        Measure(step, () => { action(); return 0; });

    /// <summary>函数式版本：包住会返回值的调用。</summary>
    public static T Measure<T>(string step, Func<T> func)
    {
        // The field is read here without the lock. While it is unset, the call is still timed and
        // marked.
        if (_enabled == false) return func(); // 收工后透传，不计时。
        var sw = Stopwatch.StartNew();
        try
        {
            return func();
        }
        finally
        {
            sw.Stop();
            // The mark sits in finally, so a call that throws still records its duration before
            // the exception propagates.
            Mark($"{step} [净耗时 {sw.ElapsedMilliseconds}ms]");
        }
    }

    private static string FilePath => Path.Combine(LogDir, "StartupTiming.log");

    /// <summary>落盘目录。</summary>
    public static string LogDir { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Torlalin", "MotionHost", "Logs");

    /// <summary>
    /// 把缓冲写入日志文件。仅在开关打开时落盘;出错就吞掉,别为了计时去干涉启动。
    /// 目录不存在时顺带建上。
    /// </summary>
    public static void Flush()
    {
        string blob;
        lock (Gate)
        {
            if (Pending.Length == 0) return;
            // While the switch is still unset, the buffer is kept, so a Flush after it is turned
            // on can still write the early lines.
            if (_enabled != true)
            {
                if (_enabled == false) Pending.Clear(); // 收工后不落盘、不留底
                return;
            }
            blob = Pending.ToString();
            Pending.Clear();
        }
        try
        {
            Directory.CreateDirectory(LogDir);
            // The session header is added in front of only the first batch that this process
            // writes.
            if (!_headerWritten)
            {
                _headerWritten = true; // 首次落盘时写会话头
                blob = $"{Environment.NewLine}===== 新会话 {DateTime.Now:yyyy-MM-dd HH:mm:ss}  pid={Environment.ProcessId}  " +
                       $"进程启动于 {ProcessStart:HH:mm:ss.fff} ====={Environment.NewLine}" + blob;
            }
            // Lines are appended, so the file collects one session block per process run.
            File.AppendAllText(FilePath, blob);
        }
        // 计时记录写失败不应影响启动。
        catch
        {
        }
    }
}
