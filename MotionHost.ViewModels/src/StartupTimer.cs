/*
 * Records startup milestones as formatted lines in memory and appends them to a log file when
 * Flush is called. Because the switch may be unknown when the first milestones arrive, it has
 * three states: null buffers lines until a later Flush decides, true buffers them and also logs
 * each one through Serilog at once, false drops everything. One lock guards the buffer and
 * counters, while the file write and the Serilog call happen outside it. Once the buffer exceeds a
 * fixed size it is emptied and starts over.
 */
using System.Diagnostics;
using System.Text;
using Serilog;

namespace MotionHost.ViewModels;

/// <summary>
/// 启动各阶段计时。各阶段的行先攒在内存里, 由 <see cref="Flush"/> 一次性追加到 StartupTiming.log;
/// 开关打开时同时写入 Serilog。
///
/// 行形如 `  +    95ms | 累计    605ms | 进程    652ms | MainView 解析完成`;
/// `Note(message)` 不计时, 只打一段旁注。
/// </summary>
public static class StartupTimer
{
    public static string LogDir { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Torlalin", "MotionHost", "Logs");

    private static string FilePath => Path.Combine(LogDir, "StartupTiming.log");

    /// <summary>
    /// Starts when the type's static fields are initialized, so the cumulative column counts from
    /// then, while the process column counts from the OS process start.
    /// </summary>
    private static readonly Stopwatch Sw = Stopwatch.StartNew();
    // 进程真正启动的时刻
    private static readonly DateTime ProcessStart = Process.GetCurrentProcess().StartTime;
    private static readonly object Gate = new();

    // 攒行的 StringBuilder(已经带换行的整块文本)。
    private static readonly StringBuilder Pending = new();

    // null = 尚未从配置读到: 这段时间的 Mark 先攒着, Flush 时再判。
    private static bool? _enabled;

    /// <summary>
    /// Elapsed time at the previous Mark; the first Mark's delta therefore equals its full total.
    /// </summary>
    private static long _lastMs;
    /// <summary>
    /// Set by the first Flush that reaches the file stage, so later batches get no session header.
    /// </summary>
    private static bool _headerWritten;

    // 攒的字符数上限, 超过即清空重新攒。
    private const int PendingLimitChars = 65536;

    /// <summary>启动计时开关。关掉时丢弃已攒的行。</summary>
    public static bool IsEnabled
    {
        // An unknown state reads as false; setting false also drops buffered lines, so a later
        // Flush writes nothing.
        get { lock (Gate) return _enabled ?? false; }
        set
        {
            lock (Gate)
            {
                _enabled = value;
                if (!value) Pending.Clear();
            }
        }
    }

    /// <summary>记一个启动阶段。开关打开时同时记入 Serilog。</summary>
    public static void Mark(string step)
    {
        long totalMs, deltaMs, sinceProcessMs; bool logNow;
        lock (Gate)
        {
            // 只有明确停用才短路; 尚未读到配置时先攒着, 由 Flush 再判。
            if (_enabled == false) return;
            totalMs = Sw.ElapsedMilliseconds;
            deltaMs = totalMs - _lastMs; _lastMs = totalMs;
            sinceProcessMs = (long)(DateTime.Now - ProcessStart).TotalMilliseconds;
            // Past the limit the whole buffer is dropped, not trimmed, so all older lines are lost
            // and this line starts a fresh buffer.
            if (Pending.Length > PendingLimitChars) Pending.Clear();
            // Example: a previous Mark at 510 ms and a total of 605 ms give a delta of 95, printed
            // right-aligned in six characters like the other two numbers.
            Pending.Append("  +").Append(deltaMs.ToString().PadLeft(6)).Append("ms")
                .Append(" | 累计 ").Append(totalMs.ToString().PadLeft(6)).Append("ms")
                .Append(" | 进程 ").Append(sinceProcessMs.ToString().PadLeft(6)).Append("ms")
                .Append(" | ").Append(step).AppendLine();
            // Taken under the lock so the Serilog call outside it follows the state seen when the
            // line was buffered; in the unknown state nothing is logged now.
            logNow = _enabled == true;
        }
        if (!logNow) return;
        Log.Information("[StartupTiming] +{DeltaMs}ms {Step} — 累计 {ElapsedMs}ms (自进程启动 {SinceProcessMs}ms)",
            deltaMs, step, totalMs, sinceProcessMs);
    }

    /// <summary>不计时的旁注, 与 <see cref="Mark"/> 一样攒进内存。</summary>
    public static void Note(string message)
    {
        long sinceProcessMs; bool logNow;
        lock (Gate)
        {
            if (_enabled == false) return;
            sinceProcessMs = (long)(DateTime.Now - ProcessStart).TotalMilliseconds;
            if (Pending.Length > PendingLimitChars) Pending.Clear();
            Pending.Append("        (旁注) | 进程 ").Append(sinceProcessMs.ToString().PadLeft(6)).Append("ms")
                .Append(" | ").Append(message).AppendLine();
            logNow = _enabled == true;
        }
        if (!logNow) return; // 与 Mark 对称
        Log.Information("[StartupTiming] (旁注) {Message} — 自进程启动 {SinceProcessMs}ms", message, sinceProcessMs);
    }

    /// <summary>执行 <paramref name="action"/> 一次, 未停用时记「<paramref name="step"/> [净耗时 xxx ms]」一行。</summary>
    public static void Measure(string step, Action action)
    {
        // When the switch is off the action runs once untimed; in the unknown state it is still
        // timed, because Flush may later keep the line.
        if (_enabled == false) { action(); return; } // 停用则无开销, 执行一次即可
        var sw = Stopwatch.StartNew();
        try { action(); }
        finally
        {
            sw.Stop();
            // In finally so a throwing action is still recorded before the exception propagates;
            // the text carries the action's own time, separate from the Mark delta.
            Mark($"{step} [净耗时 {sw.ElapsedMilliseconds}ms]");
        }
    }

    public static T Measure<T>(string step, Func<T> func)
    {
        if (_enabled == false) return func(); // 停用则无开销, 执行一次即可
        var sw = Stopwatch.StartNew();
        try { return func(); }
        finally
        {
            sw.Stop();
            Mark($"{step} [净耗时 {sw.ElapsedMilliseconds}ms]");
        }
    }

    /// <summary>把攒下的行追加到日志文件。尚未读到配置时行继续留着; 明确停用时丢弃。
    /// 本进程第一次落盘时先写一行会话头。</summary>
    public static void Flush()
    {
        string batch;
        lock (Gate)
        {
            if (Pending.Length == 0) return;
            // Unknown state: lines stay buffered for a later Flush; disabled: they are discarded.
            if (_enabled != true)
            {
                if (_enabled == false) Pending.Clear();
                return;
            }
            batch = Pending.ToString();
            Pending.Clear();
        }
        try
        {
            Directory.CreateDirectory(LogDir); // AppendAllText 只建文件不建目录
            if (!_headerWritten)
            {
                _headerWritten = true;
                batch = $"{Environment.NewLine}===== 新会话 {DateTime.Now:yyyy-MM-dd HH:mm:ss}  pid={Environment.ProcessId}  " +
                        $"进程启动于 {ProcessStart:HH:mm:ss.fff} ====={Environment.NewLine}" + batch;
            }
            // Any error from the directory or file write is swallowed; the batch has already left
            // the buffer, so it is lost.
            File.AppendAllText(FilePath, batch);
        }
        catch
        {
            // 落盘失败不影响启动
        }
    }
}
