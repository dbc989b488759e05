using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using MotionHost.Core.Parameters;

namespace MotionHost.Core.Json;

/// <summary>
/// Source-generated JSON context for the Core Layer.
/// Enables reflection-free serialization of the parameter, hardware and model types.
/// </summary>
[JsonSourceGenerationOptions(
    PropertyNameCaseInsensitive = true,
    NumberHandling = JsonNumberHandling.AllowReadingFromString,
    ReadCommentHandling = JsonCommentHandling.Skip,
    AllowTrailingCommas = true,
    IncludeFields = true)]
[JsonSerializable(typeof(Info))]
[JsonSerializable(typeof(GeneralParas))]
[JsonSerializable(typeof(GeneralParasBefore156))]
[JsonSerializable(typeof(Hardware))]
[JsonSerializable(typeof(Model3D))]
[JsonSerializable(typeof(ControllerInfo))]
[JsonSerializable(typeof(List<ManuallyAddedDeviceConnectionInfo>))]
[JsonSerializable(typeof(System.Collections.ObjectModel.ObservableCollection<ManuallyAddedDeviceConnectionInfo>))]
internal sealed partial class CoreJsonContext : JsonSerializerContext
{
}
