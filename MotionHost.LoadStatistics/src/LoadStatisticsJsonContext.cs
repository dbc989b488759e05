namespace MotionHost.LoadStatistics;

/// <summary>
/// System.Text.Json source-generated serializer context for LoadStatistics DTOs.
/// </summary>
/// <remarks>
/// Top-level serializable types: <see cref="ActuatorLoadReport"/> (the full
/// session report) and arrays of <see cref="ActuatorLoadReport"/>.</remarks>
[System.Text.Json.Serialization.JsonSourceGenerationOptions(
    PropertyNameCaseInsensitive = true,
    NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString,
    ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip,
    AllowTrailingCommas = true,
    IncludeFields = true)]
[System.Text.Json.Serialization.JsonSerializable(typeof(ActuatorLoadReport))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ActuatorLoadReport[]))]
internal sealed partial class LoadStatisticsJsonContext : System.Text.Json.Serialization.JsonSerializerContext
{
}
