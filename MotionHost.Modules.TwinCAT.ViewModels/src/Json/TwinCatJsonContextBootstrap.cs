using System.Runtime.CompilerServices;
using ValteNo.CommonModule.Json;

namespace MotionHost.Modules.TwinCAT.ViewModels.Json;

internal static class TwinCatJsonContextBootstrap
{
    /// <summary>
    /// Runs once when this assembly loads, so the parameter export (SymbolModels.ToJsonFile) finds
    /// the TwinCAT JSON context in the shared helper.
    /// </summary>
    [ModuleInitializer]
    internal static void Register()
    {
        JsonExt2.Register(TwinCatJsonContext.Default);
    }
}
