/*
 * Implements press-and-hold jogging of one actuator. The Down methods record which leg, which
 * direction and which velocity table to use, and the Up methods clear that selection. ActuatorJog
 * runs from SendDaTa on each tick while the state is Running: it adds one tick's worth of travel
 * to the selected leg and sends the accumulated packet. The packet h2mActuatorJog keeps its values
 * between ticks, so offsets build up over a press. SendDaTa replaces the packet with a fresh one
 * whenever the state is Neutral, which clears those offsets.
 */
using IOPath = System.IO.Path;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra.Single;
using MotionHost.Core.DataStruct;
using MotionHost.Core.Diagnostics;
using MotionHost.Core.Enums;
using MotionHost.Core.kinematic;
using ValteNo.CommonModule;
using static MotionHost.Core.kinematic.StewartKinematicV2;

namespace MotionHost.Core;

public partial class MotionBase
{
    // ---------------- 单腿步进微调 ----------------
    //
    // 单腿指令 Var11..Var16 按腿累加, 只在 Running 下随 SendDaTa 每拍下发.

    private bool _isActuatorJogging;

    /// <summary>
    /// Velocity table captured at key-down; each tick reads only the Vel entry of the leg being
    /// jogged.
    /// </summary>
    private CommandParameters _actuatorJogCp;

    /// <summary>
    /// Either +1 or -1, multiplied into every tick's increment to set the direction.
    /// </summary>
    private int ActuatorJogSign = 1;

    /// <summary>
    /// Leg index 0..5, or -1 when idle. Any other value makes ActuatorJog send nothing and return
    /// 0.
    /// </summary>
    private int ActuatorJogIndex = -1;

    private MotionHost.Core.DataStruct.HostToMotion h2mActuatorJog = new MotionHost.Core.DataStruct.HostToMotion();

    /// <summary>- 向 微调</summary>
    public void ActuatorJogNegativeDown(int actuatorJogIndex, CommandParameters actuatorJogCp)
    {
        // Key-down is ignored while disconnected, frozen or self-checking. Key-up has no such
        // guard, so a jog can always be released.
        if (IsConnected && !IsFrozen && !IsSelfChecking)
        {
            ActuatorJogNegativeDownInner(actuatorJogIndex, actuatorJogCp);
        }
    }
    private void ActuatorJogNegativeDownInner(int actuatorJogIndex, CommandParameters actuatorJogCp)
    {
        _actuatorJogCp = actuatorJogCp;
        _isActuatorJogging = true;
        ActuatorJogSign = -1;
        ActuatorJogIndex = actuatorJogIndex;
    }

    /// <summary>
    /// Clears the jog for either direction: the negative and positive key-ups do the same thing.
    /// </summary>
    public void ActuatorJogNegativeUp()
    {
        _isActuatorJogging = false;
        ActuatorJogIndex = -1;
    }

    /// <summary>+ 向 微调</summary>
    public void ActuatorJogPositiveDown(int actuatorJogIndex, CommandParameters actuatorJogCp)
    {
        if (IsConnected && !IsFrozen && !IsSelfChecking)
        {
            ActuatorJogPositiveDownInner(actuatorJogIndex, actuatorJogCp);
        }
    }
    private void ActuatorJogPositiveDownInner(int actuatorJogIndex, CommandParameters actuatorJogCp)
    {
        _actuatorJogCp = actuatorJogCp;
        _isActuatorJogging = true;
        ActuatorJogSign = 1;
        ActuatorJogIndex = actuatorJogIndex;
    }

    public void ActuatorJogPositiveUp()
    {
        _isActuatorJogging = false;
        ActuatorJogIndex = -1;
    }

    /// <summary>单腿步进: 每拍往指定腿上累加一段行程后下发.</summary>
    private uint ActuatorJog()
    {
        h2mActuatorJog.CommandWord = eCommandWord.COMMAND_Run;
        h2mActuatorJog.MessageID = eMessageID.Actuator_CommandData;
        switch (ActuatorJogIndex)
        {
            case 0:
                // Each tick adds sign × Vel × NetInterval. For example, Vel[0] = 5 with the 0.01 s
                // interval adds 0.05 per tick, which is about 5 per second when ticks come every
                // NetInterval.
                h2mActuatorJog.Var11 += ActuatorJogSign * _actuatorJogCp.Vel[0] * NetInterval;
                break;
            case 1:
                h2mActuatorJog.Var12 += ActuatorJogSign * _actuatorJogCp.Vel[1] * NetInterval;
                break;
            case 2:
                h2mActuatorJog.Var13 += ActuatorJogSign * _actuatorJogCp.Vel[2] * NetInterval;
                break;
            case 3:
                h2mActuatorJog.Var14 += ActuatorJogSign * _actuatorJogCp.Vel[3] * NetInterval;
                break;
            case 4:
                h2mActuatorJog.Var15 += ActuatorJogSign * _actuatorJogCp.Vel[4] * NetInterval;
                break;
            case 5:
                h2mActuatorJog.Var16 += ActuatorJogSign * _actuatorJogCp.Vel[5] * NetInterval;
                break;
            default:
                // No leg is selected, so nothing is sent and 0 is returned instead of a command
                // id.
                return 0;
        }
        return UdpSend(h2mActuatorJog);
    }
}
