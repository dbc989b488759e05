using MotionHost.ViewModels.Settings;

namespace MotionHost.Modules.CinemaSeat.ViewModels;

/// <summary>
/// 影院凳网络设置。
/// <para>
/// 模块只作为 UDP 接收端，<b>始终监听本机的固定 UDP 端口 <see cref="LocalPort"/></b>；
/// <see cref="PlcIp"/> / <see cref="PlcPort"/> 是 PLC 的发送源地址，用于可选的来源过滤
/// （<see cref="FilterBySource"/>），开启时收到的 UDP 数据报都必须来自该 IP:端口。
/// </para>
/// </summary>
public class CinemaSeatSettings : JsonStorage
{
    public CinemaSeatSettings()
    {
        StorageFileName = "CinemaSeatSettings.json";
    }

    private static CinemaSeatSettings? _default;
    /// <summary>
    /// Loaded from the storage file on first access; later changes persist only after Save.
    /// </summary>
    public static CinemaSeatSettings Default => _default ??= CreateLoaded<CinemaSeatSettings>();

    /// <summary>是否启用影院凳模块（启用后绑定本地 UDP 端口监听）。</summary>
    public bool IsEnabled { get; set; }

    /// <summary>本机 UDP 监听端口（固定，默认 10060）。</summary>
    public int LocalPort { get; set; } = 10060;

    /// <summary>PLC IP（仅在 <see cref="FilterBySource"/> 开启时用于发送源地址校验）。</summary>
    public string PlcIp { get; set; } = "192.168.1.80";

    /// <summary>PLC 端口（仅在 <see cref="FilterBySource"/> 开启时用于发送源地址校验）。</summary>
    public int PlcPort { get; set; } = 10061;

    /// <summary>是否启用发送源校验：仅处理来自 <see cref="PlcIp"/>:<see cref="PlcPort"/> 的数据报（默认开启）。</summary>
    public bool FilterBySource { get; set; } = true;

    /// <summary>接收超时（毫秒）。超时后判断为离线，同时触发底层 UDP 断开重连。</summary>
    public int OfflineTimeoutMs { get; set; } = 500;
}
