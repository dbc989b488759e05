using System.Text.Json;
using System.Text.Json.Serialization;
using Emulator.Parameters.Dofs;
using Emulator.Parameters.Turntable;
using MotionHost.Core;

namespace Emulator.Json;

[JsonSourceGenerationOptions(
    PropertyNameCaseInsensitive = true,
    AllowTrailingCommas = true,
    ReadCommentHandling = JsonCommentHandling.Skip,
    NumberHandling = JsonNumberHandling.AllowReadingFromString,
    IncludeFields = true)]
// Emulator 自己的設定類型
[JsonSerializable(typeof(IPAddressSettings))]
[JsonSerializable(typeof(HardwareSettings))]
[JsonSerializable(typeof(GeneralParasSettings))]
[JsonSerializable(typeof(HomePulseSettings))]
[JsonSerializable(typeof(InfoSettings))]
[JsonSerializable(typeof(LicenseSettings))]
// 转台 Emulator 同名类型
[JsonSerializable(typeof(TurntableIPAddressSettings))]
[JsonSerializable(typeof(TurntableGeneralParasSettings))]
[JsonSerializable(typeof(TurntableHardwareSettings))]
[JsonSerializable(typeof(TurntableInfoSettings))]
// 基礎設施
[JsonSerializable(typeof(EmulatorSettings))]
[JsonSerializable(typeof(ControllerInfo))]
internal sealed partial class EmulatorJsonContext : JsonSerializerContext;
