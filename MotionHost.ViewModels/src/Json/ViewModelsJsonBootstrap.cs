using System.Runtime.CompilerServices;

namespace MotionHost.ViewModels.Json;

/// <summary>Registers <see cref="ViewModelsJsonContext"/> with the shared JSON helpers when the module loads.</summary>
internal static class ViewModelsJsonBootstrap
{
    /// <summary>
    /// Runs once when the assembly loads, so the settings files' contracts are registered before
    /// any settings class loads or saves (an unknown type would make JsonStorage set the file
    /// aside as corrupt).
    /// </summary>
    [ModuleInitializer]
    internal static void Register()
    {
        global::ValteNo.CommonModule.Json.JsonExt2.Register(ViewModelsJsonContext.Default);
    }
}
