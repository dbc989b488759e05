namespace MotionHost.Core;

/// <summary>
/// 标记不写入运行日志的属性 (高频变化的值).
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class DoNotLogAttribute : Attribute
{
}
