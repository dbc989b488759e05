/*
 * Holds the turntable's network settings, including its own TFTP port and an Enabled flag, and
 * defines the folder where the other turntable settings files are stored.
 */
using System.IO;
using ValteNo.CommonModule.Json;

namespace Emulator.Parameters.Turntable;

public class TurntableIPAddressSettings : JsonStorage
{
    private static TurntableIPAddressSettings? _default;
    public static TurntableIPAddressSettings Default => _default ??= new TurntableIPAddressSettings();
    /// <summary>
    /// Recomputed on each access, under the user's application data folder.
    /// </summary>
    public static string ParameterDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Torlalin", "Emulator", "Turntable");
    public string BaseIp = "127.0.0.2";
    public string HostIp = "127.0.0.1";
    public int BasePort = 10000;
    public int HostPort = 10011;
    public int TftpPort = 10069;
    public bool Enabled = true;

    public TurntableIPAddressSettings()
    {
        // StorageDirectory is not set here, unlike the other turntable settings classes.
        StorageFileName = "TurntableIPAddress.json"; //转台 IP 配置文件
    }
}
