using System.Runtime.InteropServices;

namespace Torlalin;

/// <summary>
/// 崩溃上下文采集器。一次性采集环境快照，避免在异常路径上多次 API 调用。
///
/// **采集内容**:
/// - OsVersion        — 操作系统版本 (环境侧根因)
/// - RuntimeVersion   — .NET 运行时 (框架升级影响)
/// - MemoryBytes      — Process.WorkingSet64 (OOM vs Bug 多线程竞态判断)
/// - UptimeMs         — 进程启动至今时长 (刚起就死 vs 长时间运行后死的区分)
///
/// **设计原则**:
/// 1. 采集失败时属性返回 "unknown" / -1 — 绝不影响主上报链路
/// 2. 无 Process.Start / 无 WMI 查询 — 纯 .NET API
/// </summary>
public static class EnvContext
{
    /// <summary>
    /// Read once at type initialization. On failure this stays default, which makes UptimeMs return
    /// -1.
    /// </summary>
    private static readonly DateTime _processStartUtc = TryGetProcessStartUtc();

    /// <summary>
    /// Both strings are read once for the process lifetime and become "unknown" if the read throws.
    /// </summary>
    public static string OsVersion { get; } = SafeGet(() => Environment.OSVersion.VersionString);
    public static string RuntimeVersion { get; } = SafeGet(() => RuntimeInformation.FrameworkDescription);

    /// <summary>当前进程工作集 (字节)。每次调用重新读取(快照)。</summary>
    public static long MemoryBytes
    {
        get
        {
            // Read fresh on every access. Returns -1 if the process query throws.
            try { return System.Diagnostics.Process.GetCurrentProcess().WorkingSet64; }
            catch { return -1; }
        }
    }

    /// <summary>进程启动至今毫秒数。基准为进程启动时间, 取不到时返回 -1。</summary>
    public static long UptimeMs
    {
        get
        {
            if (_processStartUtc == default) return -1;
            // Both sides are UTC, so a change of local time zone does not shift the result.
            return (long)(DateTime.UtcNow - _processStartUtc).TotalMilliseconds;
        }
    }

    private static DateTime TryGetProcessStartUtc()
    {
        try { return System.Diagnostics.Process.GetCurrentProcess().StartTime.ToUniversalTime(); }
        catch { return default; }
    }

    private static string SafeGet(Func<string> getter)
    {
        try { return getter(); }
        catch { return "unknown"; }
    }
}
