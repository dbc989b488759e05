/*
 * Gives a scenario the platform, container, host and hardware probe result, along with polling
 * waits and assertions that throw E2EAssertException on failure. The waits poll the platform's
 * StatusWord or MotionState every 50 ms until a deadline. The pose checks compare against the
 * platform's reported limits or its DOF feedback.
 */
using MotionHost.Core;
using MotionHost.Core.Enums;
using Prism.Ioc;
using Serilog;

namespace MotionHost.E2E;

/// <summary>场景的运行环境: 平台、容器、宿主、硬件就绪结果, 以及等待与断言。断言失败抛 <see cref="E2EAssertException"/>。</summary>
internal sealed class E2EContext(MotionBase motionBase, IContainerProvider container, IE2EHost host)
{
    /// <summary>姿态到位判定的容差(°/mm)。</summary>
    private const float PoseTolerance = 0.5f;

    public MotionBase MotionBase { get; } = motionBase;
    public IContainerProvider Container { get; } = container;
    public IE2EHost Host { get; } = host;
    public HardwareReadyCheck.HardwareReadyResult Hardware { get; init; } = new();

    public Task WaitStatusAsync(eState target, int timeoutMs, CancellationToken ct)
        => WaitUntilAsync(() => MotionBase.StatusWord == target, $"状态到达 {target}", timeoutMs, ct);

    public Task WaitSubStateAsync(eSubState target, int timeoutMs, CancellationToken ct)
        => WaitUntilAsync(() => MotionBase.MotionState == target, $"子状态到达 {target}", timeoutMs, ct);

    /// <summary>轮询 <paramref name="condition"/> 直到成立; 超时记为断言失败。</summary>
    public async Task WaitUntilAsync(Func<bool> condition, string what, int timeoutMs, CancellationToken ct)
    {
        // The condition is checked before the deadline, so a condition that already holds returns
        // at once, even with timeoutMs 0. Cancelling ct ends the wait with an exception from
        // Task.Delay, not with an assertion failure.
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new E2EAssertException($"{timeoutMs}ms 内未等到: {what}");
            await Task.Delay(50, ct);
        }
    }

    public void Note(string message) => Log.Information("[E2E]   {Note}", message);

    public void Assert(bool condition, string message)
    {
        if (!condition) throw new E2EAssertException(message);
    }

    /// <summary>目标姿态(Roll, Pitch, Yaw, Surge, Sway, Heave)每一轴都在平台读回的包络内。</summary>
    public void AssertWithinSafeEnvelope(float[] pose)
    {
        // Pose entries are matched to these six limits by index, so the pose must use the same
        // axis order.
        float[] limits = [MotionBase.MaxRoll, MotionBase.MaxPitch, MotionBase.MaxYaw, MotionBase.MaxSurge, MotionBase.MaxSway, MotionBase.MaxHeave];
        for (var i = 0; i < pose.Length; i++)
            Assert(MathF.Abs(pose[i]) <= limits[i], $"目标第 {i} 轴 {pose[i]} 超出平台包络 ±{limits[i]}");
    }

    /// <summary>6 轴姿态反馈都收敛到 <paramref name="target"/>。</summary>
    public void AssertPoseReached(float[] target, string message)
    {
        // Feedback is compared to the target index by index, so the DOFs order must match the
        // target. With the 0.5 tolerance, a target of 10 passes at 10.4 and fails at 10.6.
        var actual = MotionBase.DOFs.Select(d => d.ActualValue).ToArray();
        Assert(target.Select((t, i) => MathF.Abs(actual[i] - t) <= PoseTolerance).All(ok => ok),
            $"{message} (目标 [{string.Join(", ", target)}], 实际 [{string.Join(", ", actual.Select(v => v.ToString("0.##")))}])");
    }
}
