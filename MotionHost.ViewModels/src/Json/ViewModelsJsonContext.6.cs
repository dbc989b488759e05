namespace MotionHost.ViewModels.Json;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Source-generated JSON serialization context.
/// This avoids reflection-based serialization which is incompatible with trimming and NativeAOT.
/// </summary>
[JsonSourceGenerationOptions(
    PropertyNameCaseInsensitive = true,
    NumberHandling = JsonNumberHandling.AllowReadingFromString,
    ReadCommentHandling = JsonCommentHandling.Skip,
    AllowTrailingCommas = true,
    IncludeFields = true)]
[JsonSerializable(typeof(MotionHost.ViewModels.Settings.MainSettings))]
[JsonSerializable(typeof(MotionHost.ViewModels.Settings.IOSettings))]
[JsonSerializable(typeof(MotionHost.ViewModels.Settings.SignalSettings))]
[JsonSerializable(typeof(MotionHost.ViewModels.Settings.ExternalIOSettings))]
[JsonSerializable(typeof(MotionHost.ViewModels.Settings.TurntableSettings))]
[JsonSerializable(typeof(MotionHost.ViewModels.Settings.DevToolSettings))]
// Game Source Settings types
[JsonSerializable(typeof(MotionHost.ViewModels.Settings.GameSourceSettings.GameSourceSettings))]
[JsonSerializable(typeof(MotionHost.ViewModels.Settings.GameSourceSettings.AssettoCorsaSettings))]
[JsonSerializable(typeof(MotionHost.ViewModels.Settings.GameSourceSettings.AutoSettings))]
[JsonSerializable(typeof(MotionHost.ViewModels.Settings.GameSourceSettings.Condor3Settings))]
[JsonSerializable(typeof(MotionHost.ViewModels.Settings.GameSourceSettings.DiRT3Settings))]
[JsonSerializable(typeof(MotionHost.ViewModels.Settings.GameSourceSettings.EAWRCSettings))]
[JsonSerializable(typeof(MotionHost.ViewModels.Settings.GameSourceSettings.FH5Settings))]
[JsonSerializable(typeof(MotionHost.ViewModels.Settings.GameSourceSettings.GTAVSettings))]
[JsonSerializable(typeof(MotionHost.ViewModels.Settings.GameSourceSettings.Limits2Settings))]
[JsonSerializable(typeof(MotionHost.ViewModels.Settings.GameSourceSettings.MFSSettings))]
[JsonSerializable(typeof(MotionHost.ViewModels.Settings.GameSourceSettings.P3Dv6Settings))]
[JsonSerializable(typeof(MotionHost.ViewModels.Settings.GameSourceSettings.PilotSettings))]
[JsonSerializable(typeof(MotionHost.ViewModels.Settings.GameSourceSettings.SimToolSettings))]
[JsonSerializable(typeof(MotionHost.ViewModels.Settings.GameSourceSettings.UnityRacingSettings))]
[JsonSerializable(typeof(MotionHost.ViewModels.Settings.GameSourceSettings.WRCGSettings))]
[JsonSerializable(typeof(MotionHost.ViewModels.Settings.GameSourceSettings.XPlaneSettings))]
// License types
[JsonSerializable(typeof(LicenseFile))]
[JsonSerializable(typeof(LicenseStatus))]
// Host info
[JsonSerializable(typeof(HostInfo))]
internal sealed partial class ViewModelsJsonContext : JsonSerializerContext
{
}
