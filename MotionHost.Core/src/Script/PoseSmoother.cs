/*
 * Smooths six target values into a continuous trajectory, one fixed step per Update call. Each
 * axis keeps a position, a velocity and the previous input; the position error and the input
 * change become a demanded velocity limited by MaxV, the velocity moves toward it under an
 * acceleration limit of MaxA times the ramp scale, and the position integrates the velocity.
 * StartPose and StartStrokePercent build the parameters, reset the state to the machine's current
 * values and request an acceleration ramp, after which callers pass inputs in the same units every
 * tick.
 */
using System.Collections.Generic;

namespace MotionHost.Core.Script;

/// <summary>
        /// 6 轴姿态平滑整形器。
        /// 时序每步固定：AccScale 入阶(可选) → Kp 规划 → 速度环(限速+限加速)对含 Kp 的输入积分
        /// → 位置积分；KpFeedforward 前馈加回输入变化量。
        /// 行程占比模式可由 StartStrokePercent() 按最大行程换算后整形。
        /// </summary>
        public sealed class PoseSmoother
        {
            /// <summary>
            /// Update never measures time, so calling it at another rate changes real speeds in
            /// proportion; at 20 ms per call the motion runs at half speed.
            /// </summary>
            public const float Dt = 0.01f;
            public const float DefaultAccRampSeconds = 5f;

            /// <summary>
            /// Position state that Update writes to outputs; _inputPre keeps last step's input for
            /// the feedforward term.
            /// </summary>
            private readonly float[] _pos = new float[6];
            private readonly float[] _vel = new float[6];
            private readonly float[] _inputPre = new float[6];
            private readonly PoseSmoothParams _paras;
            /// <summary>
            /// _accScale multiplies every MaxA; a ramp request only sets _accRampReq and takes
            /// effect on the next Update.
            /// </summary>
            private float _accScale = 1f;
            private bool _accRampReq;

            public PoseSmoother(PoseSmoothParams paras)
            {
                _paras = paras;
            }

            /// <summary>位置环输出初始化为当前姿态,避免起点跳变(传入 DOFs.DemandValue)</summary>
            public void Reset(ReadOnlySpan<float> startPose)
            {
                for (var n = 0; n < 6; n++)
                {
                    // A NaN start value becomes 0; a span shorter than six throws.
                    var v = float.IsNaN(startPose[n]) ? 0f : startPose[n];
                    _pos[n] = v;
                    _inputPre[n] = v;
                    _vel[n] = 0f;
                }

                // Reset clears any pending ramp request and restores full acceleration, which is
                // why the factories call RequestAccRamp after it.
                _accScale = 1f;
                _accRampReq = false;
            }

            /// <summary>以平台 6 轴当前需求值为起点的姿态平滑器。</summary>
            public static PoseSmoother StartPose(MotionBase motionBase, float accRampTime = DefaultAccRampSeconds)
            {
                var smoother = new PoseSmoother(PoseSmoothParams.ForPose(motionBase, accRampTime));
                var start = new[]
                {
                    motionBase.DOFs[0].DemandValue, motionBase.DOFs[1].DemandValue,
                    motionBase.DOFs[2].DemandValue, motionBase.DOFs[3].DemandValue,
                    motionBase.DOFs[4].DemandValue, motionBase.DOFs[5].DemandValue
                };
                smoother.Reset(start);
                smoother.RequestAccRamp();
                return smoother;
            }

            /// <summary>单位为行程占比的 6 轴平滑器。起点由 6 个执行器当前 Stroke 换算。</summary>
            public static PoseSmoother StartStrokePercent(MotionBase motionBase, float accRampTime = DefaultAccRampSeconds)
            {
                var smoother = new PoseSmoother(PoseSmoothParams.ForStrokePercent(motionBase, accRampTime));
                Span<float> start = stackalloc float[6];
                for (var i = 0; i < 6; i++)
                {
                    var max = motionBase.Actuators[i].MaxStroke;
                    var stroke = motionBase.Actuators[i].Stroke;
                    // Example: stroke 50 on a 200 maximum gives 25; results are clamped to 0..100,
                    // and an axis without a positive maximum or with a NaN stroke gets NaN, which
                    // Reset turns into 0.
                    start[i] = max > 0f && !float.IsNaN(stroke) ? Math.Clamp(stroke / max * 100f, 0f, 100f) : float.NaN;
                }

                smoother.Reset(start);
                smoother.RequestAccRamp();
                return smoother;
            }

            /// <summary>当前加速度缩放系数 0~1（入阶完成前 &lt;1）</summary>
            public float AccScale => _accScale;

            /// <summary>当前位置环内部值(规划态、含前馈);稳态≈驱动值</summary>
            public IReadOnlyList<float> Position => _pos;

            /// <summary>起跑/停减速可选:请求加速度从 0 重新入阶,不影响位置/速度</summary>
            public void RequestAccRamp()
            {
                _accRampReq = true;
            }

            /// <summary>
            /// 每拍(10ms)主流程:输入 → 输出。
            /// </summary>
            public void Update(ReadOnlySpan<float> inputs, Span<float> outputs)
            {
                if (_accRampReq)
                {
                    // The request is consumed here, so the scale restarts from 0 even in the
                    // middle of an earlier ramp.
                    _accRampReq = false;
                    _accScale = 0f;
                }

                if (_accScale < 1f)
                {
                    // Example: AccRampTime 5 adds 0.002 per step and reaches 1 after 500 updates,
                    // which is 5 s; an AccRampTime at or below Dt jumps straight to 1.
                    _accScale = _paras.AccRampTime > Dt ? _accScale + Dt / _paras.AccRampTime : 1f;
                    if (_accScale > 1f) _accScale = 1f;
                }

                var kp = Math.Clamp(_paras.Kp, 1f, 10f);
                var kpVel = Math.Clamp(_paras.KpVel, 10f, 100f);
                var kpFf = Math.Clamp(_paras.KpFeedforward, 10f, 100f);
                for (var n = 0; n < 6; n++)
                {
                    var vMax = _paras.MaxV[n];
                    var aMax = _paras.MaxA[n] * _accScale;
                    var input = inputs[n];
                    // Example: kp 10, input 10, position 0 gives 100; with vMax 20 the demand
                    // clamps to 20, acc is 2000 clamped to an aMax of 200, so velocity becomes 2
                    // and position 0.02.
                    var err = (input - _pos[n]) * kp;
                    // This is the change since the last step, not per second, so a one-unit jump
                    // with gain 100 adds 100 to the velocity demand for that single step.
                    var delta = (input - _inputPre[n]) * kpFf;
                    var vDemand = Math.Clamp(err + delta, -vMax, vMax);
                    var acc = (vDemand - _vel[n]) * kpVel;
                    acc = Math.Clamp(acc, -aMax, aMax);
                    _vel[n] += acc * Dt;
                    _pos[n] += _vel[n] * Dt;
                    _inputPre[n] = input;
                    // Both spans need at least six elements.
                    outputs[n] = _pos[n];
                }
            }
        }
