/*
 * Rules for writing files to the device. The policy applies only to the Simulatr and Emulator
 * controller types. A write is allowed only while the platform state is in a fixed set of seven
 * states, and file names may be at most 63 characters. BuildWriteDeniedMessage builds the refusal
 * text from a resource template, or from a built-in fallback, with the current state's description
 * filled in.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using MotionHost.Core.Enums;

namespace MotionHost.Core;

public static class DeviceWritePolicy
{
    public const int DeviceMaxFileNameLength = 63;

    /// <summary>
    /// Built once and frozen, so the lookups in IsWriteAllowed read a fixed set; any state not
    /// listed is refused.
    /// </summary>
    internal static readonly FrozenSet<eState> StationaryStates = new HashSet<eState>
    {
        eState.STATE_OFF,
        eState.STATE_Origin,
        eState.STATE_PoweredUp,
        eState.XYZ_READY_DIS,
        eState.XYZ_READY_DIS_RE,
        eState.XYZ_READY_DIS_N,
        eState.XYZ_READY_DIS_PN,
    }.ToFrozenSet();

    public static bool AppliesTo(MotionControllerTypes controllerType)
    {
        return controllerType == MotionControllerTypes.Simulatr
            || controllerType == MotionControllerTypes.Emulator;
    }

    public static bool IsWriteAllowed(eState state)
    {
        return StationaryStates.Contains(state);
    }

    /// <summary>
    /// Null is not treated as too long; 63 characters pass and 64 fail.
    /// </summary>
    public static bool IsFileNameTooLong(string? fileName)
    {
        return fileName is not null
            && fileName.Length > DeviceMaxFileNameLength;
    }

    public static string BuildWriteDeniedMessage(eState state)
    {
        // If GetResource is unset or returns something other than a string, template becomes null
        // and the fallback text is used.
        string? template = ResourcesProvider.GetResource?.Invoke("LangResTftpWriteBlockedNotStationary") as string;
        if (template is null)
            template = "平台当前处于「{state}」, 暂不接受写入。请先把平台降到底位 (回原点 / 下使能) 后再操作。";
        return template.Replace("{state}", DescribeState(state));
    }

    public static string DescribeState(eState state)
    {
        // Only InvalidOperationException falls back to the enum name; other exceptions from the
        // converter propagate.
        try { return StatusWordConverter.StatusWordToString(state); }
        catch (InvalidOperationException) { return state.ToString(); }
    }
}
