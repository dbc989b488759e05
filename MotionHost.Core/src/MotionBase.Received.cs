/*
 * Decodes each status frame from the device. It checks the length, copies the fields into the
 * public state, and records packet loss, new warnings and motion freeze. It logs state changes,
 * gives actuator torques and strokes to the load sink, and solves the platform pose by forward
 * kinematics when allowed. Then it calls SendDaTa and raises M2HReceived, timing that dispatch.
 * Pose state carries over between frames: a verified pose seeds the next solve, and the stored
 * previous pose and velocity give the next velocity and acceleration.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using MathNet.Numerics.LinearAlgebra.Single;
using MotionHost.Core.DataStruct;
using MotionHost.Core.Diagnostics;
using MotionHost.Core.Enums;
using ValteNo.CommonModule;
using static MotionHost.Core.kinematic.StewartKinematicV2;

namespace MotionHost.Core;

public partial class MotionBase
{
    // ---------------- 状态帧解码 ----------------

    /// <summary>FK 失败 (NaN 或不收敛) 时最多记几次日志.</summary>
    private const int MaxPoseErrorLogs = 5;

    /// <summary>
    /// 解一帧设备状态: 状态字、子状态、故障与警告、DI/DO、各缸, 允许时由正解得到位姿;
    /// 然后按本周期发送点动包, 再通知 M2HReceived.
    /// </summary>
    private void Received(ReadOnlyMemory<byte> data)
    {
        // MotionToHost is 152 bytes, so a 128-byte datagram stops here as a device-side protocol
        // error, and no state is touched.
        if (data.Length < Unsafe.SizeOf<MotionToHost>())
        {
            LinkEvents.Add(new LinkEvent(LinkEventKind.ProtocolError,
                DiagnosticText.Format("LangResDiagEvtShortFrame", "状态帧长度 {0} 字节, 不足 {1}", data.Length, Unsafe.SizeOf<MotionToHost>()),
                null, LinkFaultSide.Device));
            return;
        }

        var m2h = data.BytesToStructV2<MotionToHost>();
        MotionToHost = m2h;
        ReceiveCount++;
        PacketCount = m2h.SequenceCount;
        // OnPacket gives the number of sequence numbers skipped since the previous frame;
        // ReportPacketLossIfAny decides whether to report it.
        ReportPacketLossIfAny(ReceiveDiagnostics.OnPacket(m2h.SequenceCount, _lastPacketGapMs));

        LastMessageId = m2h.LastMessageId;
        ErrorCode = m2h.ErrorCode;
        // Kept before the overwrite so the history check below can tell whether the warning
        // changed.
        var previousWarning = WarningCode;
        WarningCode = m2h.WarningCode;
        MotionState = m2h.MotionState;
        // StatusWord still takes the raw value when it is not a member; only the validity flag
        // marks it.
        IsStatusWordValid = Enum.IsDefined(m2h.StatusWord);
        StatusWord = m2h.StatusWord;
        DIword = m2h.DIword;
        DOword = m2h.DOword;
        for (var bit = 0; bit < 8; bit++)
        {
            // A forced input reads as on whatever the frame says: with bit 2 forced and DIword
            // 0x01, inputs 0 and 2 come out on.
            SetDI(bit, IsForcedDI(bit) || (m2h.DIword & (1 << bit)) != 0);
        }
        SetDO(m2h.DOword);

        // 新出现的警告记入历史.
        if (m2h.WarningCode != 0 && m2h.WarningCode != previousWarning)
        {
            // Only a change to a nonzero code adds an entry. A warning held over many frames adds
            // one, clearing to 0 adds none, and going from A to 0 and back to A adds A again.
            WarningHisList.Add(new WarningHisItem { StatusWord = m2h.StatusWord, MotionState = m2h.MotionState, WarningCode = m2h.WarningCode });
            OnPropertyChanged(nameof(WarningHisList));
        }

        // 警告位里的运动冻结 (状态字进入 Frozen 时由 StatusWord 通知).
        if (IsMotionFrozen && !_motionFrozenSignaled)
        {
            // The flag makes the log line and the event fire once per freeze; it rearms when
            // IsMotionFrozen goes false.
            _motionFrozenSignaled = true;
            Serilog.Log.Information("Motion frozen: state {State}, warning {Warning:x8}", StatusWord, WarningCode);
            if (!IsFrozen)
            {
                Frozen?.Invoke(this, EventArgs.Empty);
            }
        }
        else if (!IsMotionFrozen)
        {
            _motionFrozenSignaled = false;
        }

        var snapshot = (m2h.StatusWord, m2h.MotionState, m2h.ErrorCode, m2h.WarningCode, m2h.DIword, m2h.DOword);
        // The log line is written only when one of these six fields changes, so a steady device
        // logs once.
        if (_deviceStateSnapshot != snapshot)
        {
            _deviceStateSnapshot = snapshot;
            Serilog.Log.Information(
                "Device state {State}/{SubState} error {Error:x8} warning {Warning:x8} DI {DI:x2} DO {DO:x2}",
                m2h.StatusWord, m2h.MotionState, m2h.ErrorCode, m2h.WarningCode, m2h.DIword, m2h.DOword);
        }

        // Stack buffers that last only for this call; the sink sees them as spans during OnFrame.
        Span<float> strokes = stackalloc float[6];
        Span<float> torques = stackalloc float[6];
        ReadActuators(m2h, strokes, torques);
        ActuatorLoadSink?.OnFrame(m2h.StatusWord, m2h.SequenceCount, torques, strokes, MaxStrokeVel);

        // The commanded pose is taken from the frame whether or not the forward kinematics below
        // succeed.
        DOFs[0].DemandValue = m2h.Roll;
        DOFs[1].DemandValue = m2h.Pitch;
        DOFs[2].DemandValue = m2h.Yaw;
        DOFs[3].DemandValue = m2h.Surge;
        DOFs[4].DemandValue = m2h.Sway;
        DOFs[5].DemandValue = m2h.Heave;
        UpdatePose(strokes);

        // Each accepted status frame leads to one SendDaTa call, made before subscribers are
        // notified.
        SendDaTa();

        var dispatchStart = Stopwatch.GetTimestamp();
        M2HReceived?.Invoke(this, EventArgs.Empty);
        ReportFrameElapsed(Volatile.Read(ref _lastPacketTicks), Stopwatch.GetTimestamp() - dispatchStart);
    }

    private unsafe void ReadActuators(MotionToHost m2h, Span<float> strokes, Span<float> torques)
    {
        for (var i = 0; i < 6; i++)
        {
            // Stroke is a fixed buffer, which is why this method is unsafe.
            strokes[i] = m2h.Stroke[i];
        }
        ReadOnlySpan<(float Torque, uint Alarm, float Speed)> drivers =
        [
            (m2h.Driver1_torque, m2h.Driver1_errorCode, m2h.Driver1_speed),
            (m2h.Driver2_torque, m2h.Driver2_errorCode, m2h.Driver2_speed),
            (m2h.Driver3_torque, m2h.Driver3_errorCode, m2h.Driver3_speed),
            (m2h.Driver4_torque, m2h.Driver4_errorCode, m2h.Driver4_speed),
            (m2h.Driver5_torque, m2h.Driver5_errorCode, m2h.Driver5_speed),
            (m2h.Driver6_torque, m2h.Driver6_errorCode, m2h.Driver6_speed),
        ];
        for (var i = 0; i < 6; i++)
        {
            var actuator = Actuators[i];
            torques[i] = drivers[i].Torque;
            actuator.Stroke = strokes[i];
            actuator.Torque = drivers[i].Torque;
            actuator.TorqueAbs = MathF.Abs(drivers[i].Torque);
            actuator.AlarmCode = drivers[i].Alarm;
            actuator.Speed = drivers[i].Speed;
            // For example, 150 mm/s with MaxStrokeVel 300 gives 50; a limit of 0 or less gives NaN
            // instead of dividing by it.
            actuator.SpeedPercent = MaxStrokeVel > 0 ? drivers[i].Speed / MaxStrokeVel * 100f : float.NaN;
        }
    }

    private void SetDO(byte word)
    {
        // Bit 0 is DO1 and bit 7 is DO8, so 0x05 turns on DO1 and DO3.
        DO1 = (word & 0x01) != 0;
        DO2 = (word & 0x02) != 0;
        DO3 = (word & 0x04) != 0;
        DO4 = (word & 0x08) != 0;
        DO5 = (word & 0x10) != 0;
        DO6 = (word & 0x20) != 0;
        DO7 = (word & 0x40) != 0;
        DO8 = (word & 0x80) != 0;
    }

    /// <summary>
    /// 由各缸行程正解出位姿 (六自由度平台, 结构参数已读到, 且状态允许时). 以上一帧的位姿为初值;
    /// 解不出 (NaN) 或解不回腿长 (发散) 时位姿标为无效.
    /// </summary>
    private void UpdatePose(ReadOnlySpan<float> strokes)
    {
        // Only device types 0 and 1 are solved; an IPC (4) or a turntable (7) always gets an
        // invalid pose.
        if (DeviceType is not (0 or 1) || !StructureData.IsInitialized || !IsForwardKinematicsState(StatusWord))
        {
            SetPoseValid(false);
            return;
        }

        for (var i = 0; i < 6; i++)
        {
            // Leg length is the shortest actuator length plus the stroke: for example 500 + 120 =
            // 620.
            legs[i] = ActuatorShortest + strokes[i];
        }
        // After any invalid frame, the solve starts again from BottomPose instead of the last
        // pose.
        var seed = DOFs[0].IsActualValueValid ? Actual_pos : BottomPose;
        var pose = FK(StructureData, legs, new DenseVector(seed.ToArray()), _ws);

        if (!Array.TrueForAll(pose, float.IsFinite))
        {
            // The NaN and divergence counters each limit logging to five messages and are not
            // reset here.
            if (_nanErrorCount++ < MaxPoseErrorLogs)
            {
                Serilog.Log.Warning("Forward kinematics gave NaN for legs {Legs}", legs);
            }
            SetPoseValid(false);
            return;
        }

        if (!Reproduces(StructureData, legs, pose, _ws))
        {
            if (_fkDivergenceLogCount++ < MaxPoseErrorLogs)
            {
                Serilog.Log.Warning("Forward kinematics diverged: legs {Legs} pose {Pose}", legs, pose);
            }
            // The diverged pose is still written so the DOFs show it. Because validity is cleared
            // and Actual_pos is kept, the next frame seeds from BottomPose.
            _poseDiverged = true;
            SetPose(pose);
            SetPoseValid(false);
            return;
        }

        _poseDiverged = false;
        SetPose(pose);
        // Only a pose that gives back the leg lengths becomes Actual_pos.
        Array.Copy(pose, Actual_pos, 6);
        SetPoseValid(true);
    }

    /// <summary>写入位姿, 以通信周期差分得到速度与加速度.</summary>
    private void SetPose(float[] pose)
    {
        // Copies of the previous values, because the fields are overwritten only after the loop.
        Span<float> previous = [roll_1, pitch_1, yaw_1, surge_1, sway_1, heave_1];
        Span<float> previousVel = [rollVel_1, pitchVel_1, yawVel_1, surgeVel_1, swayVel_1, heaveVel_1];
        Span<float> vel = stackalloc float[6];
        for (var i = 0; i < 6; i++)
        {
            // For example, roll going from 1.0 to 1.2 with NetInterval 0.01 gives a velocity of
            // 20; acceleration is the difference of consecutive velocities divided in the same
            // way.
            vel[i] = (pose[i] - previous[i]) / NetInterval;
            DOFs[i].ActualValue = pose[i];
            DOFs[i].ActualVelocity = vel[i];
            DOFs[i].ActualAccelerated = (vel[i] - previousVel[i]) / NetInterval;
        }
        (roll_1, pitch_1, yaw_1, surge_1, sway_1, heave_1) = (pose[0], pose[1], pose[2], pose[3], pose[4], pose[5]);
        (rollVel_1, pitchVel_1, yawVel_1, surgeVel_1, swayVel_1, heaveVel_1) = (vel[0], vel[1], vel[2], vel[3], vel[4], vel[5]);
    }

    private void SetPoseValid(bool valid)
    {
        foreach (var dof in DOFs)
        {
            dof.IsActualValueValid = valid;
        }
    }

    /// <summary>设备帧序号跳变时记丢包 (事件与日志各 5 秒一次, 详细模式每次都记).</summary>
    private void ReportPacketLossIfAny(int lost)
    {
        if (lost <= 0)
        {
            return;
        }

        var nowTicks = Stopwatch.GetTimestamp();
        // The event and the log line keep separate timestamps, and verbose mode lifts only the
        // limit on the log line.
        if (ShouldLogDiagnostics(ref _lastPacketLossEventTicks, nowTicks))
        {
            LinkEvents.Add(new LinkEvent(
                LinkEventKind.PacketLoss,
                DiagnosticText.Format("LangResDiagEvtLoss", "丢包 {0} 个", lost),
                DiagnosticText.Format("LangResDiagEvtLossDetail", "本连接累计丢包 {0}", ReceiveDiagnostics.LostPacketCount),
                LinkFaultSide.Network));
        }

        if (ReceiveDiagnostics.VerbosePacketLossLogging || ShouldLogDiagnostics(ref _lastPacketLossLogTicks, nowTicks))
        {
            Serilog.Log.Warning("MotionBase 丢包 {Lost} 个, 本连接累计 {Total}", lost, ReceiveDiagnostics.LostPacketCount);
        }
    }
}
