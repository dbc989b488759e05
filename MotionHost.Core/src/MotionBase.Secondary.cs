/*
 * Builds the Run packets for the device's built-in motion modes: six-axis sine, point-to-point,
 * step and per-actuator sine. Each public method refuses while disconnected, frozen or
 * self-checking, returning 0 when it has a return value. The Inner variants skip those checks, so
 * StopAutonomousMotion and the self-check can use them. In both sine modes, SubCmd 1 starts and 0
 * stops; point-to-point stops with 128.
 */
using MotionHost.Core.DataStruct;
using MotionHost.Core.Enums;
using MotionHost.Core.kinematic;
using static MotionHost.Core.kinematic.StewartKinematicV2;

namespace MotionHost.Core;

public partial class MotionBase
{
    // ---------------- 正弦激励 ----------------

    /// <summary>启动六自由度正弦运动 (幅值/频率/相位).</summary>
    public uint SineStart(CommandParameters cp)
    {
        if (IsConnected && !IsFrozen && !IsSelfChecking)
        {
            return SineStartInner(cp);
        }
        return 0;
    }

    private uint SineStartInner(CommandParameters cp)
    {
        // Sine layout: amplitudes go in the six pose fields, frequencies in Var11..Var16 and
        // phases in Var21..Var26, all in roll, pitch, yaw, surge, sway, heave order.
        var h2m = new MotionHost.Core.DataStruct.HostToMotion
        {
            CommandWord = eCommandWord.COMMAND_Run,
            MessageID = eMessageID.Sine,
            SubCmd = 1,
            Roll = cp.Amp[0],
            Pitch = cp.Amp[1],
            Yaw = cp.Amp[2],
            Surge = cp.Amp[3],
            Sway = cp.Amp[4],
            Heave = cp.Amp[5],
            Var11 = cp.Freq[0],
            Var12 = cp.Freq[1],
            Var13 = cp.Freq[2],
            Var14 = cp.Freq[3],
            Var15 = cp.Freq[4],
            Var16 = cp.Freq[5],
            Var21 = cp.Phase[0],
            Var22 = cp.Phase[1],
            Var23 = cp.Phase[2],
            Var24 = cp.Phase[3],
            Var25 = cp.Phase[4],
            Var26 = cp.Phase[5]
        };
        return UdpSend(h2m);
    }

    /// <summary>停止正弦运动.</summary>
    public uint SineStop()
    {
        if (IsConnected && !IsFrozen && !IsSelfChecking)
        {
            return SineStopInner();
        }
        return 0;
    }

    private uint SineStopInner()
    {
        var h2m = new MotionHost.Core.DataStruct.HostToMotion
        {
            CommandWord = eCommandWord.COMMAND_Run,
            MessageID = eMessageID.Sine,
            SubCmd = 0
        };
        return UdpSend(h2m);
    }

    // ---------------- 点到点 ----------------
    public uint PtpStart(CommandParameters cp)
    {
        if (IsConnected && !IsFrozen && !IsSelfChecking)
        {
            return PtpStartInner(cp);
        }
        return 0;
    }

    private uint PtpStartInner(CommandParameters cp)
    {

        // A SubCmd 0 packet goes out first. After a 100 ms Thread.Sleep that blocks the caller,
        // SubCmd 1 follows with the target positions in the pose fields and the velocities in
        // Var11..Var16. Only the second packet's id is returned.
        var h2m = new MotionHost.Core.DataStruct.HostToMotion
        {
            CommandWord = eCommandWord.COMMAND_Run,
            MessageID = eMessageID.PTP,
            SubCmd = 0
        };
        UdpSend(h2m);
        System.Threading.Thread.Sleep(100);
        h2m = new MotionHost.Core.DataStruct.HostToMotion
        {
            CommandWord = eCommandWord.COMMAND_Run,
            MessageID = eMessageID.PTP,
            SubCmd = 1,
            Roll = cp.Pos[0],
            Pitch = cp.Pos[1],
            Yaw = cp.Pos[2],
            Surge = cp.Pos[3],
            Sway = cp.Pos[4],
            Heave = cp.Pos[5],
            Var11 = cp.Vel[0],
            Var12 = cp.Vel[1],
            Var13 = cp.Vel[2],
            Var14 = cp.Vel[3],
            Var15 = cp.Vel[4],
            Var16 = cp.Vel[5]
        };
        return UdpSend(h2m);
    }

    public uint PtpStop()
    {
        if (IsConnected && !IsFrozen && !IsSelfChecking)
        {
            return PtpStopInner();
        }
        return 0;
    }

    private uint PtpStopInner()
    {
        // Stop uses SubCmd 128; SubCmd 0 is the first packet of every start.
        var h2m = new MotionHost.Core.DataStruct.HostToMotion
        {
            CommandWord = eCommandWord.COMMAND_Run,
            MessageID = eMessageID.PTP,
            SubCmd = 128,
        };
        return UdpSend(h2m);
    }

    // ---------------- 阶跃激励 ----------------

    public uint StepStart(CommandParameters cp)
    {
        if (IsConnected && !IsFrozen && !IsSelfChecking)
        {
            return StepStartInner(cp);
        }
        return 0;
    }

    private uint StepStartInner(CommandParameters cp)
    {
        // Step is a single absolute-pose packet with SubCmd 0, using DOF_CommandData, the same
        // message type that Move and pose jogging use.
        var h2m = new MotionHost.Core.DataStruct.HostToMotion
        {
            CommandWord = eCommandWord.COMMAND_Run,
            MessageID = eMessageID.DOF_CommandData,
            SubCmd = 0,
            Roll = cp.Pos[0],
            Pitch = cp.Pos[1],
            Yaw = cp.Pos[2],
            Surge = cp.Pos[3],
            Sway = cp.Pos[4],
            Heave = cp.Pos[5],
        };
        return UdpSend(h2m);
    }

    // ---------------- 作动器正弦 ----------------

    public void ActuatorSineStop()
    {
        // The public actuator-sine methods discard the command id that the Inner methods return.
        if (IsConnected && !IsFrozen && !IsSelfChecking)
        {
            ActuatorSineStopInner();
        }
    }

    private uint ActuatorSineStopInner()
    {
        var h2m = new MotionHost.Core.DataStruct.HostToMotion
        {
            CommandWord = eCommandWord.COMMAND_Run,
            MessageID = eMessageID.ActuatorSine,
            SubCmd = 0
        };
        return UdpSend(h2m);
    }

    public void ActuatorSineStart(CommandParameters cp)
    {
        if (IsConnected && !IsFrozen && !IsSelfChecking)
        {
            ActuatorSineStartInner(cp);
        }
    }

    private uint ActuatorSineStartInner(CommandParameters cp)
    {
        // Actuator sine shifts everything one group up: amplitudes in Var11..Var16, frequencies in
        // Var21..Var26 and phases in Var31..Var36, one slot per leg.
        var h2m = new MotionHost.Core.DataStruct.HostToMotion
        {
            CommandWord = eCommandWord.COMMAND_Run,
            MessageID = eMessageID.ActuatorSine,
            SubCmd = 1,
            Var11 = cp.Amp[0],
            Var12 = cp.Amp[1],
            Var13 = cp.Amp[2],
            Var14 = cp.Amp[3],
            Var15 = cp.Amp[4],
            Var16 = cp.Amp[5],
            Var21 = cp.Freq[0],
            Var22 = cp.Freq[1],
            Var23 = cp.Freq[2],
            Var24 = cp.Freq[3],
            Var25 = cp.Freq[4],
            Var26 = cp.Freq[5],
            Var31 = cp.Phase[0],
            Var32 = cp.Phase[1],
            Var33 = cp.Phase[2],
            Var34 = cp.Phase[3],
            Var35 = cp.Phase[4],
            Var36 = cp.Phase[5],
        };
        return UdpSend(h2m);
    }
}
