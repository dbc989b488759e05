using Serilog.Core;
using Serilog.Events;

namespace Torlalin;

/// <summary>
/// Serilog Sink: 拦截所有日志事件, 过滤后写入 Breadcrumbs 环形缓冲。
///
/// **设计原则**:
/// 1. 自动化: 挂在 Logger pipeline 上, 不需要每个调用点手动调用 Breadcrumbs.Add()
/// 2. 低噪声: 按 Level 过滤 (默认 ≥ Information), 不收 Debug/Verbose
/// 3. 模板排除: 预先排除已知噪声模板 (如 [MIDI] watchdog, M2HReceived, [T-Code FPS])
/// 4. 线程安全: 复用 Breadcrumbs.Add() 的 ConcurrentQueue, sink 本身无状态
///
/// **用法**:
/// ```csharp
/// Log.Logger = new LoggerConfiguration()
///     .WriteTo.File(...)
///     .WriteTo.Sink(new BreadcrumbsSink(minLevel: LogEventLevel.Information))
///     .CreateLogger();
/// ```
/// </summary>
public sealed class BreadcrumbsSink(
    LogEventLevel minLevel = LogEventLevel.Information,
    string[]? excludePatterns = null,
    IFormatProvider? formatProvider = null) : ILogEventSink
{
    /// <summary>
    /// Events below this level are dropped before any other work.
    /// </summary>
    private readonly LogEventLevel _minLevel = minLevel;
    /// <summary>
    /// A supplied list replaces the defaults rather than adding to them.
    /// </summary>
    private readonly string[] _excludePatterns = excludePatterns ?? DefaultExcludePatterns;
    private readonly IFormatProvider? _formatProvider = formatProvider;

    public void Emit(LogEvent logEvent)
    {
        // Level 过滤
        if (logEvent.Level < _minLevel) return;

        // 模板里含排除关键字则跳过 (高频模板, 如 watchdog/heartbeat 不收)
        var template = logEvent.MessageTemplate.Text;
        // Matching uses the template text, not the rendered message, so a property value
        // containing a pattern does not exclude the event. Case is ignored, so short defaults such
        // as "FPS" drop any template containing those letters.
        for (var i = 0; i < _excludePatterns.Length; i++)
        {
            if (template.Contains(_excludePatterns[i], StringComparison.OrdinalIgnoreCase))
                return;
        }

        // 渲染消息
        var msg = logEvent.RenderMessage(_formatProvider);

        // Level 单字符映射
        var level = logEvent.Level switch
        {
            LogEventLevel.Verbose => "V",
            LogEventLevel.Debug => "D",
            LogEventLevel.Information => "I",
            LogEventLevel.Warning => "W",
            LogEventLevel.Error => "E",
            LogEventLevel.Fatal => "F",
            _ => "?"
        };

        // Breadcrumbs.Add scrubs and timestamps this line, so the rendered message can be passed
        // as is.
        Breadcrumbs.Add($"[{level}] {msg}");
    }

    /// <summary>默认排除模板 (高频低信号)。</summary>
    private static readonly string[] DefaultExcludePatterns =
    [
        "[ExceptionReporter]",      // 上报器自身 — 避免自激
        "[MIDI] watchdog",           // watchdog 心跳
        "[MIDI] raw EventReceived",  // 原始事件, 调试用
        "M2HReceived",               // 每个 joystick 状态包都打
        "heartbeat",                 // 各模块心跳
        "FPS",                       // [T-Code FPS: xxx] 每秒打一次
    ];
}
