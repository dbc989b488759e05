using System.Runtime.CompilerServices;
using ValteNo.CommonModule.Json;

namespace MotionHost.LoadStatistics;

/// <summary>
/// 由 CLR 在模块内容加载后、入口点（Main）之前调用，将类型库 JSON 上下文注册到 JsonExt2。
/// </summary>
internal static class LoadStatisticsJsonBootstrap
{
    /// <summary>
    /// Runs once, before Main, so the context is registered before any JSON call uses these types.
    /// </summary>
    [ModuleInitializer]
    internal static void Register()
    {
        // Registering the generated context lets JsonExt2 handle these types without runtime
        // reflection.
        JsonExt2.Register(LoadStatisticsJsonContext.Default);
    }
}
