/*
 * Holds default UDP port numbers for configuration and print traffic in settable static
 * properties. It also declares ControllerInfo, a settable record of a controller's addresses,
 * ports, type string and mode integers.
 */
using ValteNo.CommonModule.Json;

namespace MotionHost.Core
{
    internal static class Constant
    {
        /// <summary>
        /// 通信UDP端口（本地端口、平台端口）
        /// </summary>
        public static int CfgLocalPort { get; set; } = 10530;  // PC 端配置上送
        public static int CfgRemotePort { get; set; } = 10520;  // 平台端配置下发

        /// <summary>
        /// 打印UDP端口（本地端口、平台端口）
        /// </summary>
        public static int MotionPrintPort { get; set; } = 10730;
        public static int HostPrintPort { get; set; } = 10740;
    }

    /// <summary>
    /// String members default to empty and numeric members to 0, so an unfilled instance never
    /// yields null strings.
    /// </summary>
    public class ControllerInfo
    {
        public string BaseIP { get; set; } = "";
        public int BasePort { get; set; }
        public string HostIP { get; set; } = "";
        public int HostPort { get; set; }
        public int TFTPPort { get; set; }
        public string ControllerType { get; set; } = "";
        public int DynamicSession { get; set; }
        public int Coordinate { get; set; }
        public int DeviceType { get; set; }
    }
}
