/*
 * Holds network settings: two address/port pairs (BaseIP/BasePort and HostIP/HostPort) plus Mask,
 * Gateway and MAC strings. Each setter stores the value and calls the inherited OnPropertyChanged
 * only on change. Strings are compared with string.Equals using StringComparison.Ordinal, and ints
 * with !=. Nothing is parsed or validated here, so any text is accepted as an address.
 */
using System;
using MotionHost.Core;
using Newtonsoft.Json;

namespace MotionHost.ViewModels
{
    /// <summary>
    /// IP配置文件
    /// </summary>
    public class IPAddressVM : ViewModelBase
    {
        /// <summary>
        /// Has no initializer, so it is null until it is set, and it stays null after loading a
        /// document without "BaseIP"; the same holds for the other string fields.
        /// </summary>
        private string _BaseIP;
        /// <summary>
        /// 伺服驱动器IP地址
        /// </summary>
        [JsonProperty("BaseIP")]
        public string BaseIP
        {
            get => _BaseIP;
            set
            {
                if (!string.Equals(_BaseIP, value, StringComparison.Ordinal))
                {
                    _BaseIP = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Starts at 0. There is no port range check, so 70000 or -1 is stored as is.
        /// </summary>
        private int _BasePort = 0;
        /// <summary>
        /// 伺服驱动器端口
        /// </summary>
        [JsonProperty("BasePort")]
        public int BasePort
        {
            get => _BasePort;
            set
            {
                if (_BasePort != value)
                {
                    _BasePort = value;
                    OnPropertyChanged();
                }
            }
        }

        private string _HostIP;
        /// <summary>
        /// 客户端IP地址
        /// </summary>
        [JsonProperty("HostIP")]
        public string HostIP
        {
            get => _HostIP;
            set
            {
                if (!string.Equals(_HostIP, value, StringComparison.Ordinal))
                {
                    _HostIP = value;
                    OnPropertyChanged();
                }
            }
        }

        private int _HostPort = 0;
        /// <summary>
        /// 客户端端口
        /// </summary>
        [JsonProperty("HostPort")]
        public int HostPort
        {
            get => _HostPort;
            set
            {
                if (_HostPort != value)
                {
                    _HostPort = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Kept as free text; no format is required, and the value is not compared with HostIP or
        /// Gateway.
        /// </summary>
        private string _Mask;
        /// <summary>
        /// 子网掩码
        /// </summary>
        [JsonProperty("Mask")]
        public string Mask
        {
            get => _Mask;
            set
            {
                if (!string.Equals(_Mask, value, StringComparison.Ordinal))
                {
                    _Mask = value;
                    OnPropertyChanged();
                }
            }
        }

        private string _Gateway;
        /// <summary>
        /// 网关
        /// </summary>
        [JsonProperty("Gateway")]
        public string Gateway
        {
            get => _Gateway;
            set
            {
                if (!string.Equals(_Gateway, value, StringComparison.Ordinal))
                {
                    _Gateway = value;
                    OnPropertyChanged();
                }
            }
        }

        private string _MAC;
        /// <summary>
        /// MAC地址
        /// </summary>
        [JsonProperty("MAC")]
        public string MAC
        {
            get => _MAC;
            set
            {
                // Ordinal comparison is case-sensitive, so replacing an uppercase MAC string with
                // the same letters in lowercase counts as a change and notifies.
                if (!string.Equals(_MAC, value, StringComparison.Ordinal))
                {
                    _MAC = value;
                    OnPropertyChanged();
                }
            }
        }
    }
}
