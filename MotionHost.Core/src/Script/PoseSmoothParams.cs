/*
 * Holds the gains and per-axis limits that PoseSmoother reads on every step, and builds them from
 * a MotionBase in two ways. ForPose gives axes 0 to 2 the angular limits and axes 3 to 5 the
 * linear ones. ForStrokePercent scales one stroke velocity and acceleration limit per axis by that
 * actuator's maximum stroke. In both, a limit at or below zero on the MotionBase is replaced by
 * the matching fallback constant.
 */
namespace MotionHost.Core.Script;

/// <summary>
        /// 姿态平滑整形器参数（前三路角度 + 后三路位置）
        /// 速度/加速度上限取自 MotionBase.MaxAngVel/MaxAngAcc(前三路) 与 MaxLinearVel/MaxLinearAcc(后三路);
        /// 上限 ≤0 时使用内置后备值。
        /// 行程占比(StartStrokePercent)下输入单位为行程百分比(0~100%)，
        /// 速度/加速度上限 = MaxStrokeVel/MaxStrokeAcc × 100 ÷ 执行器 MaxStroke，
        /// 即折合到 % 单位的等效值。
        /// </summary>
        public sealed class PoseSmoothParams
        {
            private const float FallbackAngVel = 20f;
            private const float FallbackAngAcc = 200f;
            private const float FallbackLinearVel = 300f;
            private const float FallbackLinearAcc = 3000f;
            private const float FallbackStrokeVel = 250f; // 行程 % 单位后备速度上限
            private const float FallbackStrokeAcc = 3000f; // 行程 % 单位后备加速度上限

            /// <summary>
            /// PoseSmoother clamps Kp to 1..10 and KpVel and KpFeedforward to 10..100 on every
            /// step, so values beyond those bounds act as the bound.
            /// </summary>
            public float Kp = 10f;            // k_p_rate: 位置误差角速度增益 1~10
            public float KpVel = 100f;        // k_p_velocity: 速度误差角加速度增益 10~100
            public float KpFeedforward = 100f; // k_p_feedforward: 输入变化角速度增益 10~100
            /// <summary>
            /// Only the array references are readonly; the contents are written by the factories
            /// and can still be changed afterwards.
            /// </summary>
            public readonly float[] MaxV = new float[6];   // 各轴最大速度
            public readonly float[] MaxA = new float[6];   // 各轴最大加速度
            /// <summary>演出起跑/间隙停止：加速度缩放 0→1 的入阶时间(秒)</summary>
            public float AccRampTime = PoseSmoother.DefaultAccRampSeconds;

            /// <summary>
            /// 由 MotionBase 的角度/位置速度与加速度上限构建平滑参数(上限 ≤0 时取后备值)
            /// </summary>
            public static PoseSmoothParams ForPose(MotionBase motionBase,
                float accRampTime)
            {
                var angVel = motionBase.MaxAngVel > 0f ? motionBase.MaxAngVel : FallbackAngVel;
                var angAcc = motionBase.MaxAngAcc > 0f ? motionBase.MaxAngAcc : FallbackAngAcc;
                var linVel = motionBase.MaxLinearVel > 0f ? motionBase.MaxLinearVel : FallbackLinearVel;
                var linAcc = motionBase.MaxLinearAcc > 0f ? motionBase.MaxLinearAcc : FallbackLinearAcc;

                // Gains keep their defaults of 10, 100 and 100.
                var p = new PoseSmoothParams { AccRampTime = accRampTime };
                for (var i = 0; i < 6; i++)
                {
                    p.MaxV[i] = i < 3 ? angVel : linVel;  // 前三路角度,后三路位置
                    p.MaxA[i] = i < 3 ? angAcc : linAcc;
                }
                return p;
            }

            /// <summary>
            /// 行程占比(0~100%)版本的参数：各轴约束按当前行程上限折合而成。
            /// 返回的参数配合单位为行程%的整形器使用。
            /// </summary>
            public static PoseSmoothParams ForStrokePercent(MotionBase motionBase,
                float accRampTime)
            {
                var vel = motionBase.MaxStrokeVel > 0f ? motionBase.MaxStrokeVel : FallbackStrokeVel;
                var acc = motionBase.MaxStrokeAcc > 0f ? motionBase.MaxStrokeAcc : FallbackStrokeAcc;

                // KpFeedforward is left at its default of 100.
                var p = new PoseSmoothParams
                {
                    Kp = 5f,        // 行程整形使用的增益
                    KpVel = 100f,
                    AccRampTime = accRampTime
                };
                for (var i = 0; i < 6; i++)
                {
                    // Needs at least six actuators.
                    var maxStroke = motionBase.Actuators[i].MaxStroke; // 行程上限 → 折算因子
                    // Example: MaxStroke 200 gives factor 0.5, so a velocity limit of 250 becomes
                    // 125 percent per second; a MaxStroke at or below zero leaves the limits
                    // unscaled.
                    var factor = maxStroke > 0f ? 100f / maxStroke : 1f;
                    p.MaxV[i] = vel * factor;
                    p.MaxA[i] = acc * factor;
                }
                return p;
            }
        }
