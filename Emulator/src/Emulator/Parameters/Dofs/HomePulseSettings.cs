/*
 * Declares the six-axis home-pulse settings file, with no typed properties, only its file name and
 * a shared instance.
 */
using ValteNo.CommonModule.Json;

namespace Emulator.Parameters.Dofs;

public class HomePulseSettings : JsonStorage
{
    private static HomePulseSettings? _default;
    public static HomePulseSettings Default => _default ??= new HomePulseSettings();

    public HomePulseSettings()
    {
        StorageFileName = "HomePulse.json";
    }
}
