/*
 * Smooths six-axis targets, either platform pose values or actuator stroke percentages, into a
 * rate-limited trajectory advanced in fixed 0.01 s steps. PoseSmoothParams supplies the gains and
 * per-axis velocity and acceleration limits. It takes the platform's configured limits and uses
 * fallback constants where a limit is not positive. StartPose and StartStrokePercent seed the
 * smoother from the platform's current state and request an acceleration ramp. Each Update then
 * consumes one target sample and writes the new positions. Per axis, a position loop with
 * target-velocity feedforward drives a velocity loop, whose acceleration is clamped.
 */
using MotionHost.Core;
using MotionHost.Core.DataStruct;
using MotionHost.Core.Enums;

namespace MotionHost.Script;

/// <summary>
/// 六轴平台文件坐标运动（位姿 / 冲程百分比）平滑器参数；100 Hz 控制（<see cref="PoseSmoother.Dt"/> = 0.01s）。
/// </summary>
public sealed class PoseSmoothParams
{
    private const float FallbackAngVel = 20f;
    private const float FallbackAngAcc = 200f;
    private const float FallbackLinearVel = 300f;
    private const float FallbackLinearAcc = 3000f;
    private const float FallbackStrokeVel = 250f;
    private const float FallbackStrokeAcc = 3000f;

    public float Kp = 10f;
    public float KpVel = 100f;
    public float KpFeedforward = 100f;
    public readonly float[] MaxV = new float[6];
    public readonly float[] MaxA = new float[6];
    public float AccRampTime = 5f;

    public static PoseSmoothParams ForPose(MotionBase motionBase, float accRampTime)
    {
        // A zero or negative configured limit counts as unset, so the fallback constant is used
        // instead.
        float v = motionBase.MaxAngVel > 0 ? motionBase.MaxAngVel : FallbackAngVel;
        float a = motionBase.MaxAngAcc > 0 ? motionBase.MaxAngAcc : FallbackAngAcc;
        float lv = motionBase.MaxLinearVel > 0 ? motionBase.MaxLinearVel : FallbackLinearVel;
        float la = motionBase.MaxLinearAcc > 0 ? motionBase.MaxLinearAcc : FallbackLinearAcc;
        var p = new PoseSmoothParams
        {
            AccRampTime = accRampTime,
        };
        for (int i = 0; i < 6; i++)
        {
            // Indices 0 to 2 get the angular limits and 3 to 5 the linear ones, so inputs must
            // follow that order.
            p.MaxV[i] = i < 3 ? v : lv;
            p.MaxA[i] = i < 3 ? a : la;
        }

        return p;
    }

    public static PoseSmoothParams ForStrokePercent(MotionBase motionBase, float accRampTime)
    {
        float sv = motionBase.MaxStrokeVel > 0 ? motionBase.MaxStrokeVel : FallbackStrokeVel;
        float sa = motionBase.MaxStrokeAcc > 0 ? motionBase.MaxStrokeAcc : FallbackStrokeAcc;
        var p = new PoseSmoothParams
        {
            Kp = 5f,
            KpVel = 100f,
            AccRampTime = accRampTime,
        };
        for (int i = 0; i < 6; i++)
        {
            float stroke = motionBase.Actuators[i].MaxStroke;
            // Converts limits into percent units. MaxStroke 200 with TopOffset 50 gives k =
            // 100/250 = 0.4, so a stroke velocity of 250 becomes 100. Without a positive MaxStroke
            // the raw limit is used.
            float k = stroke > 0 ? 100f / (stroke + motionBase.TopOffset) : 1f;
            p.MaxV[i] = sv * k;
            p.MaxA[i] = sa * k;
        }

        return p;
    }
}

public sealed class PoseSmoother
{
    public const float Dt = 0.01f;
    public const float DefaultAccRampSeconds = 5f;

    private readonly PoseSmoothParams _paras;
    private readonly float[] _pos = new float[6];
    private readonly float[] _vel = new float[6];
    private readonly float[] _inputPre = new float[6];
    /// <summary>
    /// Set by RequestAccRamp and consumed by the next Update, which restarts _accScale from zero.
    /// </summary>
    private bool _accRampReq;
    /// <summary>
    /// Multiplier on MaxA, from 0 to 1; it stays below 1 while a ramp is in progress.
    /// </summary>
    private float _accScale = 1f;

    public PoseSmoother(PoseSmoothParams paras)
    {
        _paras = paras;
    }

    public static PoseSmoother StartPose(MotionBase motionBase, float accRampTime = DefaultAccRampSeconds)
    {
        // Reset must run before RequestAccRamp because Reset clears the request flag.
        var k = new PoseSmoother(PoseSmoothParams.ForPose(motionBase, accRampTime));
        k.Reset(
        [
            motionBase.DOFs[0].DemandValue,
            motionBase.DOFs[1].DemandValue,
            motionBase.DOFs[2].DemandValue,
            motionBase.DOFs[3].DemandValue,
            motionBase.DOFs[4].DemandValue,
            motionBase.DOFs[5].DemandValue
        ]);
        k.RequestAccRamp();
        return k;
    }

    public static PoseSmoother StartStrokePercent(
        MotionBase motionBase,
        float accRampTime = DefaultAccRampSeconds)
    {
        var k = new PoseSmoother(PoseSmoothParams.ForStrokePercent(motionBase, accRampTime));
        Span<float> start = stackalloc float[6];
        CurrentStrokePercent(motionBase, start);
        k.Reset(start);
        k.RequestAccRamp();
        return k;
    }

    public static void CurrentStrokePercent(MotionBase motionBase, Span<float> seed)
    {
        // 平台自动模式执行脚本时取最近下发的 Var11..16，否则按实际行程算。
        HostToMotion h = motionBase.LastHostToMotion;
        // Both the status word and the last command word must match; otherwise the measured
        // strokes are converted.
        if (motionBase.StatusWord == eState.STATE_ActuatorFollowUp &&
            h.CommandWord == eCommandWord.COMMAND_ActuatorFollowUp)
        {
            seed[0] = h.Var11;
            seed[1] = h.Var12;
            seed[2] = h.Var13;
            seed[3] = h.Var14;
            seed[4] = h.Var15;
            seed[5] = h.Var16;
            return;
        }

        for (int i = 0; i < 6; i++)
        {
            float max = motionBase.Actuators[i].MaxStroke;
            float s = motionBase.Actuators[i].Stroke;
            // Stroke 150 of MaxStroke 200 gives 75. Results are clamped to 0..100, and unknown
            // values become NaN, which Reset turns into 0.
            seed[i] = max > 0f && !float.IsNaN(s)
                ? Math.Clamp(s / max * 100f, 0f, 100f)
                : float.NaN;
        }
    }

    public float AccScale => _accScale;

    public IReadOnlyList<float> Position => _pos;

    public void Reset(ReadOnlySpan<float> startPose)
    {
        for (int i = 0; i < 6; i++)
        {
            // _inputPre starts equal to the position, so the first Update has no feedforward jump.
            float s = float.IsNaN(startPose[i]) ? 0f : startPose[i];
            _pos[i] = s;
            _inputPre[i] = s;
            _vel[i] = 0f;
        }

        _accScale = 1f;
        _accRampReq = false;
    }

    public void RequestAccRamp() => _accRampReq = true;

    public void Update(in ReadOnlySpan<float> inputs, Span<float> outputs)
    {
        // The ramp begins at the first Update after a request, so that step already uses a scale
        // of Dt / AccRampTime.
        if (_accRampReq)
        {
            _accRampReq = false;
            _accScale = 0f;
        }

        if (_accScale < 1f)
        {
            // With AccRampTime 5, the scale grows by 0.002 per step and reaches 1 after 500
            // updates, which is 5 s. A ramp time not above Dt jumps straight to 1.
            _accScale = _paras.AccRampTime > Dt ? _accScale + Dt / _paras.AccRampTime : 1f;
            if (_accScale > 1f) _accScale = 1f;
        }

        // Gains are clamped on every step, so Kp 20 acts as 10.
        float _kp = Math.Clamp(_paras.Kp, 1f, 10f);
        float _kvp = Math.Clamp(_paras.KpVel, 10f, 100f);
        float _kfp = Math.Clamp(_paras.KpFeedforward, 10f, 100f);
        for (int i = 0; i < 6; i++)
        {
            float v = _paras.MaxV[i];
            float a = _paras.MaxA[i] * _accScale;

            float inp = inputs[i];
            // When KpFeedforward is 100 (1/Dt), this equals the target's velocity over the last
            // step.
            float feed = (inp - _inputPre[i]) * _kfp;

            // Desired velocity is the position error times Kp plus feedforward, limited to ±MaxV.
            // Acceleration is the velocity error times KpVel, limited to ±MaxA times the ramp
            // scale.
            float accel = Math.Clamp((Math.Clamp((inp - _pos[i]) * _kp + feed, -v, v) - _vel[i]) * _kvp, -a, a);

            // Velocity is updated first, and the new velocity then moves the position.
            _vel[i] += accel * Dt;
            _pos[i] += _vel[i] * Dt;

            _inputPre[i] = inp;

            outputs[i] = _pos[i];
        }
    }
}
