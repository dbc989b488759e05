/*
 * One warning history entry: the state, sub-state and warning code, set only when the item is
 * created.
 */
using MotionHost.Core.Enums;

namespace MotionHost.Core;

/// <summary>
/// 警告历史的一条: 出现警告时的状态、子状态与警告码.
/// </summary>
public class WarningHisItem
{
    public eState StatusWord { get; init; }
    public eSubState MotionState { get; init; }
    public uint WarningCode { get; init; }
}
