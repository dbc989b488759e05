/*
 * Passes the source-generated settings JSON context to JsonExt2.Register automatically when this
 * assembly loads, before other code in it runs.
 */
namespace MotionHost.Modules.CinemaSeat.ViewModels.Json;

internal static class CinemaSeatJsonContextBootstrap
{
    [global::System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Register()
    {
        global::ValteNo.CommonModule.Json.JsonExt2.Register(CinemaSeatJsonContext.Default);
    }
}
