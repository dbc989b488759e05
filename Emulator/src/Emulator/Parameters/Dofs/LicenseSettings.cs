/*
 * Stores the six-axis platform's license string in License.json, reached through a lazily created
 * shared instance.
 */
using ValteNo.CommonModule.Json;

namespace Emulator.Parameters.Dofs;

public class LicenseSettings : JsonStorage
{
    private static LicenseSettings? _default;
    public static LicenseSettings Default => _default ??= new LicenseSettings();
    public string License = "XXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX";

    public LicenseSettings()
    {
        StorageFileName = "License.json";
    }
}
