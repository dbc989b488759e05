using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using Serilog;

namespace MotionHost.Core;

/// <summary>
/// 线程池调度延迟监视器: 定期往线程池排一个空任务, 量它等了多久才开始跑;
/// 同时采样整机与本进程的 CPU 占用. 进程级单例, 首次访问 <see cref="Default"/> 时自行启动.
/// </summary>
/// <remarks>
/// The sampler runs on its own background thread, so a starved pool cannot stop the measuring.
/// While a probe is still waiting in the queue, <see cref="LastLatencyMs"/> and
/// <see cref="MaxLatencyMs"/> already include how long it has waited, so a stall shows up in logs
/// written during the stall.
/// </remarks>
public sealed class ThreadPoolLatencyMonitor
{
    /// <summary>Time between two probes.</summary>
    private const int SampleIntervalMs = 500;

    /// <summary>A probe that waited at least this long counts as a slow sample.</summary>
    public const double SlowSampleThresholdMs = 100;

    /// <summary>A probe that waited at least this long is logged (HostHealth's stall threshold).</summary>
    private const double StallLogThresholdMs = 500;

    public static ThreadPoolLatencyMonitor Default { get; } = new();

    private readonly ManualResetEventSlim _probeRan = new(false);
    private long _probeStartedTicks;
    private long _pendingSinceTicks;

    private double _lastLatencyMs;
    private double _maxLatencyMs;
    private long _slowSampleCount;
    private double _lastGcPauseMs;
    private double _lastSystemCpuPercent = -1;
    private double _lastProcessCpuPercent;

    private long _cpuSampleTicks;
    private TimeSpan _lastProcessCpuTime;
    private (ulong Busy, ulong Total)? _lastSystemTimes;

    private ThreadPoolLatencyMonitor()
    {
        var thread = new Thread(SampleLoop)
        {
            IsBackground = true,
            Name = nameof(ThreadPoolLatencyMonitor),
        };
        thread.Start();
    }

    /// <summary>最近一次采样的排队延迟 (ms); 有采样还在排队时为它已等待的时间.</summary>
    public double LastLatencyMs => Math.Max(Volatile.Read(ref _lastLatencyMs), PendingMs());

    /// <summary>启动以来的排队延迟峰值 (ms).</summary>
    public double MaxLatencyMs => Math.Max(Volatile.Read(ref _maxLatencyMs), PendingMs());

    /// <summary>排队延迟达到 <see cref="SlowSampleThresholdMs"/> 的采样次数.</summary>
    public long SlowSampleCount => Interlocked.Read(ref _slowSampleCount);

    /// <summary>最近一次慢采样期间的 GC 暂停总时长 (ms).</summary>
    public double LastGcPauseMs => Volatile.Read(ref _lastGcPauseMs);

    /// <summary>整机 CPU 占用 (%); 取不到时为 -1.</summary>
    public double LastSystemCpuPercent => Volatile.Read(ref _lastSystemCpuPercent);

    /// <summary>本进程 CPU 占用, 按整机核数折算 (%, 0..100).</summary>
    public double LastProcessCpuPercent => Volatile.Read(ref _lastProcessCpuPercent);

    /// <summary>最近一次日志写盘耗时 (ms). Nothing reports log writes to this monitor, so it stays 0.</summary>
    public double LastLogWriteMs { get; }

    /// <summary>日志写盘耗时峰值 (ms). Nothing reports log writes to this monitor, so it stays 0.</summary>
    public double MaxLogWriteMs { get; }

    private double PendingMs()
    {
        var since = Volatile.Read(ref _pendingSinceTicks);
        return since == 0 ? 0 : ElapsedMs(since, Stopwatch.GetTimestamp());
    }

    private void SampleLoop()
    {
        SampleCpu();
        while (true)
        {
            Thread.Sleep(SampleIntervalMs);
            try
            {
                SampleLatency();
                SampleCpu();
            }
            catch (Exception ex)
            {
                // A sampler failure must never take the process down; the values simply go stale.
                Log.Warning(ex, "ThreadPoolLatencyMonitor sample failed");
            }
        }
    }

    private void SampleLatency()
    {
        var gcPauseBefore = GC.GetTotalPauseDuration();
        _probeRan.Reset();
        var queued = Stopwatch.GetTimestamp();
        Volatile.Write(ref _pendingSinceTicks, queued);
        ThreadPool.UnsafeQueueUserWorkItem(static monitor =>
        {
            Volatile.Write(ref monitor._probeStartedTicks, Stopwatch.GetTimestamp());
            monitor._probeRan.Set();
        }, this, preferLocal: false);
        // CPU keeps being sampled while the probe waits, so a stall is logged with the CPU load of
        // the stall itself.
        while (!_probeRan.Wait(SampleIntervalMs))
        {
            SampleCpu();
        }

        Volatile.Write(ref _pendingSinceTicks, 0);

        var latencyMs = ElapsedMs(queued, Volatile.Read(ref _probeStartedTicks));
        Volatile.Write(ref _lastLatencyMs, latencyMs);
        if (latencyMs > _maxLatencyMs)
        {
            Volatile.Write(ref _maxLatencyMs, latencyMs);
        }

        if (latencyMs < SlowSampleThresholdMs)
        {
            return;
        }

        Interlocked.Increment(ref _slowSampleCount);
        var gcPauseMs = (GC.GetTotalPauseDuration() - gcPauseBefore).TotalMilliseconds;
        Volatile.Write(ref _lastGcPauseMs, gcPauseMs);
        if (latencyMs >= StallLogThresholdMs)
        {
            Log.Warning(
                "线程池排队延迟 {Latency:0}ms (GC 暂停 {GcPause:0}ms, 线程池线程 {Threads}, 排队 {Pending}; 整机 CPU {SystemCpu:0}%, 本进程 {ProcessCpu:0}%)",
                latencyMs, gcPauseMs, ThreadPool.ThreadCount, ThreadPool.PendingWorkItemCount,
                LastSystemCpuPercent, LastProcessCpuPercent);
        }
    }

    private void SampleCpu()
    {
        var now = Stopwatch.GetTimestamp();
        var processCpuTime = ReadProcessCpuTime();
        var systemTimes = ReadSystemTimes();

        if (_cpuSampleTicks != 0)
        {
            var wallMs = ElapsedMs(_cpuSampleTicks, now);
            if (wallMs > 0 && processCpuTime is { } cpu)
            {
                var percent = (cpu - _lastProcessCpuTime).TotalMilliseconds / (wallMs * Environment.ProcessorCount) * 100;
                Volatile.Write(ref _lastProcessCpuPercent, Math.Clamp(percent, 0, 100));
            }

            if (systemTimes is { } current && _lastSystemTimes is { } previous && current.Total > previous.Total)
            {
                var percent = (double)(current.Busy - previous.Busy) / (current.Total - previous.Total) * 100;
                Volatile.Write(ref _lastSystemCpuPercent, Math.Clamp(percent, 0, 100));
            }
            else if (systemTimes is null)
            {
                Volatile.Write(ref _lastSystemCpuPercent, -1);
            }
        }

        _cpuSampleTicks = now;
        _lastProcessCpuTime = processCpuTime ?? _lastProcessCpuTime;
        _lastSystemTimes = systemTimes;
    }

    private static TimeSpan? ReadProcessCpuTime()
    {
        try
        {
            return Environment.CpuUsage.TotalTime;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Cumulative busy and total CPU time of the whole machine, in the platform's own units; null
    /// where the platform does not give it.
    /// </summary>
    private static (ulong Busy, ulong Total)? ReadSystemTimes()
    {
        try
        {
            if (OperatingSystem.IsLinux())
            {
                return ReadProcStat();
            }

            if (OperatingSystem.IsWindows() && GetSystemTimes(out var idle, out var kernel, out var user))
            {
                // Kernel time includes idle time.
                var total = kernel + user;
                return (total - idle, total);
            }
        }
        catch (Exception)
        {
            // Unreadable: reported as -1.
        }

        return null;
    }

    /// <summary>First line of /proc/stat: "cpu user nice system idle iowait irq softirq steal ...", in jiffies.</summary>
    private static (ulong Busy, ulong Total)? ReadProcStat()
    {
        using var reader = new StreamReader("/proc/stat");
        var line = reader.ReadLine();
        if (line is null || !line.StartsWith("cpu "))
        {
            return null;
        }

        var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        ulong total = 0, idle = 0;
        // Fields 1..8 (user..steal); guest time is already counted in user.
        for (var i = 1; i < fields.Length && i <= 8; i++)
        {
            var value = ulong.Parse(fields[i], CultureInfo.InvariantCulture);
            total += value;
            if (i is 4 or 5)
            {
                idle += value;
            }
        }

        return (total - idle, total);
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetSystemTimes(out ulong idleTime, out ulong kernelTime, out ulong userTime);

    private static double ElapsedMs(long fromTicks, long toTicks) =>
        (toTicks - fromTicks) * 1000.0 / Stopwatch.Frequency;
}
