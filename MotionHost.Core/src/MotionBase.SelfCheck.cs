/*
 * Runs the self-check sequences and the helpers that wait for a state. SelfCheckAsync moves to
 * Neutral, probes each axis to its upper and lower limit with a point-to-point move, and returns
 * to Neutral after every probe; it finally descends or stays at Neutral. SelfCheck2Async only goes
 * to Neutral and then descends. Both keep IsSelfChecking set for their whole run, which blocks the
 * public command methods, and they send through the Inner methods so their own packets still go
 * out. A state other than the expected one after a step aborts with SelfCheckingAborted;
 * exceptions are logged, not rethrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MotionHost.Core.DataStruct;
using MotionHost.Core.Enums;

namespace MotionHost.Core;

public partial class MotionBase
{
    // ---------------- 自校验 ----------------

    private bool IsSelfChecking_;
    private SelfCheckingEndBehaviors SelfCheckingEndBehavior_;

    /// <summary>
    /// Cleared in the finally block of both sequences, so it cannot stay set after an exception.
    /// </summary>
    public bool IsSelfChecking
    {
        get => IsSelfChecking_;
        private set
        {
            if (IsSelfChecking_ == value)
            {
                return;
            }
            IsSelfChecking_ = value;
            OnPropertyChanged(nameof(CanEnterMaintenanceMode));
            OnPropertyChanged(nameof(IsSelfChecking));
        }
    }

    public event EventHandler SelfChecking;
    public event EventHandler SelfCheckCompleted;
    public event EventHandler SelfCheckingAborted;

    /// <summary>自校验结束后平台落地还是停在中立.</summary>
    public SelfCheckingEndBehaviors SelfCheckingEndBehavior
    {
        get => SelfCheckingEndBehavior_;
        set
        {
            if (SelfCheckingEndBehavior_ == value)
            {
                return;
            }
            SelfCheckingEndBehavior_ = value;
            OnPropertyChanged(nameof(SelfCheckingEndBehavior));
        }
    }

    /// <summary>完整自校验: 各自由度依次走到正负极限并回中立, 结束后按 <see cref="SelfCheckingEndBehavior"/> 落地或停在中立.</summary>
    public async Task SelfCheckAsync()
    {
        // A second call while a check runs returns at once, without waiting for the first one to
        // finish.
        if (IsSelfChecking)
        {
            return;
        }
        IsSelfChecking = true;
        try
        {
            // Exceptions from handlers are logged and swallowed, so a failing subscriber does not
            // stop the check.
            try { SelfChecking?.Invoke(this, EventArgs.Empty); } catch (Exception ex) { Serilog.Log.Error(ex, "SelfChecking event handler failed"); }

            await NeutralAndWait();
            if (CheckAborted(eState.STATE_Neutral))
            {
                return;
            }

            // Rotational probes run at velocity 5 and wait for a travel of MaxPitch; translational
            // probes run at 50 with their own limit as the travel.
            await PtpProbeAsync(1, MaxPitch, 5f, MaxPitch);
            if (await NeutralAndCheckAbortedAsync())
            {
                return;
            }
            await PtpProbeAsync(1, MinPitch, 5f, MaxPitch);
            if (await NeutralAndCheckAbortedAsync())
            {
                return;
            }
            await PtpProbeAsync(0, MaxRoll, 5f, MaxPitch);
            if (await NeutralAndCheckAbortedAsync())
            {
                return;
            }
            await PtpProbeAsync(0, MinRoll, 5f, MaxPitch);
            if (await NeutralAndCheckAbortedAsync())
            {
                return;
            }
            await PtpProbeAsync(2, MaxYaw, 5f, MaxPitch);
            if (await NeutralAndCheckAbortedAsync())
            {
                return;
            }
            await PtpProbeAsync(2, MinYaw, 5f, MaxPitch);
            if (await NeutralAndCheckAbortedAsync())
            {
                return;
            }
            // The index order goes roll, pitch, yaw, surge, sway, heave in PtpStartInner's Pos
            // order, so index 4 here drives Sway and index 3 drives Surge.
            await PtpProbeAsync(4, MaxSway, 50f, MaxSway);
            if (await NeutralAndCheckAbortedAsync())
            {
                return;
            }
            await PtpProbeAsync(4, MinSway, 50f, MinSway);
            if (await NeutralAndCheckAbortedAsync())
            {
                return;
            }
            await PtpProbeAsync(3, MaxSurge, 50f, MaxSurge);
            if (await NeutralAndCheckAbortedAsync())
            {
                return;
            }
            await PtpProbeAsync(3, MinSurge, 50f, MinSurge);
            if (await NeutralAndCheckAbortedAsync())
            {
                return;
            }
            await PtpProbeAsync(5, MaxHeave, 50f, MaxHeave);
            if (await NeutralAndCheckAbortedAsync())
            {
                return;
            }
            await PtpProbeAsync(5, MinHeave, 50f, MinHeave);

            // With an end behavior that is neither Origin nor Neutral, no final move is sent, and
            // the check below then expects Neutral.
            if (SelfCheckingEndBehavior == SelfCheckingEndBehaviors.Origin)
            {
                await DescendAndWait();
            }
            else if (SelfCheckingEndBehavior == SelfCheckingEndBehaviors.Neutral)
            {
                await NeutralAndWait();
            }

            // Completion is reported only if the final state matches the chosen end behavior.
            if (CheckAborted(SelfCheckingEndBehavior == SelfCheckingEndBehaviors.Origin ? eState.STATE_Origin : eState.STATE_Neutral))
            {
                return;
            }

            try { SelfCheckCompleted?.Invoke(this, EventArgs.Empty); } catch (Exception ex) { Serilog.Log.Error(ex, "SelfCheckCompleted event handler failed"); }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "SelfCheckAsync failed");
        }
        finally
        {
            IsSelfChecking = false;
        }
    }

    /// <summary>在一个自由度上点到点走到目标, 并按行程估算的时间等待.</summary>
    private async Task PtpProbeAsync(int axis, float target, float velocity, float travel)
    {
        // Only the probed axis gets a velocity and a target; the other five keep the values a new
        // CommandParameters starts with.
        var cp = new CommandParameters();
        cp.Vel[axis] = velocity;
        cp.Pos[axis] = target;
        PtpStartInner(cp);
        // Wait time = |travel × 1000 / velocity| ms: travel 20 at 5 waits 4000 ms, and MinSway
        // -150 at 50 waits 3000 ms. It is a fixed wait, not a check that the target was reached.
        await Task.Delay((int)Math.Abs(travel * 1000f / velocity));
    }

    private async Task<bool> NeutralAndCheckAbortedAsync()
    {
        // Each probe is followed by a return to Neutral, and anything other than Neutral ends the
        // whole sequence.
        await NeutralAndWait();
        return CheckAborted(eState.STATE_Neutral);
    }

    /// <summary>简化自校验: 回中立后落地.</summary>
    public async Task SelfCheck2Async()
    {
        if (IsSelfChecking)
        {
            return;
        }
        IsSelfChecking = true;
        try
        {
            try { SelfChecking?.Invoke(this, EventArgs.Empty); } catch (Exception ex) { Serilog.Log.Error(ex, "SelfChecking event handler failed (SelfCheck2)"); }

            await NeutralAndWait();
            if (CheckAborted(eState.STATE_Neutral))
            {
                return;
            }
            await DescendAndWait();
            if (CheckAborted(eState.STATE_Origin))
            {
                return;
            }

            try { SelfCheckCompleted?.Invoke(this, EventArgs.Empty); } catch (Exception ex) { Serilog.Log.Error(ex, "SelfCheckCompleted event handler failed (SelfCheck2)"); }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "SelfCheck2Async failed");
        }
        finally
        {
            IsSelfChecking = false;
        }
    }

    private bool CheckAborted(eState expected)
    {
        // A freeze, or any state other than the expected one, aborts. Exceptions from
        // SelfCheckingAborted handlers are ignored.
        if (!IsFrozen && StatusWord == expected)
        {
            return false;
        }
        try { SelfCheckingAborted?.Invoke(this, EventArgs.Empty); } catch (Exception) { }
        return true;
    }

    /// <summary>反复发中立指令, 直到设备进入 Neutral.</summary>
    /// <param name="cancellationToken">取消后停止等待.</param>
    public async Task NeutralAndWait(CancellationToken cancellationToken = default)
    {
        // Sends once at once, then every 500 ms while the state is not Neutral. It returns without
        // an error on cancellation, freeze, interlock or an unreachable target, so callers check
        // StatusWord afterwards.
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        NeutralInner();
        while (StatusWord != eState.STATE_Neutral)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            if (IsFrozen || IsMotionBlocked || IsWaitHopeless(MotionStartPolicy.NeutralReachable))
            {
                return;
            }
            NeutralInner();
            await Task.Delay(500);
        }
    }

    /// <summary>反复发落地指令, 直到设备进入 Origin.</summary>
    public async Task DescendAndWait()
    {
        // Same retry pattern toward Origin, without a token. It gives up on a freeze or when
        // Origin is unreachable, but not on IsMotionBlocked.
        DescendInner();
        while (StatusWord != eState.STATE_Origin)
        {
            if (IsFrozen || IsWaitHopeless(MotionStartPolicy.OriginReachable))
            {
                return;
            }
            DescendInner();
            await Task.Delay(500);
        }
    }

    /// <summary>等待的目标状态已不可达 (断链, 或当前状态不在可达集合里) 时返回 true.</summary>
    private bool IsWaitHopeless(System.Collections.Generic.IReadOnlySet<eState> reachable)
    {
        // With an untrusted status word, or a controller outside MotionStartPolicy, only a lost
        // connection counts as hopeless. Each hopeless result is logged.
        var hopeless = !IsConnected
            || (IsStatusWordValid && MotionStartPolicy.AppliesTo(MotionControllerType) && !reachable.Contains(StatusWord));
        if (hopeless)
        {
            Serilog.Log.Warning("Waiting for state transition given up: connected={Connected}, state={State}", IsConnected, StatusWord);
        }
        return hopeless;
    }

    // ---------------- 运动指令 ----------------

    /// <summary>中立.</summary>
    public uint Neutral()
    {
        // Refuses during a self-check; unlike the motion-mode starters, it does not check
        // IsFrozen.
        if (IsConnected && !IsSelfChecking)
        {
            return NeutralInner();
        }
        return 0;
    }

    private uint NeutralInner()
    {
        // A bare command-word packet; no message id or payload fields are set.
        var h2m = new MotionHost.Core.DataStruct.HostToMotion
        {
            CommandWord = eCommandWord.COMMAND_Neutral
        };
        return UdpSend(h2m);
    }

    /// <summary>落地.</summary>
    public uint Descend()
    {
        if (IsConnected && !IsSelfChecking)
        {
            return DescendInner();
        }
        return 0;
    }

    private uint DescendInner()
    {
        var h2m = new MotionHost.Core.DataStruct.HostToMotion
        {
            CommandWord = eCommandWord.COMMAND_Descend
        };
        return UdpSend(h2m);
    }

    /// <summary>上电.</summary>
    public uint PowerUp()
    {
        if (IsConnected && !IsSelfChecking)
        {
            // PowerUp and PowerOff use the same guard as Neutral and send a single
            // unnumbered-by-caller packet that UdpSend numbers.
            return UdpSend(new MotionHost.Core.DataStruct.HostToMotion { CommandWord = eCommandWord.COMMAND_PowerUp });
        }
        return 0;
    }

    /// <summary>断电.</summary>
    public uint PowerOff()
    {
        if (IsConnected && !IsSelfChecking)
        {
            return UdpSend(new MotionHost.Core.DataStruct.HostToMotion { CommandWord = eCommandWord.COMMAND_Off });
        }
        return 0;
    }
}
