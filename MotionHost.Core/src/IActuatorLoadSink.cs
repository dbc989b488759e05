using MotionHost.Core.Enums;

namespace MotionHost.Core;

/// <summary>
/// 执行器负载统计的接收端: 每个状态帧一次 OnFrame, 断链时 EndSession.
/// </summary>
public interface IActuatorLoadSink
{
    void OnFrame(eState state, uint sequence, ReadOnlySpan<float> torquePermille, ReadOnlySpan<float> strokeMm, float maxStrokeVel);

    void EndSession();
}
