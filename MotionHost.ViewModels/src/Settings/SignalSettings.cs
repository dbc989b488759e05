/*
 * Persists the signal tool's enabled flag and selected pose file name as SignalSettings.json.
 * Default is built unloaded, and SignalViewModel calls Load and Save on it.
 */
using System.Text.Json.Serialization;
using MotionHost.ViewModels.Settings;

namespace MotionHost.ViewModels.Settings;

public class SignalSettings : JsonStorage
{
    private static SignalSettings? _default;

    public static SignalSettings Default => _default ??= new();

    public string FileName { get; set; } = "";

    private SignalSettings() => StorageFileName = "SignalSettings.json";

    public bool IsEnable { get; set; }
}
