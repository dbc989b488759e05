namespace Emulator.Json;

using System.Text.Json.Serialization;
using Emulator.Parameters.Turntable;
using Emulator.Parameters.Dofs;
using MotionHost.Core;

/// <summary>
/// JSON 源生成上下文，消除反射依赖，Native AOT 兼容。
/// 集中管理应用程序中所有需要 JSON 序列化的类型。
/// </summary>
[JsonSourceGenerationOptions(
    PropertyNameCaseInsensitive = true,
    NumberHandling = JsonNumberHandling.AllowReadingFromString,
    ReadCommentHandling = JsonCommentHandling.Skip,
    AllowTrailingCommas = true,
    IncludeFields = true)]
// DoFS types
[JsonSerializable(typeof(IPAddressSettings))]
[JsonSerializable(typeof(HardwareSettings))]
[JsonSerializable(typeof(GeneralParasSettings))]
[JsonSerializable(typeof(HomePulseSettings))]
[JsonSerializable(typeof(InfoSettings))]
[JsonSerializable(typeof(LicenseSettings))]
// Turntable types
[JsonSerializable(typeof(TurntableIPAddressSettings))]
[JsonSerializable(typeof(TurntableGeneralParasSettings))]
[JsonSerializable(typeof(TurntableHardwareSettings))]
[JsonSerializable(typeof(TurntableInfoSettings))]
// Shared types
[JsonSerializable(typeof(EmulatorSettings))]
[JsonSerializable(typeof(ControllerInfo))]
internal sealed partial class EmulatorJsonContext : JsonSerializerContext
{
}
