/*
 * Passes JoystickJsonContext.Default to JsonExt2.Register through a module initializer, which the
 * runtime runs before other code in this assembly.
 */
using System.Runtime.CompilerServices;
using ValteNo.CommonModule.Json;

namespace MotionHost.Modules.Joystick.ViewModels.Json;

internal static class JoystickJsonContextBootstrap
{
    [ModuleInitializer]
    internal static void Register()
    {
        JsonExt2.Register(JoystickJsonContext.Default);
    }
}
