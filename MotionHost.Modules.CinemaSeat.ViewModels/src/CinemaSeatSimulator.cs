/*
 * Sends seat frames over loopback UDP from a fixed source port to a target port on a background
 * task. Start creates a cancellation source and launches RunAsync. Each loop step raises the
 * heartbeat by 2, builds the 58-byte frame from the current abnormal flags, sends it and waits 10
 * ms. SetAbnormal and BuildFrame share _abnormal under _stateLock, so checkbox changes cannot
 * interleave with a frame being built. IsRunning only reflects whether a cancellation source is
 * held.
 */
using System;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace MotionHost.Modules.CinemaSeat.ViewModels;

/// <summary>
/// 影院凳仿真发送器：周期性向 MotionHost 的监听端口发送标准 58 字节帧。
/// <para>
/// 按 PLC 的工作方式，<b>本地端口固定</b>（<see cref="SourcePort"/>，默认与 <see cref="CinemaSeatSettings.PlcPort"/>
/// 同值）且<b>不变</b>，目标端口 <see cref="TargetPort"/> 为 MotionHost 监听端口；心跳约
/// <b>100 Hz</b>（每 10 ms）自增 2。
/// </para>
/// <para>
/// 用于无硬件环境下验证影院凳功能：启动后持续发送，点击座位复选框可切换该座位为异常（-1），
/// 任一座位异常时总状态置 -1，期间心跳照常递增，从而点亮界面「异常」灯。
/// </para>
/// <para>
/// 所有状态与构帧集中在这里（可隔离单元测试），
/// <see cref="CinemaSeatSimulatorViewModel"/> 仅作绑定包装。
/// </para>
/// </summary>
public class CinemaSeatSimulator
{
    /// <summary>发送节拍（毫秒）= 10 ms → 心跳约 100 Hz。</summary>
    private const int SendIntervalMs = 10;

    /// <summary>心跳自增步长：每次发送递增 2 个计数单位。</summary>
    private const ulong HeartBeatStep = 2;

    /// <summary>仿真「PLC」发送用的本地端口（固定不变，默认等于 CinemaSeatSettings.PlcPort）。</summary>
    public int SourcePort { get; set; } = 10061;

    /// <summary>MotionHost 监听端口（目标，默认等于 CinemaSeatSettings.LocalPort）。</summary>
    public int TargetPort { get; set; } = 10060;

    /// <summary>
    /// One flag per seat; valid indices are 0 to 23.
    /// </summary>
    private readonly bool[] _abnormal = new bool[24];
    private readonly object _stateLock = new();

    private CancellationTokenSource? _cts;

    /// <summary>仿真发送是否正在运行。</summary>
    public bool IsRunning => _cts is not null;

    /// <summary>累计已发送帧数（测试可观测）。</summary>
    public long SentCount { get; private set; }

    /// <summary>设置某座位的异常状态（由界面复选框驱动，线程安全）。</summary>
    public void SetAbnormal(int index, bool abnormal)
    {
        lock (_stateLock)
        {
            _abnormal[index] = abnormal;
        }
    }

    /// <summary>启动仿真发送（已运行则无操作）。</summary>
    public void Start()
    {
        if (_cts is not null)
        {
            return;
        }

        var cts = new CancellationTokenSource();
        _cts = cts;
        CancellationToken ct = cts.Token;
        // The token is captured before the task starts, so a later Stop and Start pair gives the
        // new loop its own source and the old loop stays cancelled.
        _ = Task.Run(() => RunAsync(ct), ct);
    }

    /// <summary>停止仿真发送并释放资源。</summary>
    public void Stop()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    private async Task RunAsync(CancellationToken ct)
    {
        UdpClient client;
        try
        {
            // 本地端口固定绑定为 SourcePort（对应 PLC 真实行为）
            client = new UdpClient(new IPEndPoint(IPAddress.Loopback, SourcePort));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "CinemaSeatSimulator failed to bind source port {Port}", SourcePort);
            // A bind failure, for example a source port already in use, stops the simulator so
            // IsRunning turns false and Start can be tried again.
            Stop();
            return;
        }

        var target = new IPEndPoint(IPAddress.Loopback, TargetPort);
        var buffer = new byte[58];

        using (client)
        {
            ulong heartBeat = 0;
            // Heartbeat starts at 0, so the frames carry 2, 4, 6 and so on.
            while (!ct.IsCancellationRequested)
            {
                heartBeat += HeartBeatStep;
                BuildFrame(buffer, heartBeat);

                try
                {
                    await client.SendAsync(buffer, target, ct);
                    SentCount++;
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Other send errors are logged, and the loop continues with the next
                    // heartbeat.
                    Log.Warning(ex, "CinemaSeatSimulator send failed");
                }

                try
                {
                    await Task.Delay(SendIntervalMs, ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    /// <summary>按当前座位状态构造 58 字节帧（小端）；任一座位异常则总状态置 -1。</summary>
    private void BuildFrame(byte[] buffer, ulong heartBeat)
    {
        short overall = 0;
        lock (_stateLock)
        {
            for (int i = 0; i < 24; i++)
            {
                short state = _abnormal[i] ? (short)-1 : (short)0;
                if (state != 0) overall = -1;
                BinaryPrimitives.WriteInt16LittleEndian(buffer.AsSpan(i * 2), state);
            }
        }

        // Layout: 24 seats at 2 bytes each fill offsets 0 to 47, the overall state sits at 48 and
        // the heartbeat at 50 to 57, 58 bytes in total.
        BinaryPrimitives.WriteInt16LittleEndian(buffer.AsSpan(48), overall);
        BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(50), heartBeat);
    }
}
