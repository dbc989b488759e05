/*
 * Holds the general configuration values as a flat set of properties: a platform SN, five on/off
 * switches, motion limits (some with a "2"-suffixed counterpart), gain and smoothing factors,
 * reset speeds, torque-zeroing settings and two coefficient arrays. Each property has a private
 * backing field. Its setter writes the field and calls the inherited OnPropertyChanged only when
 * the new value differs from the stored one, so assigning an equal value does nothing. Every
 * property carries a JsonProperty attribute whose key equals the property name, which ties the
 * serialized form to those strings rather than to the C# identifiers. No property reads or checks
 * another, and no range is enforced, so any int, float or array is stored as given.
 */
using MotionHost.Core;
using Newtonsoft.Json;

namespace MotionHost.ViewModels
{
    /// <summary>
    /// 配置参数
    /// </summary>
    public class GeneralParasVM : ViewModelBase
    {
        /// <summary>
        /// Starts at 0. When Newtonsoft.Json reads a document without an "SN" key, it leaves this
        /// initial value in place, so afterwards a missing key and an explicit 0 look the same.
        /// </summary>
        private int _SN = 0;
        /// <summary>
        /// 使用的平台SN码
        /// </summary>
        [JsonProperty("SN")]
        public int SN
        {
            get => _SN;
            set
            {
                // Integer comparison is exact: setting 5 over 5 skips both the store and the
                // OnPropertyChanged call, while 6 over 5 does both.
                if (_SN != value)
                {
                    _SN = value;
                    // The field is written before OnPropertyChanged runs, so anything that call
                    // triggers which reads SN back through the getter sees the new value.
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// As with the other bool fields here, false is both the initial value and the value kept
        /// when the "IsOfflineMode" key is absent from loaded JSON.
        /// </summary>
        private bool _IsOfflineMode = false;
        /// <summary>
        /// 是否是离线模式( 即不连接伺服驱动器)
        /// </summary>
        [JsonProperty("IsOfflineMode")]
        public bool IsOfflineMode
        {
            get => _IsOfflineMode;
            set
            {
                // A bool has only two values, so this setter stores and notifies only when the
                // flag actually flips; setting true twice makes a single call.
                if (_IsOfflineMode != value)
                {
                    _IsOfflineMode = value;
                    OnPropertyChanged();
                }
            }
        }

        private bool _IsEmrgIOActive = false;
        /// <summary>
        /// 是否启用急停
        /// </summary>
        [JsonProperty("IsEmrgIOActive")]
        public bool IsEmrgIOActive
        {
            get => _IsEmrgIOActive;
            set
            {
                if (_IsEmrgIOActive != value)
                {
                    _IsEmrgIOActive = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Defaults to false like the other switches; nothing in this class sets it from another
        /// property.
        /// </summary>
        private bool _IsPDOCheckActive = false;
        /// <summary>
        /// 是否启动姿态正解安全监测
        /// </summary>
        [JsonProperty("IsPDOCheckActive")]
        public bool IsPDOCheckActive
        {
            get => _IsPDOCheckActive;
            set
            {
                if (_IsPDOCheckActive != value)
                {
                    _IsPDOCheckActive = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Independent of IsTorqueZeroingMode further down; setting one flag leaves the other
        /// unchanged.
        /// </summary>
        private bool _IsZeroingActive = false;
        /// <summary>
        /// 是否启用上电校零
        /// </summary>
        [JsonProperty("IsZeroingActive")]
        public bool IsZeroingActive
        {
            get => _IsZeroingActive;
            set
            {
                if (_IsZeroingActive != value)
                {
                    _IsZeroingActive = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// ‘🔼’的最大角度
        /// </summary>
        private float _MaxPitch = 0;
        /// <summary>
        /// The key repeats the property name. Renaming the C# property alone keeps the JSON key
        /// "MaxPitch". Editing this string instead makes Newtonsoft.Json, by default, skip the old
        /// key in existing files, and the property then stays at 0.
        /// </summary>
        [JsonProperty("MaxPitch")]
        public float MaxPitch
        {
            get => _MaxPitch;
            set
            {
                // Float != is exact: 10.5f over 10.0f stores and notifies. Under IEEE rules -0f
                // equals 0f, so writing -0f over the initial 0 is skipped and the field keeps +0.
                // NaN never equals itself, so every NaN assignment stores and calls
                // OnPropertyChanged again.
                if (_MaxPitch != value)
                {
                    _MaxPitch = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// ‘↘’的最大角度
        /// </summary>
        private float _MinPitch = 0;
        /// <summary>
        /// No check ties MinPitch to MaxPitch. Each accepts any float, including values that leave
        /// MinPitch above MaxPitch.
        /// </summary>
        [JsonProperty("MinPitch")]
        public float MinPitch
        {
            get => _MinPitch;
            set
            {
                if (_MinPitch != value)
                {
                    _MinPitch = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// ‘↻’的最大角度
        /// </summary>
        private float _MaxRoll = 0;
        /// <summary>
        /// Same change-only setter pattern as MaxPitch; the value is stored unscaled and unclamped.
        /// </summary>
        [JsonProperty("MaxRoll")]
        public float MaxRoll
        {
            get => _MaxRoll;
            set
            {
                if (_MaxRoll != value)
                {
                    _MaxRoll = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// ‘↺’的最大角度
        /// </summary>
        private float _MaxYaw = 0;
        [JsonProperty("MaxYaw")]
        public float MaxYaw
        {
            get => _MaxYaw;
            set
            {
                if (_MaxYaw != value)
                {
                    _MaxYaw = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// ‘←’的最大线位移
        /// </summary>
        private float _MaxSway = 0;
        /// <summary>
        /// Like every float here, it starts at 0 and keeps 0 if its key is missing from loaded
        /// JSON.
        /// </summary>
        [JsonProperty("MaxSway")]
        public float MaxSway
        {
            get => _MaxSway;
            set
            {
                if (_MaxSway != value)
                {
                    _MaxSway = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// ‘→’的正向最大线位移
        /// </summary>
        private float _MaxSurge = 0;
        [JsonProperty("MaxSurge")]
        public float MaxSurge
        {
            get => _MaxSurge;
            set
            {
                if (_MaxSurge != value)
                {
                    _MaxSurge = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// ‘→’的负向最大线位移
        /// </summary>
        private float _MinSurge = 0;
        /// <summary>
        /// Stored independently of MaxSurge. No sign or ordering rule between the two is applied
        /// here.
        /// </summary>
        [JsonProperty("MinSurge")]
        public float MinSurge
        {
            get => _MinSurge;
            set
            {
                if (_MinSurge != value)
                {
                    _MinSurge = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// ‘↕’的最大线位移
        /// </summary>
        private float _MaxHeave = 0;
        [JsonProperty("MaxHeave")]
        public float MaxHeave
        {
            get => _MaxHeave;
            set
            {
                if (_MaxHeave != value)
                {
                    _MaxHeave = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// ‘🔼’2阶最大角速度
        /// </summary>
        private float _MaxPitch2 = 0;
        /// <summary>
        /// The "2" properties are separate fields with their own JSON keys, so setting MaxPitch
        /// never changes MaxPitch2, and the reverse is also true.
        /// </summary>
        [JsonProperty("MaxPitch2")]
        public float MaxPitch2
        {
            get => _MaxPitch2;
            set
            {
                if (_MaxPitch2 != value)
                {
                    _MaxPitch2 = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// ‘↻’二阶最大角速度
        /// </summary>
        private float _MaxRoll2 = 0;
        [JsonProperty("MaxRoll2")]
        public float MaxRoll2
        {
            get => _MaxRoll2;
            set
            {
                if (_MaxRoll2 != value)
                {
                    _MaxRoll2 = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// ‘↺’二阶最大角速度
        /// </summary>
        private float _MaxYaw2 = 0;
        [JsonProperty("MaxYaw2")]
        public float MaxYaw2
        {
            get => _MaxYaw2;
            set
            {
                if (_MaxYaw2 != value)
                {
                    _MaxYaw2 = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// ‘←’二阶线加速度
        /// </summary>
        private float _MaxSway2 = 0;
        /// <summary>
        /// Same float comparison rules as above, including the NaN and -0f cases.
        /// </summary>
        [JsonProperty("MaxSway2")]
        public float MaxSway2
        {
            get => _MaxSway2;
            set
            {
                if (_MaxSway2 != value)
                {
                    _MaxSway2 = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// ‘→’二阶线加速度
        /// </summary>
        private float _MaxSurge2 = 0;
        [JsonProperty("MaxSurge2")]
        public float MaxSurge2
        {
            get => _MaxSurge2;
            set
            {
                if (_MaxSurge2 != value)
                {
                    _MaxSurge2 = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// ‘↕’二阶线加速度
        /// </summary>
        private float _MaxHeave2 = 0;
        [JsonProperty("MaxHeave2")]
        public float MaxHeave2
        {
            get => _MaxHeave2;
            set
            {
                if (_MaxHeave2 != value)
                {
                    _MaxHeave2 = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 位置控制P
        /// </summary>
        private float _KpPos = 0;
        /// <summary>
        /// Gains are stored raw, so 0, negative or very large values all pass the setter unchanged.
        /// </summary>
        [JsonProperty("KpPos")]
        public float KpPos
        {
            get => _KpPos;
            set
            {
                if (_KpPos != value)
                {
                    _KpPos = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 速度控制P
        /// </summary>
        private float _KpVel = 0;
        [JsonProperty("KpVel")]
        public float KpVel
        {
            get => _KpVel;
            set
            {
                if (_KpVel != value)
                {
                    _KpVel = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 速度前馈
        /// </summary>
        private float _KpFeedforward = 0;
        /// <summary>
        /// Holds no link to KpPos or KpVel; each gain is written and notified on its own.
        /// </summary>
        [JsonProperty("KpFeedforward")]
        public float KpFeedforward
        {
            get => _KpFeedforward;
            set
            {
                if (_KpFeedforward != value)
                {
                    _KpFeedforward = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// MaxAngVel
        /// </summary>
        private float _MaxAngVel = 0;
        /// <summary>
        /// MaxAngVel, MaxAngAcc, MaxLinearVel and MaxLinearAcc are four independent floats with no
        /// relation enforced between them.
        /// </summary>
        [JsonProperty("MaxAngVel")]
        public float MaxAngVel
        {
            get => _MaxAngVel;
            set
            {
                if (_MaxAngVel != value)
                {
                    _MaxAngVel = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// MaxAngAcc
        /// </summary>
        private float _MaxAngAcc = 0;
        [JsonProperty("MaxAngAcc")]
        public float MaxAngAcc
        {
            get => _MaxAngAcc;
            set
            {
                if (_MaxAngAcc != value)
                {
                    _MaxAngAcc = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// MaxLinearVel
        /// </summary>
        private float _MaxLinearVel = 0;
        [JsonProperty("MaxLinearVel")]
        public float MaxLinearVel
        {
            get => _MaxLinearVel;
            set
            {
                if (_MaxLinearVel != value)
                {
                    _MaxLinearVel = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// MaxLinearAcc
        /// </summary>
        private float _MaxLinearAcc = 0;
        [JsonProperty("MaxLinearAcc")]
        public float MaxLinearAcc
        {
            get => _MaxLinearAcc;
            set
            {
                if (_MaxLinearAcc != value)
                {
                    _MaxLinearAcc = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 零位回归时的角速度(°/s)
        /// </summary>
        private float _AngularSpeedofReset = 0;
        /// <summary>
        /// Holds the number exactly as given; no unit conversion takes place in this class.
        /// </summary>
        [JsonProperty("AngularSpeedofReset")]
        public float AngularSpeedofReset
        {
            get => _AngularSpeedofReset;
            set
            {
                if (_AngularSpeedofReset != value)
                {
                    _AngularSpeedofReset = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 零位回归时的线速度（mm/s）
        /// </summary>
        private float _LinearSpeedofReset = 0;
        [JsonProperty("LinearSpeedofReset")]
        public float LinearSpeedofReset
        {
            get => _LinearSpeedofReset;
            set
            {
                if (_LinearSpeedofReset != value)
                {
                    _LinearSpeedofReset = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 启动单步运动中的电动缸的最大伸缩量
        /// </summary>
        private float _MaxStepofActuator = 0;
        /// <summary>
        /// Any float is accepted, including 0 or a negative value.
        /// </summary>
        [JsonProperty("MaxStepofActuator")]
        public float MaxStepofActuator
        {
            get => _MaxStepofActuator;
            set
            {
                if (_MaxStepofActuator != value)
                {
                    _MaxStepofActuator = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 模式切换位置控制与扭矩控制
        /// </summary>
        private bool _IsTorqueZeroingMode = false;
        /// <summary>
        /// The flag does not reset or read ZeroingTorquePrecent; the percentage keeps its value
        /// whichever way the flag is set.
        /// </summary>
        [JsonProperty("IsTorqueZeroingMode")]
        public bool IsTorqueZeroingMode
        {
            get => _IsTorqueZeroingMode;
            set
            {
                if (_IsTorqueZeroingMode != value)
                {
                    _IsTorqueZeroingMode = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 扭矩校零时保持扭矩百分比
        /// </summary>
        private int _ZeroingTorquePrecent = 0;
        /// <summary>
        /// An int with no range check, so 150 or -10 is stored as is. The JSON key is the exact
        /// string "ZeroingTorquePrecent", so files must use that spelling.
        /// </summary>
        [JsonProperty("ZeroingTorquePrecent")]
        public int ZeroingTorquePrecent
        {
            get => _ZeroingTorquePrecent;
            set
            {
                if (_ZeroingTorquePrecent != value)
                {
                    _ZeroingTorquePrecent = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// HomeOffset
        /// </summary>
        private float _HomeOffset = 0;
        /// <summary>
        /// Starts at 0 and is stored unchanged; no other property here is adjusted by it.
        /// </summary>
        [JsonProperty("HomeOffset")]
        public float HomeOffset
        {
            get => _HomeOffset;
            set
            {
                if (_HomeOffset != value)
                {
                    _HomeOffset = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 电缸最大复位速度
        /// </summary>
        private float _MaxStrokeVel = 0;
        [JsonProperty("MaxStrokeVel")]
        public float MaxStrokeVel
        {
            get => _MaxStrokeVel;
            set
            {
                if (_MaxStrokeVel != value)
                {
                    _MaxStrokeVel = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 电缸最大复位加速度
        /// </summary>
        private float _MaxStrokeAcc = 0;
        [JsonProperty("MaxStrokeAcc")]
        public float MaxStrokeAcc
        {
            get => _MaxStrokeAcc;
            set
            {
                if (_MaxStrokeAcc != value)
                {
                    _MaxStrokeAcc = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 最大位置跟踪误差(缸)
        /// </summary>
        private float _MaxPosErr_puu = 0;
        /// <summary>
        /// Compared and stored like the other floats; no conversion is applied to the value.
        /// </summary>
        [JsonProperty("MaxPosErr_puu")]
        public float MaxPosErr_puu
        {
            get => _MaxPosErr_puu;
            set
            {
                if (_MaxPosErr_puu != value)
                {
                    _MaxPosErr_puu = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 加速度平滑系数
        /// </summary>
        private float _AcSmoothKp = 0;
        /// <summary>
        /// The three smoothing factors below are separate from KpPos, KpVel and KpFeedforward, and
        /// each has its own key.
        /// </summary>
        [JsonProperty("AcSmoothKp")]
        public float AcSmoothKp
        {
            get => _AcSmoothKp;
            set
            {
                if (_AcSmoothKp != value)
                {
                    _AcSmoothKp = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 速度平滑系数
        /// </summary>
        private float _AcSmoothKpVel = 0;
        [JsonProperty("AcSmoothKpVel")]
        public float AcSmoothKpVel
        {
            get => _AcSmoothKpVel;
            set
            {
                if (_AcSmoothKpVel != value)
                {
                    _AcSmoothKpVel = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 速度平滑前馈
        /// </summary>
        private float _AcSmoothKpFeedforward = 0;
        [JsonProperty("AcSmoothKpFeedforward")]
        public float AcSmoothKpFeedforward
        {
            get => _AcSmoothKpFeedforward;
            set
            {
                if (_AcSmoothKpFeedforward != value)
                {
                    _AcSmoothKpFeedforward = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 正向差动补偿系数
        /// </summary>
        private float[]? _CalibrationCoefPositive = null;
        /// <summary>
        /// Starts null and stays null when the key is missing from loaded JSON, so readers of this
        /// property must allow for null.
        /// </summary>
        [JsonProperty("CalibrationCoefPositive")]
        public float[]? CalibrationCoefPositive
        {
            get => _CalibrationCoefPositive;
            set
            {
                // The static Equals falls back to reference comparison for arrays. Null over null
                // is skipped, but a new array {1f, 2f} replacing another {1f, 2f} is stored and
                // notifies. Changing an element in place through the getter never reaches this
                // setter.
                if (!Equals(_CalibrationCoefPositive, value))
                {
                    // Only the reference is stored, so the caller and this object share the same
                    // array afterwards.
                    _CalibrationCoefPositive = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 反向差动补偿系数
        /// </summary>
        private float[]? _CalibrationCoefNegative = null;
        [JsonProperty("CalibrationCoefNegative")]
        public float[]? CalibrationCoefNegative
        {
            get => _CalibrationCoefNegative;
            set
            {
                // Same reference-based comparison as CalibrationCoefPositive; the two arrays are
                // never checked for matching lengths.
                if (!Equals(_CalibrationCoefNegative, value))
                {
                    _CalibrationCoefNegative = value;
                    OnPropertyChanged();
                }
            }
        }
    }
}
