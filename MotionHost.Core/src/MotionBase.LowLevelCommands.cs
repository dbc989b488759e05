/*
 * Contains the single numbered send path for HostToMotion packets and the per-tick work done by
 * SendDaTa. UdpSend drops packets the interlock forbids, stamps each sent packet with the next
 * command id, and records it as LastHostToMotion. IsLastCommandMine lets repeating senders notice
 * that another command has gone out since their last one. Settings-port commands (reset and
 * washout) are written straight to the settings link. Slow receive frames are logged and recorded
 * at most once every five seconds for each kind of output.
 */
using System;
using System.Diagnostics;
using MathNet.Numerics.LinearAlgebra.Single;
using MotionHost.Core.DataStruct;
using MotionHost.Core.Diagnostics;
using MotionHost.Core.Enums;
using ValteNo.CommonModule;
using static MotionHost.Core.kinematic.StewartKinematicV2;

namespace MotionHost.Core;

public partial class MotionBase
{
    // ---------------- 控制字下发 ----------------

    private long _lastCommandId;

    /// <summary>最近一次下发指令的编号.</summary>
    public uint LastCommandId => (uint)System.Threading.Interlocked.Read(in _lastCommandId);

    /// <summary>给指令包编号后下发, UDP 不保证送达. 需要确认状态时用 RunAndWait/NeutralAndWait 那几个带确认的方法.</summary>
    public uint UdpSend(MotionHost.Core.DataStruct.HostToMotion h2m)
    {
        // A packet held back by the interlock is not sent and does not advance the id. The caller
        // gets the current id back, so IsLastCommandMine on that value stays true until the next
        // real send.
        if (_isMotionBlocked && !MotionInterlockPolicy.IsAllowedWhileBlocked(in h2m))
        {
            // 联锁阻止期间只放行策略允许的包.
            return (uint)System.Threading.Interlocked.Read(in _lastCommandId);
        }

        try
        {
            // Every packet is stamped here with length 128 and a fresh sequence number, overriding
            // whatever the caller put in those fields.
            h2m.PacketLength = 128;
            ControlWord = h2m.CommandWord;
            // Interlocked.Increment keeps ids unique across threads. The long is cast to uint, so
            // ids wrap around after 2^32 sends.
            var commandId = (uint)System.Threading.Interlocked.Increment(ref _lastCommandId);
            h2m.SequenceCount = commandId;
            // The test hook sees the packet exactly as it is about to be serialized.
            _testOnUdpSend?.Invoke(h2m);
            _udpMain.SendData(h2m.StructToBytesSpan());
            LastHostToMotion = h2m;
            return commandId;
        }
        catch (Exception ex)
        {
            // Send failures are logged and swallowed. The id returned then comes from the counter,
            // which may already have been incremented for this packet.
            Serilog.Log.Error(ex, "UdpSend failed");
            return (uint)System.Threading.Interlocked.Read(in _lastCommandId);
        }
    }

    /// <summary>commandId 是否仍是最近一次下发的指令 (0 视为是).</summary>
    public bool IsLastCommandMine(uint commandId)
        => commandId == 0 || LastCommandId == commandId;

    /// <summary>
    /// Five seconds expressed in Stopwatch ticks.
    /// </summary>
    private static readonly long DiagnosticsLogIntervalTicks = Stopwatch.Frequency * 5;

    /// <summary>同类诊断 5 秒内只记一次.</summary>
    private static bool ShouldLogDiagnostics(ref long lastTicks, long nowTicks)
    {
        // A lastTicks of 0 means nothing has been logged yet, so the first call always passes and
        // records its time through the ref parameter.
        if (lastTicks != 0 && nowTicks - lastTicks < DiagnosticsLogIntervalTicks)
        {
            return false;
        }

        lastTicks = nowTicks;
        return true;
    }

    // 主链路收包/派发耗时诊断: 闭环周期 10ms, 整帧+派发远超这个数就是主机线程被卡了.
    private void ReportFrameElapsed(long frameStartTicks, long dispatchTicks)
    {
        var nowTicks = Stopwatch.GetTimestamp();
        var msPerTick = 1000.0 / Stopwatch.Frequency;
        var frameMs = (nowTicks - frameStartTicks) * msPerTick;
        var dispatchMs = dispatchTicks * msPerTick;

        // ReceiveDiagnostics decides whether the frame counts as slow and updates its counters;
        // only slow frames go on to be reported.
        if (!ReceiveDiagnostics.OnFrameCompleted(frameMs, dispatchMs))
        {
            return;
        }

        // The link event and the log entry have separate throttles, so either one can fire while
        // the other is still suppressed.
        if (ShouldLogDiagnostics(ref _lastSlowFrameEventTicks, nowTicks))
        {
            LinkEvents.Add(new LinkEvent(
                LinkEventKind.SlowFrame,
                DiagnosticText.Format("LangResDiagEvtSlowFrame", "慢帧: 整帧 {0:0.0}ms (其中 M2HReceived 派发 {1:0.0}ms)", frameMs, dispatchMs),
                DiagnosticText.Format("LangResDiagEvtSlowFrameDetail", "阈值 {0}ms, 本连接累计 {1} 帧", 30.0, ReceiveDiagnostics.SlowFrameCount),
                LinkFaultSide.Host));
        }

        if (ShouldLogDiagnostics(ref _lastSlowFrameLogTicks, nowTicks))
        {
            Serilog.Log.Warning(
                "MotionBase 慢帧: 整帧 {Frame:0.0}ms (其中 M2HReceived 派发 {Dispatch:0.0}ms), 阈值 {Threshold}ms; "
                + "本次连接累计 {Count} 帧, 峰值 整帧 {MaxFrame:0.0}ms / 派发 {MaxDispatch:0.0}ms",
                frameMs, dispatchMs, 30.0, ReceiveDiagnostics.SlowFrameCount,
                ReceiveDiagnostics.MaxFrameMs, ReceiveDiagnostics.MaxDispatchMs);
        }
    }

    /// <summary>
    /// Per-tick driver for the hold-to-jog features. In Neutral, both jog packets are replaced, so
    /// the next jog starts from zero offsets rather than from amounts built up earlier. In Running,
    /// each active jog adds its increment and sends; both jogs can be active in one tick and then
    /// send two packets. In Maintenance, a held jog is repeated.
    /// </summary>
    private void SendDaTa()
    {
        if (StatusWord == eState.STATE_Neutral)
        {
            h2mPoseJog = new MotionHost.Core.DataStruct.HostToMotion();
            h2mActuatorJog = new MotionHost.Core.DataStruct.HostToMotion();
        }

        if (StatusWord == eState.STATE_Running)
        {
            if (IsPoseJogging)
            {
                PoseJog();
            }

            if (_isActuatorJogging)
            {
                ActuatorJog();
            }
        }

        if (StatusWord == eState.STATE_Maintenance && MaintenanceJoggingAxis >= 0)
        {
            MaintenanceJogTick();
        }
    }

    /// <summary>经配置端口让控制器复位.</summary>
    public void Reset()
    {
        // SequenceCount is PacketCount here, not a command id, because this packet is written
        // straight to the settings link and never passes through UdpSend.
        var command = new MotionHost.Core.DataStruct.SettingCommand
        {
            SequenceCount = PacketCount,
            MessageID = eMessageID.msgid_SystemReset
        };
        // The test hook runs before the packet is written.
        Test_OnReset?.Invoke();
        _udpSetting.SendData(command.StructToBytesSpan());
    }

    /// <summary>经配置端口把洗出参数实时下发给控制器 (不改设备上的 Washout.json); 未连接时抛异常.</summary>
    public Task ApplyWashoutAsync(WashoutParameters parameters)
    {
        // The settings link drops packets silently while closed, so a send without a link would
        // look applied; the caller reports the exception as a failed apply.
        if (!IsConnected)
        {
            throw new InvalidOperationException("Not connected to the motion controller.");
        }
        // Same setting-port header as Reset's SettingCommand; like it, this bypasses UdpSend and
        // the interlock filter.
        var command = new ApplyWashoutCommand
        {
            SequenceCount = PacketCount,
            MessageID = eMessageID.msgid_ApplyWashout,
            AccHpDamp = parameters.hp_damp_acc,
            AccHpCutoff = parameters.hp_cutoff_acc,
            AccLpDamp = parameters.lp_damp_acc,
            AccLpCutoff = parameters.lp_cutoff_acc,
            KpTiltPitch = parameters.kp_tilt,
            KpTiltRoll = parameters.kp_tilt,
            MaxAngularVel = parameters.angVel_max,
            AngVelHpDamp = parameters.hp_damp_angVel,
            AngVelHpCutoff = parameters.hp_cutoff_angVel,
            KpRoll = parameters.kp_ang_x,
            KpPitch = parameters.kp_ang_y,
            KpYaw = parameters.kp_ang_z,
            KpSurge = parameters.kp_acc_x,
            KpSway = parameters.kp_acc_y,
            KpHeave = parameters.kp_acc_z,
        };
        // The single kp_tilt value fills both KpTiltPitch and KpTiltRoll. The returned task is
        // already complete; nothing waits for an acknowledgement from the controller.
        _udpSetting.SendData(command.StructToBytesSpan());
        return Task.CompletedTask;
    }
}
