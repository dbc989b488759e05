/*
 * Decides which outgoing host-to-motion packets may still be sent while motion is interlocked. A
 * fixed set of command words passes regardless of the packet's content. COMMAND_Run passes only
 * when its (MessageID, SubCmd) pair is one of the listed stop forms.
 */
using System.Collections.Frozen;
using MotionHost.Core.DataStruct;
using MotionHost.Core.Enums;

namespace MotionHost.Core;

/// <summary>
/// 运动互锁（急停）期间放行的发送命令清单。
/// </summary>
public static class MotionInterlockPolicy
{
    /// <summary>无条件放行的 CommandWord。</summary>
    internal static readonly FrozenSet<eCommandWord> AllowedWhileBlocked = new HashSet<eCommandWord>
    {
        eCommandWord.COMMAND_Heartbeat,
        eCommandWord.COMMAND_ReadMotionParam,
        eCommandWord.COMMAND_WriteMotionParam,
        eCommandWord.COMMAND_ClearError,
        eCommandWord.COMMAND_ResetRtError,
        eCommandWord.COMMAND_ReadDeviceInfo
    }.ToFrozenSet();

    /// <summary>放行的 COMMAND_Run 停止形式的 (MessageID, SubCmd)。</summary>
    internal static readonly FrozenSet<(eMessageID MessageID, ushort SubCmd)> StopPackets =
        new HashSet<(eMessageID, ushort)>
        {
            (eMessageID.Sine, 0),
            (eMessageID.PTP, 0x80),
            (eMessageID.ActuatorSine, 0),
            (eMessageID.Playback_CommandData, 0),
            (eMessageID.Playback_CommandData, 0x8000)
        }.ToFrozenSet();

    public static bool IsAllowedWhileBlocked(eCommandWord command) => AllowedWhileBlocked.Contains(command);

    /// <summary>
    /// Example: COMMAND_Run with MessageID PTP and SubCmd 0x80 is allowed, but the same packet with
    /// SubCmd 0 is blocked. For Playback_CommandData, both 0 and 0x8000 pass.
    /// </summary>
    public static bool IsAllowedWhileBlocked(in HostToMotion h2m) =>
        IsAllowedWhileBlocked(h2m.CommandWord) ||
        (h2m.CommandWord == eCommandWord.COMMAND_Run && StopPackets.Contains((h2m.MessageID, h2m.SubCmd)));
}
