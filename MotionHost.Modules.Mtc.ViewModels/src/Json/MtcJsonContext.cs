using System.Text.Json;
using System.Text.Json.Serialization;

namespace MotionHost.Modules.Mtc.ViewModels.Json;

[JsonSourceGenerationOptions(
    PropertyNameCaseInsensitive = true,
    NumberHandling = JsonNumberHandling.AllowReadingFromString,
    ReadCommentHandling = JsonCommentHandling.Skip,
    AllowTrailingCommas = true,
    IncludeFields = true)]
[JsonSerializable(typeof(MtcSettings))]
[JsonSerializable(typeof(MtcSimulatorSettings))]
internal sealed partial class MtcJsonContext : JsonSerializerContext;
