/*
 * Maps each motion controller type to a delegate that opens its settings popup. Register replaces
 * any earlier delegate for the same type, and Open returns null for a type that has none, without
 * raising an error.
 */
using MotionHost.Core;

namespace MotionHost.AppServices.CrossPlatform;

/// <summary>
/// 运动控制器设置弹窗的分派表:按控制器型号登记打开弹窗的委托。
/// 未登记的型号调开时不做任何事。
/// </summary>
public static class MotionControllerSettingsPopupRegistry
{
    private static readonly Dictionary<MotionControllerTypes, Func<Task>> _handlers = [];

    public static void Register(MotionControllerTypes type, Func<Task> openPopupAsync) => _handlers[type] = openPopupAsync;

    /// <returns>Task(弹窗已开)·null(该型号未登记弹窗——保持沉默)</returns>
    public static Task? Open(MotionControllerTypes type) => _handlers.TryGetValue(type, out var handler) ? handler() : null;
}
