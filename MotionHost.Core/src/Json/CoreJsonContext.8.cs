namespace MotionHost.Core.Json
{
    using System.Text.Json;
    using System.Text.Json.Serialization;

    /// <summary>
    /// Source generated JSON serialization context for Core library types.
    /// </summary>
    [JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true, NumberHandling = JsonNumberHandling.AllowReadingFromString, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, IncludeFields = true)]
    [JsonSerializable(typeof(global::MotionHost.Core.Parameters.Info))]
    [JsonSerializable(typeof(global::MotionHost.Core.Parameters.GeneralParas))]
    [JsonSerializable(typeof(global::MotionHost.Core.Parameters.GeneralParasBefore156))]
    [JsonSerializable(typeof(global::MotionHost.Core.Parameters.Hardware))]
    [JsonSerializable(typeof(global::MotionHost.Core.Parameters.Model3D))]
    [JsonSerializable(typeof(global::ControllerInfo))]
    [JsonSerializable(typeof(global::System.Collections.Generic.List<global::ManuallyAddedDeviceConnectionInfo>))]
    [JsonSerializable(typeof(global::System.Collections.ObjectModel.ObservableCollection<global::ManuallyAddedDeviceConnectionInfo>))]
    internal sealed partial class CoreJsonContext : JsonSerializerContext
    {
    }
}
