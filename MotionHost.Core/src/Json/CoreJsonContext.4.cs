using System.Text.Json.Serialization;
using MotionHost.Core;
using MotionHost.Core.Parameters;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace MotionHost.Core.Json;

[JsonSourceGenerationOptions(
    PropertyNameCaseInsensitive = true,
    NumberHandling = JsonNumberHandling.AllowReadingFromString,
    ReadCommentHandling = JsonCommentHandling.Skip,
    AllowTrailingCommas = true,
    IncludeFields = true)]
[JsonSerializable(typeof(Parameters.Info))]
[JsonSerializable(typeof(GeneralParas))]
[JsonSerializable(typeof(GeneralParasBefore156))]
[JsonSerializable(typeof(Parameters.Hardware))]
[JsonSerializable(typeof(Parameters.Model3D))]
[JsonSerializable(typeof(ControllerInfo))]
[JsonSerializable(typeof(List<ManuallyAddedDeviceConnectionInfo>))]
[JsonSerializable(typeof(ObservableCollection<ManuallyAddedDeviceConnectionInfo>))]
internal sealed partial class CoreJsonContext : JsonSerializerContext;
