namespace MotionHost.Modules.CinemaSeat.ViewModels.Json;

[global::System.Text.Json.Serialization.JsonSourceGenerationOptions(
    PropertyNameCaseInsensitive = true,
    NumberHandling = global::System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString,
    ReadCommentHandling = global::System.Text.Json.JsonCommentHandling.Skip,
    AllowTrailingCommas = true,
    IncludeFields = true)]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::MotionHost.Modules.CinemaSeat.ViewModels.CinemaSeatSettings))]
internal sealed partial class CinemaSeatJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
{
}
