/*
 * Gives the six-axis emulator's own address and port and the host's address and port; the TFTP
 * server binds to BaseIp and accepts only HostIp.
 */
using ValteNo.CommonModule.Json;

namespace Emulator.Parameters.Dofs;

public class IPAddressSettings : JsonStorage
{
    private static IPAddressSettings? _default;
    public static IPAddressSettings Default => _default ??= new IPAddressSettings();
    public string BaseIp = "127.0.0.1";
    public string HostIp = "127.0.0.1";
    public int BasePort = 10000;
    public int HostPort = 10010;

    public IPAddressSettings()
    {
        StorageFileName = "IPAddress.json"; //TFTP服务器工具的IP配置文件
    }
}
