using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using MotionHost.Core.Parameters;

namespace MotionHost.Core.Json;

/// <summary>
/// Source-generated JSON serialization context for MotionHost.Core models.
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
[JsonSerializable(typeof(ObservableCollection<ManuallyAddedDeviceConnectionInfo>))]
internal partial class CoreJsonContext : JsonSerializerContext;
