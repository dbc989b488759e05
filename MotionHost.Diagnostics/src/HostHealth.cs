namespace MotionHost.Diagnostics;

/// <summary>
/// PC 本机运行态采样。
///
/// 存在意义: 这个仓库要用 PC 控制运动平台, PC 侧出问题会直接掉线, 是可以独立治理的因素。
/// 但它与「查谁」必须分开 -- 本机卡顿不能算成设备故障, 否则会把病根委托给客户去修。
/// </summary>
public sealed class HostHealth
{
    /// <summary>
    /// 线程池队列延迟超过此值即视为本机调度正在排队。
    ///
    /// 为什么是 500ms: 统计文档 D-8 的实测 -- 资源监控里
    /// ENUM 查进程一项最大 349ms、读注册表自启 1148ms、QueryProcess 线程采集最大 2147ms。
    /// 就地同步查询主线程的动作一旦尾部超过这个量级, 正常运动循环就没机会跑。
    /// </summary>
    public const double StallThresholdMs = 500;

    /// <summary>
    /// 整机 CPU 已经忙到「别的进程在抢 CPU」的程度。
    /// 只有这个条件满足, 才把调度延迟归咎于别的进程; 否则归咎于本程序自身。
    /// 缺少这个区分, 仪表会把客户带去杀进程 -- 而别的进程与运动问题无关。
    /// </summary>
    public const double BusySystemCpuPercent = 60;

    /// <summary>
    /// 本程序占 CPU 低于此值时, 本进程不可能是 CPU 拥塞的原因。
    /// </summary>
    public const double LowProcessCpuPercent = 10;

    /// <summary>
    /// 线程池调度延迟峰值 (ms)。这是抓偶发卡顿的关键指标: 连续采样里出现过几百毫秒的
    /// 延迟, 说明本机某一刻卡过, 而平均值会把它冲没。
    /// </summary>
    public double MaxThreadPoolLatencyMs { get; init; }

    /// <summary>
    /// 整机 CPU 占用 (%)。取不到时为负数。
    /// </summary>
    public double SystemCpuPercent { get; init; } = -1;

    /// <summary>
    /// 本程序自身的 CPU 占用 (%)。
    /// </summary>
    public double ProcessCpuPercent { get; init; }

    /// <summary>
    /// Number of samples the monitor counted as slow; copied as is from the latency monitor.
    /// </summary>
    public long SlowSampleCount { get; init; }

    /// <summary>
    /// 调度出现过可感知的卡顿。
    /// </summary>
    public bool HasStalled => MaxThreadPoolLatencyMs >= StallThresholdMs;

    /// <summary>
    /// 延迟来自别的进程抢 CPU, 而非本程序自身忙。
    ///
    /// 用于区分两种完全不同的失败:
    ///   整机忙 + 本进程也忙 -> 本进程过载, 该优化本程序
    ///   整机忙 + 本进程闲   -> 别的进程在抢, 本程序优化再多也没用, 该关掉那个进程
    /// 仪表把两者说成同一件事是原来的设计缺陷。
    /// </summary>
    public bool IsStarvedByOtherProcesses =>
        SystemCpuPercent >= BusySystemCpuPercent && ProcessCpuPercent < LowProcessCpuPercent;
}
