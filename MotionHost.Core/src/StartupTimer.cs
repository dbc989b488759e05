/*
 * Buffers startup timing records in memory and appends them to StartupTiming.log under LogDir when
 * Flush runs. Mark records time since the previous mark, since type initialisation and since
 * process start. Note records only the last, and Measure marks the duration of one piece of work.
 * _enabled has three states: unset buffers without logging or writing, true also mirrors each
 * record to Serilog and lets Flush write, and false drops records and clears the buffer. Buffer
 * access goes through the Gate lock.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace MotionHost.Core
{
    /// <summary>启动阶段计时探针。</summary>
    /// <remarks>
    /// <para><b>用法</b>：在启动路径上打 <c>StartupTimer.Mark("环节名")</c>；退出前 <c>Flush()</c>。
    /// 日志写入 <see cref="LogDir"/> 下的 <c>StartupTiming.log</c>。</para>
    /// <para><b>记录格式</b>：<c>+Δms | 累计 …ms | 进程 …ms | 步骤名</c>。</para>
    /// </remarks>
    public static class StartupTimer
    {
        /// <summary>
        /// Starts when the class is initialised, so the running total counts from type
        /// initialisation, not from process start.
        /// </summary>
        private static readonly Stopwatch Sw = Stopwatch.StartNew();
        private static readonly DateTime ProcessStart = Process.GetCurrentProcess().StartTime;
        private static readonly object Gate = new object();
        private static readonly StringBuilder Pending = new StringBuilder();
        private static long _lastMs;
        private static bool _headerWritten;
        private static bool? _enabled;
        /// <summary>
        /// Past this many characters the buffer is emptied before the next record, losing unflushed
        /// records.
        /// </summary>
        private const int PendingLimitChars = 65536;

        /// <summary>
        /// 启动计时日志所在目录。
        /// </summary>
        public static string LogDir { get; set; } =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Torlalin",
                "MotionHost",
                "Logs");

        /// <summary>
        /// 是否启用计时记录；关闭时清空缓冲。
        /// </summary>
        public static bool IsEnabled
        {
            get { lock (Gate) return _enabled == true; }
            set { lock (Gate) { _enabled = value; if (!value) Pending.Clear(); } }
        }

        /// <summary>
        /// Built from LogDir on each use, so a changed LogDir applies to later flushes.
        /// </summary>
        private static string FilePath => Path.Combine(LogDir, "StartupTiming.log");

        /// <summary>打一个点。</summary>
        /// <remarks>
        /// 启用时同时写 <c>Serilog.Log</c>。
        /// </remarks>
        public static void Mark(string step)
        {
            long now, delta, sinceStart;
            bool mirrorToLog;
            lock (Gate)
            {
                if (_enabled == false) return;
                now = Sw.ElapsedMilliseconds;
                // _lastMs starts at 0, so the first delta is the full running total. Marks at 1200
                // and 1520 ms give +320 for the second.
                delta = now - _lastMs;
                _lastMs = now;
                sinceStart = (long)(DateTime.Now - ProcessStart).TotalMilliseconds;
                if (Pending.Length > PendingLimitChars) Pending.Clear();
                Pending.Append("  +").Append(delta.ToString().PadLeft(6))
                       .Append("ms | 累计 ").Append(now.ToString().PadLeft(6))
                       .Append("ms | 进程 ").Append(sinceStart.ToString().PadLeft(6))
                       .Append("ms | ").AppendLine(step);
                // Serilog is called outside the lock. While _enabled is unset, the record stays in
                // the buffer only.
                mirrorToLog = _enabled == true;
            }
            // 未明确启用前只保留在内存缓冲中
            if (!mirrorToLog) return;
            Serilog.Log.Information("[StartupTiming] +{DeltaMs}ms {Step} — 累计 {ElapsedMs}ms (自进程启动 {SinceProcessMs}ms)",
                delta, step, now, sinceStart);
        }

        /// <summary>打一个不结算时延的旁注。</summary>
        /// <remarks>
        /// 它不抬高 <c>_lastMs</c>，故下一个 <c>Mark</c> 的 Δ 照常结算旁注之前的时延。只记录「自启动起」。
        /// </remarks>
        public static void Note(string message)
        {
            long sinceStart;
            bool mirrorToLog;
            lock (Gate)
            {
                if (_enabled == false) return;
                sinceStart = (long)(DateTime.Now - ProcessStart).TotalMilliseconds;
                if (Pending.Length > PendingLimitChars) Pending.Clear();
                Pending.Append("        (旁注) | 进程 ").Append(sinceStart.ToString().PadLeft(6))
                       .Append("ms | ").AppendLine(message);
                mirrorToLog = _enabled == true;
            }
            if (!mirrorToLog) return;
            Serilog.Log.Information("[StartupTiming] (旁注) {Message} — 自进程启动 {SinceProcessMs}ms", message, sinceStart);
        }

        /// <summary>
        /// 计量一段工作的净耗时，并以 <c>Mark</c> 记录。显式关闭时只执行工作、不计量。
        /// </summary>
        public static void Measure(string step, Action action)
        {
            // Only an explicit false skips timing; unset still measures and buffers.
            if (_enabled == false) { action(); return; }
            var sw = Stopwatch.StartNew();
            try { action(); }
            finally
            {
                sw.Stop();
                // Marked in finally, so work that throws is still recorded before the exception
                // continues. The mark's delta also covers time since the previous mark, while the
                // bracket holds only this work.
                Mark(step + " [净耗时 " + sw.ElapsedMilliseconds + "ms]");
            }
        }

        public static T Measure<T>(string step, Func<T> func)
        {
            if (_enabled == false) return func();
            var sw = Stopwatch.StartNew();
            try { return func(); }
            finally
            {
                sw.Stop();
                Mark(step + " [净耗时 " + sw.ElapsedMilliseconds + "ms]");
            }
        }

        /// <summary>
        /// 把缓冲里的内容追加到日志文件。可重复调用；缓冲为空时不做任何事。
        /// </summary>
        public static void Flush()
        {
            string chunk;
            lock (Gate)
            {
                // The buffer is copied and cleared under the lock, then written outside it.
                if (Pending.Length == 0) return;
                // 未启用时保留缓冲；显式关闭时清空缓冲
                if (_enabled != true) { if (_enabled == false) Pending.Clear(); return; }
                chunk = Pending.ToString();
                Pending.Clear();
            }
            try
            {
                Directory.CreateDirectory(LogDir);
                // The first chunk of each process gets a header with session time, process id and
                // process start time.
                if (!_headerWritten)
                {
                    _headerWritten = true;   // 先置后写：失败也不重打表头
                    chunk = Environment.NewLine + "===== 新会话 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                          + "  pid=" + Environment.ProcessId
                          + "  进程启动于 " + ProcessStart.ToString("HH:mm:ss.fff") + " =====" + Environment.NewLine + chunk;
                }
                // AppendAllText creates the file if needed. A failed write loses this chunk,
                // because the buffer is already cleared.
                File.AppendAllText(FilePath, chunk);
            }
            catch
            {
                // 写盘失败时忽略
            }
        }
    }
}
