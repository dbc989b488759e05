#pragma warning disable CS8618 // Non-nullable field must contain a non-null value when exiting constructor. Consider declaring as nullable.

using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using MotionHost.Core.Parameters;

namespace MotionHost.Core.Json
{
    [JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        IncludeFields = true
    )]
    [JsonSerializable(typeof(Info))]
    [JsonSerializable(typeof(GeneralParas))]
    [JsonSerializable(typeof(GeneralParasBefore156))]
    [JsonSerializable(typeof(Hardware))]
    [JsonSerializable(typeof(Model3D))]
    [JsonSerializable(typeof(ControllerInfo))]

    [JsonSerializable(typeof(List<ManuallyAddedDeviceConnectionInfo>))]
    [JsonSerializable(typeof(ObservableCollection<ManuallyAddedDeviceConnectionInfo>))]
    internal sealed partial class CoreJsonContext : JsonSerializerContext
    {
    }
}
