using System.Text.Json.Serialization;
using Emulator.Parameters.Dofs;
using Emulator.Parameters.Turntable;
using MotionHost.Core;

namespace Emulator.Json;

/// <summary>
/// JSON 源生成上下文（Emulator 项目专用），用于 AOT/裁剪场景下的序列化。
/// </summary>
[JsonSourceGenerationOptions(
    PropertyNameCaseInsensitive = true,
    NumberHandling = JsonNumberHandling.AllowReadingFromString,
    ReadCommentHandling = JsonCommentHandling.Skip,
    AllowTrailingCommas = true,
    IncludeFields = true)]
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
[JsonSerializable(typeof(ControllerInfo))]
internal sealed partial class EmulatorJsonContext : JsonSerializerContext
{
}
