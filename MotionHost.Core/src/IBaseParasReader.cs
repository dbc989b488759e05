namespace MotionHost.Core;

/// <summary>
/// 连接后从设备读取参数.
/// </summary>
public interface IBaseParasReader
{
    /// <summary>正在读的文件 (出错时用于提示).</summary>
    string ReadingFile { get; }

    BaseParas ReadDeviceConfigs(string ip);
}

/// <summary>
/// TwinCAT 控制器的参数读取器. 其参数经 ADS 由 TwinCAT 模块读写, 连接时不读文件,
/// 设备参数保持默认值.
/// </summary>
public class UdpParasReader : IBaseParasReader
{
    public string ReadingFile { get; private set; } = string.Empty;

    public BaseParas ReadDeviceConfigs(string ip) => new();
}
