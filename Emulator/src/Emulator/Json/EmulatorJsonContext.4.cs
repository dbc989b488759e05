using Emulator.Parameters.Dofs;
using Emulator.Parameters.Turntable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Emulator.Json;

[JsonSourceGenerationOptions(
    PropertyNameCaseInsensitive = true,
    NumberHandling = JsonNumberHandling.AllowReadingFromString,
    ReadCommentHandling = JsonCommentHandling.Skip,
    AllowTrailingCommas = true,
    IncludeFields = true
)]
[JsonSerializable(typeof(IPAddressSettings))]
[JsonSerializable(typeof(HardwareSettings))]
[JsonSerializable(typeof(GeneralParasSettings))]
[JsonSerializable(typeof(HomePulseSettings))]
[JsonSerializable(typeof(InfoSettings))]
[JsonSerializable(typeof(LicenseSettings))]
[JsonSerializable(typeof(TurntableIPAddressSettings))]
[JsonSerializable(typeof(TurntableGeneralParasSettings))]
[JsonSerializable(typeof(TurntableHardwareSettings))]
[JsonSerializable(typeof(TurntableInfoSettings))]
[JsonSerializable(typeof(EmulatorSettings))]
[JsonSerializable(typeof(MotionHost.Core.ControllerInfo))]
internal sealed partial class EmulatorJsonContext : JsonSerializerContext;
