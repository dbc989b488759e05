using MotionHost.Core;
using Newtonsoft.Json;

namespace MotionHost.ViewModels;

/// <summary>Fills the parameter-file forms (Newtonsoft [JsonProperty] classes) from a file's text.</summary>
internal static class JsonPopulateExtensions
{
    /// <summary>
    /// Sets the properties whose keys the JSON holds; the others keep their values. Throws
    /// JsonReaderException for text that is not JSON.
    /// </summary>
    public static void LoadFromJson(this ViewModelBase target, string json) => JsonConvert.PopulateObject(json, target);
}
