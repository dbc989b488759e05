using System.Text.Json;
using System.Text.Json.Serialization;

namespace MotionHost.Modules.Joystick.ViewModels.Json
{
    [JsonSourceGenerationOptions(
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        IncludeFields = true)]
    [JsonSerializable(typeof(global::MotionHost.Modules.Joystick.ViewModels.JoystickSettings))]
    internal sealed partial class JoystickJsonContext : JsonSerializerContext
    {
    }
}
