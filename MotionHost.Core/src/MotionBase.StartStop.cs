/*
 * Run and emergency commands, plus the firmware-version test behind SupportsServoToggle.
 * RunAndWait repeats Run until the state is Running, the same way NeutralAndWait repeats Neutral.
 */
using System;
using System.Threading;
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
    // ---------------- 起落动作 ----------------

    /// <summary>是否支持上/下伺服切换: 已连接的 STM32 或模拟器, 且固件版本不低于 1.72.1.</summary>
    public bool SupportsServoToggle => IsConnected && IsServoToggleVersion(Version)
        && MotionControllerType is MotionControllerTypes.STM32 or MotionControllerTypes.Emulator;

    private static readonly System.Version ServoToggleMinVersion = new(1, 72, 1);
    /// <summary>
    /// Captures the leading 2 to 4 dot-separated numbers: 1.72.3-beta yields 1.72.3, which passes,
    /// while 1.72 parses without a build number and compares below 1.72.1.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex VersionPrefixRegex = new(@"^\s*(\d+(?:\.\d+){1,3})");

    /// <summary>按固件版本号开头的数字判断是否支持伺服切换; 解析不出版本时返回 false.</summary>
    public static bool IsServoToggleVersion(string version)
    {
        // A null version is treated as empty text, which never matches, so the result is false.
        var match = VersionPrefixRegex.Match(version ?? "");
        return match != null && match.Success && System.Version.TryParse(match.Groups[1].Value, out var v) && v >= ServoToggleMinVersion;
    }

    /// <summary>上一条控制字的数值文本.</summary>
    public string ControlWordString => ((ushort)ControlWord).ToString();

    /// <summary>急停.</summary>
    public uint Emergency()
    {
        // Emergency has no connection or self-check guard. A maintenance jog is cleared locally
        // without its own stop packet, and the emergency packet still passes through the interlock
        // filter in UdpSend.
        StopMaintenanceJog(sendStopPacket: false);
        var h2m = new MotionHost.Core.DataStruct.HostToMotion
        {
            CommandWord = eCommandWord.COMMAND_Emergency,
        };
        return UdpSend(h2m);
    }

    /// <summary>反复发 Run 指令, 直到设备进入 Running.</summary>
    public async Task RunAndWait(CancellationToken cancellationToken = default)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        // Unlike Run, this also refuses while frozen.
        if (IsConnected && !IsFrozen && !IsSelfChecking)
        {
            RunInner();
            while (StatusWord != eState.STATE_Running)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                // While waiting for Running, reachability is judged against
                // MotionStartPolicy.NeutralReachable.
                if (IsFrozen || IsMotionBlocked || IsWaitHopeless(MotionStartPolicy.NeutralReachable))
                {
                    return;
                }
                RunInner();
                await Task.Delay(500);
            }
        }
    }

    public uint Run()
    {
        // Refuses only when disconnected or self-checking.
        if (IsConnected && !IsSelfChecking)
        {
            return RunInner();
        }
        return 0;
    }

    private uint RunInner()
    {
        var h2m = new MotionHost.Core.DataStruct.HostToMotion
        {
            CommandWord = eCommandWord.COMMAND_Run,
        };
        return UdpSend(h2m);
    }
}
