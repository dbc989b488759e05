/*
 * Bit flags naming the optional devices a scenario needs, combinable per scenario.
 */
namespace MotionHost.E2E;

/// <summary>场景依赖的硬件(可组合)。摇杆/转盘/外部IO 缺失时相关场景会自动跳过而非失败。</summary>
[Flags]
internal enum E2EHardware
{
    None = 0,
    Joystick = 1 << 0,
    Turntable = 1 << 1,
    ExternalIo = 1 << 2,

    /// <summary>气缸不是必选 —— 联锁默认放行, 缺失不影响验收。</summary>
    All = Joystick | Turntable | ExternalIo,
}
