/*
 * Declares a source-generated System.Text.Json context that holds compile-time serialization
 * metadata for the main settings, the per-game source settings, the license types and the host
 * info. Because the class is partial, the generator supplies its members, and the options below
 * apply to every type listed.
 */
using System.Text.Json.Serialization;

using MotionHost.ViewModels.Json.Converters;
using MotionHost.ViewModels.Settings;
using MotionHost.ViewModels.Settings.GameSourceSettings;

namespace MotionHost.ViewModels.Json
{
    // Each JsonSerializable attribute has metadata generated for that type, and a type not listed
    // gets none from this context. Reading is lenient: names match without regard to case, quoted
    // numbers parse, comments and trailing commas are accepted, and public fields are included.
    // For example, {"rate": "60",} fills an int Rate with 60.
    [JsonSerializable(typeof(MainSettings))]
    [JsonSerializable(typeof(IOSettings))]
    [JsonSerializable(typeof(SignalSettings))]
    [JsonSerializable(typeof(ExternalIOSettings))]
    [JsonSerializable(typeof(TurntableSettings))]
    [JsonSerializable(typeof(DevToolSettings))]

    // GameSourceSettings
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
    [JsonSourceGenerationOptions(
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        IncludeFields = true
    )]
    internal sealed partial class ViewModelsJsonContext : JsonSerializerContext;
}
