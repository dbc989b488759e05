using MotionHost.Core;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Emulator.Json;

/// <summary>
/// JSON serializer context for Emulator project.
/// </summary>
[JsonSourceGenerationOptions(
    PropertyNameCaseInsensitive = true,
    NumberHandling = JsonNumberHandling.AllowReadingFromString,
    ReadCommentHandling = JsonCommentHandling.Skip,
    AllowTrailingCommas = true,
    IncludeFields = true)]
[JsonSerializable(typeof(Parameters.Dofs.IPAddressSettings))]
[JsonSerializable(typeof(Parameters.Dofs.HardwareSettings))]
[JsonSerializable(typeof(Parameters.Dofs.GeneralParasSettings))]
[JsonSerializable(typeof(Parameters.Dofs.HomePulseSettings))]
[JsonSerializable(typeof(Parameters.Dofs.InfoSettings))]
[JsonSerializable(typeof(Parameters.Dofs.LicenseSettings))]
[JsonSerializable(typeof(Parameters.Turntable.TurntableIPAddressSettings))]
[JsonSerializable(typeof(Parameters.Turntable.TurntableGeneralParasSettings))]
[JsonSerializable(typeof(Parameters.Turntable.TurntableHardwareSettings))]
[JsonSerializable(typeof(Parameters.Turntable.TurntableInfoSettings))]
[JsonSerializable(typeof(EmulatorSettings))]
[JsonSerializable(typeof(ControllerInfo))]
internal sealed partial class EmulatorJsonContext : System.Text.Json.Serialization.JsonSerializerContext;
