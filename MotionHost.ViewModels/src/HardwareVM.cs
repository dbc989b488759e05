/*
 * Holds the mechanism's dimensions and drive settings: four flange measurements, the zero length,
 * stroke, gear ratio, screw pitch, PUU, rated motor torque and two bool switches. Every property
 * has a private backing field that starts at 0 or false. Its setter stores the value and calls the
 * inherited OnPropertyChanged only when the value differs from the current one. The JsonProperty
 * keys match the property names, including the lowercase "stroke". Nothing here checks ranges or
 * links values, so zero or negative dimensions are kept as given.
 */
using MotionHost.Core;
using Newtonsoft.Json;

namespace MotionHost.ViewModels
{
    /// <summary>
    /// 机构尺寸配置
    /// </summary>
    public class HardwareVM : ViewModelBase
    {
        /// <summary>
        /// The four side values are independent; no comparison keeps a short side below its long
        /// side.
        /// </summary>
        private float _MotionShortSide = 0;
        /// <summary>
        /// 球笼上安装电缸的法兰圆半径
        /// </summary>
        [JsonProperty("MotionShortSide")]
        public float MotionShortSide
        {
            get => _MotionShortSide;
            set
            {
                // Exact float comparison: 120.5f over 120.0f stores and notifies, while writing
                // the same value again does nothing.
                if (_MotionShortSide != value)
                {
                    _MotionShortSide = value;
                    OnPropertyChanged();
                }
            }
        }

        private float _MotionLongSide = 0;
        /// <summary>
        /// 球笼上安装电缸的法兰大边
        /// </summary>
        [JsonProperty("MotionLongSide")]
        public float MotionLongSide
        {
            get => _MotionLongSide;
            set
            {
                if (_MotionLongSide != value)
                {
                    _MotionLongSide = value;
                    OnPropertyChanged();
                }
            }
        }

        private float _BaseShortSide = 0;
        /// <summary>
        /// 平台上安装孔的法兰圆半径
        /// </summary>
        [JsonProperty("BaseShortSide")]
        public float BaseShortSide
        {
            get => _BaseShortSide;
            set
            {
                if (_BaseShortSide != value)
                {
                    _BaseShortSide = value;
                    OnPropertyChanged();
                }
            }
        }

        private float _BaseLongSide = 0;
        /// <summary>
        /// 平台上安装孔的法兰大边
        /// </summary>
        [JsonProperty("BaseLongSide")]
        public float BaseLongSide
        {
            get => _BaseLongSide;
            set
            {
                if (_BaseLongSide != value)
                {
                    _BaseLongSide = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Starts at 0, and nothing in this class derives it from the flange sizes or from stroke.
        /// </summary>
        private float _ZeroLength = 0;
        /// <summary>
        /// 零位长度
        /// </summary>
        [JsonProperty("ZeroLength")]
        public float ZeroLength
        {
            get => _ZeroLength;
            set
            {
                if (_ZeroLength != value)
                {
                    _ZeroLength = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Unlike the other members, both the property and its JSON key are the lowercase "stroke".
        /// The key string, not the C# name, decides what is written to JSON.
        /// </summary>
        private float _stroke = 0;
        /// <summary>
        /// 电缸行程(已经换算过差动)
        /// </summary>
        [JsonProperty("stroke")]
        public float stroke
        {
            get => _stroke;
            set
            {
                if (_stroke != value)
                {
                    _stroke = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// A float, while ScrewPitch and PUU below are int, so those two cannot hold fractional
        /// values.
        /// </summary>
        private float _GearRatio = 0;
        /// <summary>
        /// 电缸减速比(电机减速比和差动减速比的总和)
        /// </summary>
        [JsonProperty("GearRatio")]
        public float GearRatio
        {
            get => _GearRatio;
            set
            {
                if (_GearRatio != value)
                {
                    _GearRatio = value;
                    OnPropertyChanged();
                }
            }
        }

        private int _ScrewPitch = 0;
        /// <summary>
        /// 丝杠导程(已经换算过差动)
        /// </summary>
        [JsonProperty("ScrewPitch")]
        public int ScrewPitch
        {
            get => _ScrewPitch;
            set
            {
                if (_ScrewPitch != value)
                {
                    _ScrewPitch = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Any int is accepted, including 0 or a negative count.
        /// </summary>
        private int _PUU = 0;
        /// <summary>
        /// 电机编码器的一圈对应的脉冲数
        /// </summary>
        [JsonProperty("PUU")]
        public int PUU
        {
            get => _PUU;
            set
            {
                if (_PUU != value)
                {
                    _PUU = value;
                    OnPropertyChanged();
                }
            }
        }

        private float _MotorRatedTorque = 0;
        /// <summary>
        /// 电机额定扭矩
        /// </summary>
        [JsonProperty("MotorRatedTorque")]
        public float MotorRatedTorque
        {
            get => _MotorRatedTorque;
            set
            {
                if (_MotorRatedTorque != value)
                {
                    _MotorRatedTorque = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Like IsAbsoluteEncoder, this stays false unless set or loaded, and notifies only when
        /// flipped.
        /// </summary>
        private bool _IsParallelInstalledActuator = false;
        /// <summary>
        /// 是否是平行安装的电缸
        /// </summary>
        [JsonProperty("IsParallelInstalledActuator")]
        public bool IsParallelInstalledActuator
        {
            get => _IsParallelInstalledActuator;
            set
            {
                if (_IsParallelInstalledActuator != value)
                {
                    _IsParallelInstalledActuator = value;
                    OnPropertyChanged();
                }
            }
        }

        private bool _IsAbsoluteEncoder = false;
        /// <summary>
        /// 是否是绝对式编码器
        /// </summary>
        [JsonProperty("IsAbsoluteEncoder")]
        public bool IsAbsoluteEncoder
        {
            get => _IsAbsoluteEncoder;
            set
            {
                if (_IsAbsoluteEncoder != value)
                {
                    _IsAbsoluteEncoder = value;
                    OnPropertyChanged();
                }
            }
        }
    }
}
