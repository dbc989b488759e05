/*
 * Sends actuator follow-up commands that carry six stroke percentages, and provides an awaitable
 * helper. The helper keeps requesting follow-up with all six strokes at zero until the status word
 * reports STATE_ActuatorFollowUp, or until waiting can no longer succeed.
 */
using System;
using System.Threading.Tasks;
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
    // ---------------- 作动器跟随 ----------------

    private MotionHost.Core.DataStruct.HostToMotion _h2MFollowUp = new MotionHost.Core.DataStruct.HostToMotion();

    /// <summary>
    /// Packs the six percentages into Var11..Var16 of one reused packet and returns the command id
    /// that UdpSend assigns. The percentages are sent exactly as given, with no range check in this
    /// method.
    /// </summary>
    public uint FollowUp(float stroke1Percent, float stroke2Percent, float stroke3Percent, float stroke4Percent, float stroke5Percent, float stroke6Percent)
    {
        _h2MFollowUp.SequenceCount = ReceiveCount;
        _h2MFollowUp.CommandWord = eCommandWord.COMMAND_ActuatorFollowUp;
        _h2MFollowUp.MessageID = eMessageID.ActuatorFollowUp_CommandData;
        _h2MFollowUp.Var11 = stroke1Percent;
        _h2MFollowUp.Var12 = stroke2Percent;
        _h2MFollowUp.Var13 = stroke3Percent;
        _h2MFollowUp.Var14 = stroke4Percent;
        _h2MFollowUp.Var15 = stroke5Percent;
        _h2MFollowUp.Var16 = stroke6Percent;
        return UdpSend(_h2MFollowUp);
    }

    /// <summary>
    /// Returns without an exception in every case, so a caller that needs the state must check
    /// StatusWord after the await.
    /// </summary>
    public async Task FollowUpAndWait()
    {
        FollowUp(0, 0, 0, 0, 0, 0);
        // Resends every 500 ms because a single UDP command can be lost. It stops quietly when the
        // device is frozen, the interlock blocks motion, or MotionStartPolicy says follow-up is no
        // longer reachable from the current state.
        while (StatusWord != eState.STATE_ActuatorFollowUp)
        {
            if (IsFrozen || IsMotionBlocked || IsWaitHopeless(MotionStartPolicy.FollowUpReachable))
            {
                return;//在不会到达状态时将停止等待
            }
            FollowUp(0, 0, 0, 0, 0, 0);
            await Task.Delay(500);
        }
    }
}
