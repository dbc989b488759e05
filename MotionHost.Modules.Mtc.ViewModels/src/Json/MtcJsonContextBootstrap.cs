/*
 * Passes the source-generated JSON context for both MTC settings types to JsonExt2 automatically
 * when the assembly loads.
 */
using System.Runtime.CompilerServices;
using ValteNo.CommonModule.Json;

namespace MotionHost.Modules.Mtc.ViewModels.Json;

internal static class MtcJsonContextBootstrap
{
    [ModuleInitializer]
    internal static void Register()
    {
        JsonExt2.Register(MtcJsonContext.Default);
    }
}
