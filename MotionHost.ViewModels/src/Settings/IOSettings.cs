/*
 * Persists eight input slots as IOSettings.json through JsonStorage. The constructor is private,
 * so only Default (created lazily) and Reset make instances. Populate handling lets loading fill
 * the get-only slot objects in place. Unlike the external IO slots, these are created without
 * setting Index, so each starts at 0.
 */
using MotionHost.ViewModels.Settings;
using System.Text.Json.Serialization;
using ValteNo.CommonModule.Json;

namespace MotionHost.ViewModels.Settings;

[JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
public class IOSettings : JsonStorage
{
    private static IOSettings? _default;
    public static IOSettings Default => _default ??= new IOSettings();

    public InputSetting InputSetting1 { get; } = new();
    public InputSetting InputSetting2 { get; } = new();
    public InputSetting InputSetting3 { get; } = new();
    public InputSetting InputSetting4 { get; } = new();
    public InputSetting InputSetting5 { get; } = new();
    public InputSetting InputSetting6 { get; } = new();
    public InputSetting InputSetting7 { get; } = new();
    public InputSetting InputSetting8 { get; } = new();

    private IOSettings() => StorageFileName = "IOSettings.json";

    /// <summary>
    /// Yields InputSetting1 to InputSetting8 in that order.
    /// </summary>
    public IEnumerable<InputSetting> EnumerableInputs()
    {
        yield return InputSetting1;
        yield return InputSetting2;
        yield return InputSetting3;
        yield return InputSetting4;
        yield return InputSetting5;
        yield return InputSetting6;
        yield return InputSetting7;
        yield return InputSetting8;
    }

    /// <summary>
    /// Replaces the cached Default with an instance built only by the constructor, not read from
    /// the file.
    /// </summary>
    public static void Reset() => _default = new IOSettings();
}
