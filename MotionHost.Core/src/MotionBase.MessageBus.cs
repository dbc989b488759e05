/*
 * Sends device-side playback commands. Each one is a Run packet with Playback_CommandData, and its
 * SubCmd selects start (1, with a file index), pause (0) or stop (0x8000). The properties derive
 * from the status word and substate whether playback is running, can be stopped, or may switch
 * files.
 */
using System.Threading;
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
    // ---------------- 设备端回放 ----------------

    public bool IsAutonomousPlaybackRunning => IsConnected && StatusWord == eState.STATE_Running && MotionState == eSubState.PLAYBACK_PLAYING;

    /// <summary>
    /// Raw substate codes 40 and 41, or PLAYBACK_ERROR, allow stopping. CanChangeFileIndex accepts
    /// Neutral, code 0, or codes 42 to 44.
    /// </summary>
    public bool CanStopAutonomousPlayback => IsConnected && ((ushort)MotionState is 40 or 41 || MotionState == eSubState.PLAYBACK_ERROR);

    public bool CanChangeFileIndex => StatusWord == eState.STATE_Neutral || (ushort)MotionState is 0 or (>= 42 and <= 44);

    /// <summary>开始回放指定文件; 上一次回放已结束或出错时先停止.</summary>
    public uint AutonomousPlaybackStart(ushort fileIndex)
    {
        // A finished or failed playback is stopped first, so the start command is not sent on top
        // of it.
        if (MotionState is eSubState.PLAYBACK_FINISHED or eSubState.PLAYBACK_ERROR)
        {
            AutonomousPlaybackStop();
            // This Thread.Sleep blocks the caller for 10 ms between the stop and the new start.
            Thread.Sleep(10);
        }

        var h2m = new MotionHost.Core.DataStruct.HostToMotion
        {
            CommandWord = eCommandWord.COMMAND_Run,
            MessageID = eMessageID.Playback_CommandData,
            PlaybackFileID = fileIndex,
            SubCmd = 1
        };
        return UdpSend(h2m);
    }

    public uint AutonomousPlaybackPause()
    {
        var h2m = new MotionHost.Core.DataStruct.HostToMotion
        {
            CommandWord = eCommandWord.COMMAND_Run,
            MessageID = eMessageID.Playback_CommandData,
            SubCmd = 0
        };
        return UdpSend(h2m);
    }

    public uint AutonomousPlaybackStop()
    {
        var h2m = new MotionHost.Core.DataStruct.HostToMotion
        {
            CommandWord = eCommandWord.COMMAND_Run,
            MessageID = eMessageID.Playback_CommandData,
            SubCmd = 0x8000
        };
        return UdpSend(h2m);
    }
}
