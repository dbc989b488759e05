using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Torlalin
{
    [JsonSourceGenerationOptions(WriteIndented = false)]
    [JsonSerializable(typeof(ExceptionLogDto))]
    [JsonSerializable(typeof(List<ExceptionLogDto>), TypeInfoPropertyName = "ListExceptionLogDto")]
    internal sealed partial class ExceptionReporterJson : JsonSerializerContext
    {
    }
}
