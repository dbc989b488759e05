using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using MotionHost.ViewModels.Settings;
using MotionHost.ViewModels.Settings.GameSourceSettings;

namespace MotionHost.ViewModels.Json;

[JsonSourceGenerationOptions(
    PropertyNameCaseInsensitive = true,
    NumberHandling = JsonNumberHandling.AllowReadingFromString,
    ReadCommentHandling = JsonCommentHandling.Skip,
    AllowTrailingCommas = true,
    IncludeFields = true)]
[JsonSerializable(typeof(MainSettings))]
[JsonSerializable(typeof(IOSettings))]
[JsonSerializable(typeof(SignalSettings))]
[JsonSerializable(typeof(ExternalIOSettings))]
[JsonSerializable(typeof(TurntableSettings))]
[JsonSerializable(typeof(DevToolSettings))]
[JsonSerializable(typeof(GameSourceSettings))]
[JsonSerializable(typeof(AssettoCorsaSettings))]
[JsonSerializable(typeof(AutoSettings))]
[JsonSerializable(typeof(Condor3Settings))]
[JsonSerializable(typeof(DiRT3Settings))]
[JsonSerializable(typeof(EAWRCSettings))]
[JsonSerializable(typeof(FH5Settings))]
[JsonSerializable(typeof(GTAVSettings))]
[JsonSerializable(typeof(Limits2Settings))]
[JsonSerializable(typeof(MFSSettings))]
[JsonSerializable(typeof(P3Dv6Settings))]
[JsonSerializable(typeof(PilotSettings))]
[JsonSerializable(typeof(SimToolSettings))]
[JsonSerializable(typeof(UnityRacingSettings))]
[JsonSerializable(typeof(WRCGSettings))]
[JsonSerializable(typeof(XPlaneSettings))]
[JsonSerializable(typeof(LicenseFile))]
[JsonSerializable(typeof(LicenseStatus))]
[JsonSerializable(typeof(HostInfo))]
internal sealed partial class ViewModelsJsonContext : JsonSerializerContext
{
}
