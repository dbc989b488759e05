/*
 * Registers the script JSON context with JsonExt2 automatically, before other code in this module
 * runs.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using ValteNo.CommonModule.Json;

namespace MotionHost.Script;

internal static class ScriptJsonBootstrap
{
    /// <summary>
    /// The runtime calls this once, so no caller needs to invoke it.
    /// </summary>
    [ModuleInitializer]
    internal static void Register()
    {
        JsonExt2.Register(ScriptJsonContext.Default);
    }
}
