using System.Text.Json;
using System.Text.Json.Serialization;
using MotionHost.Core.Parameters;
namespace MotionHost.Core.Json
{
    [JsonSerializable(typeof(global::MotionHost.Core.Parameters.Info))]
    [JsonSerializable(typeof(global::MotionHost.Core.Parameters.GeneralParas))]
    [JsonSerializable(typeof(global::MotionHost.Core.Parameters.GeneralParasBefore156))]
    [JsonSerializable(typeof(global::MotionHost.Core.Parameters.Hardware))]
    [JsonSerializable(typeof(global::MotionHost.Core.Parameters.Model3D))]
    [JsonSerializable(typeof(global::ControllerInfo))]
    [JsonSerializable(typeof(global::System.Collections.Generic.List<ManuallyAddedDeviceConnectionInfo>))]
    [JsonSerializable(typeof(global::System.Collections.ObjectModel.ObservableCollection<ManuallyAddedDeviceConnectionInfo>))]
    [JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true, NumberHandling = JsonNumberHandling.AllowReadingFromString, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, IncludeFields = true)]
    internal sealed partial class CoreJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
	}
}
