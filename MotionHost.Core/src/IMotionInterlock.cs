namespace MotionHost.Core;

/// <summary>
/// 外部联锁 (如影院座椅): 阻止期间 MotionBase 只放行停止类的包.
/// </summary>
public interface IMotionInterlock
{
    bool IsBlocking { get; }
    string Reason { get; }
    event EventHandler IsBlockingChanged;
}
