namespace Emulator.Json
{
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;

    [JsonSourceGenerationOptions(PropertyNameCaseInsensitive=true, NumberHandling=JsonNumberHandling.AllowReadingFromString, ReadCommentHandling=JsonCommentHandling.Skip, AllowTrailingCommas=true, IncludeFields=true)]
    [JsonSerializable(typeof(global::Emulator.Parameters.Dofs.IPAddressSettings))]
    [JsonSerializable(typeof(global::Emulator.Parameters.Dofs.HardwareSettings))]
    [JsonSerializable(typeof(global::Emulator.Parameters.Dofs.GeneralParasSettings))]
    [JsonSerializable(typeof(global::Emulator.Parameters.Dofs.HomePulseSettings))]
    [JsonSerializable(typeof(global::Emulator.Parameters.Dofs.InfoSettings))]
    [JsonSerializable(typeof(global::Emulator.Parameters.Dofs.LicenseSettings))]
    [JsonSerializable(typeof(global::Emulator.Parameters.Turntable.TurntableIPAddressSettings))]
    [JsonSerializable(typeof(global::Emulator.Parameters.Turntable.TurntableGeneralParasSettings))]
    [JsonSerializable(typeof(global::Emulator.Parameters.Turntable.TurntableHardwareSettings))]
    [JsonSerializable(typeof(global::Emulator.Parameters.Turntable.TurntableInfoSettings))]
    [JsonSerializable(typeof(global::EmulatorSettings))]
    [JsonSerializable(typeof(global::MotionHost.Core.ControllerInfo))]
    internal sealed partial class EmulatorJsonContext : JsonSerializerContext
    {
    }
}
