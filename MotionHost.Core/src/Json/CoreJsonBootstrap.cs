using System.Runtime.CompilerServices;

namespace MotionHost.Core.Json;

/// <summary>Registers <see cref="CoreJsonContext"/> with the shared JSON helpers when the module loads.</summary>
internal static class CoreJsonBootstrap
{
    /// <summary>
    /// Runs once when the assembly loads, so the source-generated contract is registered before any
    /// serialisation call.
    /// </summary>
    [ModuleInitializer]
    internal static void Register()
    {
        ValteNo.CommonModule.Json.JsonExt2.Register(CoreJsonContext.Default);
    }
}
