/*
 * Decides whether a start command toward neutral, origin or follow-up may be issued in a given
 * controller state, and builds a localized reason when it may not. IsReachable checks whether the
 * state is in a fixed set for the target. GetBlockedReason asks GetBlockedReasonKey for a resource
 * key. Format then fills that text's placeholders through Res, which asks
 * ResourcesProvider.GetResource and falls back to the key itself.
 */
using System.Collections.Frozen;
using MotionHost.Core.Enums;

namespace MotionHost.Core;

/// <summary>
/// 点动/按钮鼓励等启动类命令的前置判断。
///
/// 控制器在 <c>STATE_OFF</c>、<c>STATE_Fault / Emergency / Maintenance</c> 等「未激活」状态下
/// 不会执行启动类命令。本策略把「当前状态允不允许起运动」这件事收成一个可单测的纯判断，
/// 在 VM 层真正点击前拦下并给出原因（而不是静默发出去）。
/// </summary>
public static class MotionStartPolicy
{
    /// <summary>
    /// 启动类命令的判断是否适用于该控制器类型，委托给 <see cref="DeviceWritePolicy"/>。
    /// </summary>
    public static bool AppliesTo(MotionControllerTypes controllerType) => DeviceWritePolicy.AppliesTo(controllerType);

    /// <summary>neutral 中位：可到达的状态。</summary>
    internal static readonly FrozenSet<eState> NeutralReachable = new HashSet<eState>
    {
        (eState)13, (eState)1, (eState)2, (eState)3, (eState)4, (eState)5,
        (eState)6, (eState)10, (eState)7, (eState)8, (eState)9, (eState)17,
    }.ToFrozenSet();

    /// <summary>follow-up 随动中位：可到达的状态。</summary>
    internal static readonly FrozenSet<eState> FollowUpReachable = new HashSet<eState>
    {
        (eState)13, (eState)1, (eState)2, (eState)3, (eState)16, (eState)9, (eState)17,
    }.ToFrozenSet();

    /// <summary>origin 原位：可到达的状态。</summary>
    internal static readonly FrozenSet<eState> OriginReachable = new HashSet<eState>
    {
        (eState)1, (eState)2, (eState)3, (eState)4, (eState)5, (eState)6,
        (eState)10, (eState)7, (eState)8, (eState)9, (eState)16, (eState)17,
    }.ToFrozenSet();

    /// <summary>判断某启动类命令在当前状态下能否成立。</summary>
    public static bool IsReachable(MotionStartTarget target, eState state)
    {
        // Each known target is judged by its own set; only an unknown target falls to the default
        // and is judged by the union of the neutral and follow-up sets.
        return target switch
        {
            MotionStartTarget.Neutral => NeutralReachable.Contains(state),
            MotionStartTarget.Origin => OriginReachable.Contains(state),
            MotionStartTarget.FollowUp => FollowUpReachable.Contains(state),
            // 未知目标给宽集合，避免误伤（也避免抛异常打到调用方）
            _ => NeutralReachable.Contains(state) || FollowUpReachable.Contains(state),
        };
    }

    /// <summary>
    /// 命令不可用时的人类可读原因；可用返回 null。文案全部走 ResourcesProvider，
    /// 不硬编码（i18n 约束）。<paramref name="supportsServoToggle"/> 为 false 时
    /// OFF 不使用专门的文案。
    /// </summary>
    public static string? GetBlockedReason(MotionStartTarget target, eState state, bool supportsServoToggle)
    {
        // A null key means the command is allowed, so callers get null rather than any text.
        var key = GetBlockedReasonKey(target, state, supportsServoToggle);
        return key is null ? null : Format(key, state);
    }

    /// <summary>解析原因文案键；可用返回 null（便于单测直接断言用了哪套文案，而不硬编码语言）。</summary>
    internal static string? GetBlockedReasonKey(MotionStartTarget target, eState state, bool supportsServoToggle)
    {
        // A state in the target's set returns null here, even if it matches one of the named cases
        // below.
        if (IsReachable(target, state)) return null;

        // Named states take precedence over the generic text. OFF gets its own key only when servo
        // toggling is supported; otherwise it falls to the last arm. In that arm, a follow-up
        // target whose state the neutral set accepts gets the need-origin key, and every other
        // case gets the generic state key.
        return state switch
        {
            eState.STATE_OFF when supportsServoToggle => "LangResStartBlockedOff",
            eState.STATE_Fault => "LangResStartBlockedFault",
            eState.STATE_Emergency => "LangResStartBlockedEmergency",
            eState.STATE_Maintenance => "LangResStartBlockedMaintenance",
            eState.STATE_ActuatorFollowUp => "LangResStartBlockedFollowUp",
            _ => target == MotionStartTarget.FollowUp && NeutralReachable.Contains(state)
                ? "LangResStartBlockedNeedOrigin"
                : "LangResStartBlockedState",
        };
    }

    /// <summary>
    /// Each placeholder is replaced by looked-up text, with {state} taking DeviceWritePolicy's
    /// description. A text without a given placeholder passes through that Replace unchanged.
    /// </summary>
    private static string Format(string key, eState state)
        => Res(key)
            .Replace("{state}", DeviceWritePolicy.DescribeState(state))
            .Replace("{enable}", Res("LangResCmdEnable"))
            .Replace("{descend}", Res("LangResCmdDescend"))
            .Replace("{tools}", Res("LangResTools"))
            .Replace("{reset}", Res("LangResReset"));

    /// <summary>
    /// With no lookup set, or a lookup result that is not a string, the key itself is returned, so
    /// a missing entry shows its key.
    /// </summary>
    internal static string Res(string key)
        => ResourcesProvider.GetResource?.Invoke(key) as string
           ?? key;
}
