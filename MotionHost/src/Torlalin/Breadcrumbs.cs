using System.Collections.Concurrent;

namespace Torlalin;

/// <summary>
/// 崩溃面包屑: 最近 N 条关键事件的环形缓冲。
///
/// **用途**: 解决"MIDI 抛异常但实际是连带或 root cause 是别的"的诊断盲点。
/// 上报时附带最近 50 条时间线事件, 用户/AI 能直接看到"抛异常之前发生了什么"。
///
/// **设计原则**:
/// 1. **关键事件**: 只记录重要操作/状态切换 (ArtNet OK / tcode 连接 / MTC fallback / Taskkill / exit),
///    不记录高频噪声 (MIDI watchdog 监控日志、WS heartbeat)
/// 2. **ConcurrentQueue + 数量上限**: 极低开销, 非阻塞读写
/// 3. **Serilog Sink 自动集成**: 不需要每个调用点手动 Add, BreadcrumbsSink 拦截所有日志事件
/// 4. **脱敏自动调用**: Add() 时自动跑 PiiScrubber
///
/// **使用**:
/// ```csharp
/// Serilog.Log.Logger = new LoggerConfiguration()
///     .WriteTo.Sink(new BreadcrumbsSink(minLevel: LogEventLevel.Information))
///     .CreateLogger();
/// // 日志事件自动进面包屑队列, 异常上报时通过 Snapshot() 读取
/// ```
/// </summary>
public static class Breadcrumbs
{
    /// <summary>
    /// Once more than 50 entries are queued, the oldest are dropped.
    /// </summary>
    private const int Capacity = 50;
    private static readonly ConcurrentQueue<string> _buffer = new();

    /// <summary>记录一条面包屑。</summary>
    public static void Add(string message)
    {
        // Null or empty messages are ignored.
        if (string.IsNullOrEmpty(message)) return;
        var scrubbed = PiiScrubber.Scrub(message);
        var ts = DateTime.UtcNow.ToString("HH:mm:ss.fff");
        // Concurrent Adds can briefly push the count past 50, and the trim loop after the enqueue
        // brings it back. The stamps hold only the UTC time of day, so ordering comes from queue
        // position.
        _buffer.Enqueue($"{ts} {scrubbed ?? message}");
        // 保持容量: 超出则出队
        while (_buffer.Count > Capacity && _buffer.TryDequeue(out _)) { }
    }

    /// <summary>取得当前缓冲快照(按时间顺序, 最早的在前)。为空返回 null。</summary>
    public static string? Snapshot()
    {
        if (_buffer.IsEmpty) return null;
        // Enumerating a ConcurrentQueue gives a moment-in-time view, oldest first, without
        // blocking writers.
        return string.Join("\n", _buffer);
    }

    /// <summary>清空缓冲。</summary>
    public static void Clear()
    {
        while (_buffer.TryDequeue(out _)) { }
    }
}
