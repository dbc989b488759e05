using MotionHost.Core.Plc;
using System.Text.Json.Serialization;
using MotionHost.ViewModels.Settings;

namespace MotionHost.Modules.CinemaSeat.ViewModels;

/// <summary>
/// 影院座椅模块配置
/// </summary>
public class CinemaSeatSettings : JsonStorage
{
    /// <summary>
    /// New settings start with the module switched on.
    /// </summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// 本机侦听端口
    /// </summary>
    public int LocalPort { get; set; } = 11113;

    /// <summary>
    /// 发送目标 IP
    /// </summary>
    public string PlcIp { get; set; } = "127.0.0.1";

    /// <summary>
    /// 发送目标端口
    /// </summary>
    public int PlcPort { get; set; } = 11222;

    /// <summary>
    /// False by default, so datagrams are accepted from any sender.
    /// </summary>
    public bool FilterBySource { get; set; } = false;

    /// <summary>
    /// Milliseconds; the default 15000 is fifteen seconds.
    /// </summary>
    public int OfflineTimeoutMs { get; set; } = 15000;
}
