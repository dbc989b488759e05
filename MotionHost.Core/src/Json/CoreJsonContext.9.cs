using MotionHost.Core.Parameters;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MotionHost.Core.Json;

[JsonSourceGenerationOptions(ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, NumberHandling = JsonNumberHandling.AllowReadingFromString, PropertyNameCaseInsensitive = true, IncludeFields = true)]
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
