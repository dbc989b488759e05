/*
 * Lets registered interlocks veto motion. ReevaluateInterlocks recomputes the blocked flag and the
 * reason under a lock from each interlock's IsBlocking. When blocking begins while the device is
 * moving, it stops the current autonomous motion and raises MotionOutputMustStop. UdpSend reads
 * the same flag to hold back packets that the policy does not allow.
 */
using System;

namespace MotionHost.Core;

/// <summary>
/// 本地运动联锁: 任一联锁处于阻止状态时, UdpSend 只放行策略允许的包; 若设备正在运动则叫停.
/// </summary>
public partial class MotionBase
{
    /// <summary>
    /// Registration order matters: the first blocking interlock in this list supplies
    /// MotionBlockReason.
    /// </summary>
    private readonly System.Collections.Generic.List<IMotionInterlock> _interlocks = new();
    private volatile bool _isMotionBlocked;
    private volatile string _motionBlockReason;

    /// <summary>登记一个联锁, 并在它的阻止状态变化时重新评估.</summary>
    public void AddInterlock(IMotionInterlock interlock)
    {
        lock (_interlocks)
        {
            _interlocks.Add(interlock);
        }

        // Every change re-runs the whole evaluation over all interlocks rather than using the
        // sender's own state. The call right after registration covers an interlock that is
        // already blocking.
        interlock.IsBlockingChanged += (_, _) => ReevaluateInterlocks();
        ReevaluateInterlocks();
    }

    /// <summary>
    /// 联锁是否在阻止运动. 它不改 StatusWord; 阻止期间运动包在 UdpSend 里被拦截.
    /// </summary>
    public bool IsMotionBlocked => _isMotionBlocked;

    /// <summary>IsMotionBlocked 为真时的原因 (可能为空, 第一个阻止的联锁决定).</summary>
    public string MotionBlockReason => _motionBlockReason;

    /// <summary>当前状态是否属于"真的在动"(控制律在跑、或正在跟随目标).</summary>
    public static bool IsMotionOutputState(MotionHost.Core.Enums.eState state)
    {
        // Only Running and ActuatorFollowUp count as moving. Any other state neither triggers the
        // stop below nor suppresses MotionOutputMustStop in the StatusWord setter.
        return state is MotionHost.Core.Enums.eState.STATE_Running or MotionHost.Core.Enums.eState.STATE_ActuatorFollowUp;
    }

    private void ReevaluateInterlocks()
    {
        IMotionInterlock blocking;
        bool wasBlocked;
        lock (_interlocks)
        {
            // The lookup and the writes of the blocked flag and reason are all under the lock,
            // so two concurrent calls cannot interleave.
            blocking = _interlocks.Find(i => i.IsBlocking);

            wasBlocked = _isMotionBlocked;
            _isMotionBlocked = blocking != null;
            _motionBlockReason = blocking?.Reason;
        }

        // Both notifications are raised on every evaluation, even when nothing changed.
        OnPropertyChanged(nameof(IsMotionBlocked));
        OnPropertyChanged(nameof(MotionBlockReason));

        // 刚进入阻止且正在运动时才需要叫停.
        if (!wasBlocked && blocking != null && IsMotionOutputState(StatusWord))
        {
            Serilog.Log.Warning(
                "Motion interlock engaged while in {State}/{SubState}: {Reason}",
                StatusWord, MotionState, _motionBlockReason);
            StopAutonomousMotion();
            MotionOutputMustStop?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>让设备回到静止.</summary>
    private void StopAutonomousMotion()
    {
        // Chooses the stop command that matches the current substate. Device playback is paused so
        // it can resume; any other substate sends nothing.
        switch (MotionState)
        {
            case MotionHost.Core.Enums.eSubState.SINE:
            case MotionHost.Core.Enums.eSubState.SINE_MOVING:
                SineStopInner();
                break;
            case MotionHost.Core.Enums.eSubState.PTP_MOVING:
            case MotionHost.Core.Enums.eSubState.PTP_START:
                PtpStopInner();
                break;
            case MotionHost.Core.Enums.eSubState.ACTUATOR_SINE:
            case MotionHost.Core.Enums.eSubState.ACTUATOR_SINE_moving:
                ActuatorSineStopInner();
                break;
            case MotionHost.Core.Enums.eSubState.PLAYBACK_PLAYING:
                AutonomousPlaybackPause(); // 回放用暂停 (可继续).
                break;
        }
    }
}
