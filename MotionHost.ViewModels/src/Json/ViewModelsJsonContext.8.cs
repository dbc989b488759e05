/*
 * Provides compile-time System.Text.Json metadata for the application's settings types (main, I/O,
 * signal, turntable, developer tools and each game source) and for the license types. The class is
 * partial: the source generator supplies the rest, emitting a typed JsonTypeInfo property per
 * registered type for callers to pass to JsonSerializer. One set of lenient reading options
 * applies to every registered type, and a type not listed here has no metadata in this context.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

// 1) [JsonSerializable] にはジェネリックではない型を登録する。
// 2) [JsonSerializable] were registered with non generic type.

namespace MotionHost.ViewModels.Json;

// These options favour tolerant reading. Property names match regardless of case, so
// "mainsettings" binds like "MainSettings". A number written as the string "5" reads as 5, but
// numbers are still written as plain numbers. Comments and a trailing comma before a closing
// bracket are accepted. Public fields are serialized alongside properties.
[JsonSourceGenerationOptions(
    PropertyNameCaseInsensitive = true,
    NumberHandling = JsonNumberHandling.AllowReadingFromString,
    ReadCommentHandling = JsonCommentHandling.Skip,
    AllowTrailingCommas = true,
    IncludeFields = true
)]
// Settings
[JsonSerializable(typeof(MotionHost.ViewModels.Settings.MainSettings))]
[JsonSerializable(typeof(MotionHost.ViewModels.Settings.IOSettings))]
[JsonSerializable(typeof(MotionHost.ViewModels.Settings.SignalSettings))]
[JsonSerializable(typeof(MotionHost.ViewModels.Settings.ExternalIOSettings))]
[JsonSerializable(typeof(MotionHost.ViewModels.Settings.TurntableSettings))]
[JsonSerializable(typeof(MotionHost.ViewModels.Settings.DevToolSettings))]
// GameSourceSettings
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
// License
[JsonSerializable(typeof(LicenseFile))]
[JsonSerializable(typeof(LicenseStatus))]
[JsonSerializable(typeof(HostInfo))]
internal sealed partial class ViewModelsJsonContext : JsonSerializerContext { }
