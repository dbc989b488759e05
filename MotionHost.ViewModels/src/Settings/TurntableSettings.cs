/*
 * Persists turntable options as TurntableSettings.json: enabled and manual flags, host and
 * motion-base endpoints, and a TFTP port. Default is loaded through CreateLoaded on first access.
 * The endpoints stay empty or 0 until the file supplies them.
 */
using MotionHost.ViewModels.Settings;
using System.Text.Json.Serialization;

namespace MotionHost.ViewModels.Settings;

public class TurntableSettings : JsonStorage
{
    private static TurntableSettings? _default;

    public static TurntableSettings Default => _default ??= CreateLoaded<TurntableSettings>();

    public TurntableSettings() => StorageFileName = "TurntableSettings.json";

    public bool IsEnabled { get; set; }
    public bool IsManual { get; set; }

    public string HostIP { get; set; } = "";
    public int HostPort { get; set; }
    public string MotionBaseIP { get; set; } = "";
    public int MotionBasePort { get; set; }

    public int TftpPort { get; set; } = 10069;
}
