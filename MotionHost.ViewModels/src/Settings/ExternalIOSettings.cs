/*
 * Stores the external IO link and persists it through JsonStorage as ExternalIOSettings.json. It
 * holds the server host and port, four input slots X1 to X4, four output slots Y1 to Y4 and an
 * enabled flag. Default is created on first access with CreateLoaded and then cached, and Reset
 * swaps in a fresh default instance.
 */
using MotionHost.ViewModels.Settings;
using System.Text.Json.Serialization;

namespace MotionHost.ViewModels.Settings;

/// <summary>
/// Populate lets deserialization fill the get-only X and Y slot objects in place, because they have
/// no setters that could receive new instances.
/// </summary>
[JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
public class ExternalIOSettings : JsonStorage
{
    private static ExternalIOSettings? _default;
    public static ExternalIOSettings Default => _default ??= CreateLoaded<ExternalIOSettings>();

    public ExternalIOSettings() => StorageFileName = "ExternalIOSettings.json";

    public string ServerHost { get; set; } = "192.168.1.8";
    public int ServerPort { get; set; } = 8234;

    #region X

    /// <summary>
    /// Each slot's Index is zero-based, so X1 is 0 and X4 is 3; the Y slots follow the same scheme.
    /// </summary>
    public InputSetting X1 { get; } = new InputSetting { Index = 0 };
    public InputSetting X2 { get; } = new InputSetting { Index = 1 };
    public InputSetting X3 { get; } = new InputSetting { Index = 2 };
    public InputSetting X4 { get; } = new InputSetting { Index = 3 };

    #endregion

    #region Y

    public OutputSetting Y1 { get; } = new OutputSetting { Index = 0 };
    public OutputSetting Y2 { get; } = new OutputSetting { Index = 1 };
    public OutputSetting Y3 { get; } = new OutputSetting { Index = 2 };
    public OutputSetting Y4 { get; } = new OutputSetting { Index = 3 };

    #endregion

    public bool IsEnabled { get; set; }

    /// <summary>
    /// Yields the slots in the fixed order X1 to X4, matching their Index values 0 to 3.
    /// </summary>
    public IEnumerable<InputSetting> EnumerableX()
    {
        yield return X1;
        yield return X2;
        yield return X3;
        yield return X4;
    }

    public IEnumerable<OutputSetting> EnumerableY()
    {
        yield return Y1;
        yield return Y2;
        yield return Y3;
        yield return Y4;
    }

    /// <summary>
    /// The new instance is built by the constructor alone, so it holds initializer values and is
    /// not read from the file.
    /// </summary>
    public static void Reset() => _default = new ExternalIOSettings();
}
