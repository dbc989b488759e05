namespace MotionHost.E2E;

/// <summary>判定结果。全部由软件自动判定。</summary>
internal enum E2EOutcome
{
    /// <summary>软件断言通过。</summary>
    Passed,
    /// <summary>软件断言失败(含超时)。</summary>
    Failed,
    /// <summary>前置硬件/条件不满足, 有意跳过 —— 不算失败, 想测的时候补上前置条件再跑。</summary>
    Skipped,
}

/// <summary>
/// 单条真机场景。执行器会在场景后自动收尾与归位, 场景自己只管做动作并断言。
/// </summary>
internal sealed record E2EScenario(
    string Chapter,
    string Name,
    /// <summary>场景动作, 内部用 StepAsync*/WaitFor 完成断言, 断言失败抛 <see cref="E2EAssertException"/>。</summary>
    Func<E2EContext, CancellationToken, Task> RunAsync,
    E2EHardware intent = E2EHardware.None,
    Func<E2EContext, CancellationToken, Task>? onTeardown = null,
    int timeoutMs = 60000)
{
    /// <summary>场景依赖的硬件, 任一缺失则跳过本条。</summary>
    public E2EHardware RequiredHardware { get; } = intent;

    /// <summary>忠实收尾回调 —— 关闭本场景开启的特殊模组/遥操。</summary>
    public Func<E2EContext, CancellationToken, Task>? Cleanup { get; } = onTeardown;

    /// <summary>单条超时(ms), 超时记失败并继续下一条 —— 防止某条卡死把整轮拖住。</summary>
    public int TimeoutMs { get; } = timeoutMs;
}

/// <summary>场景断言失败 —— 执行器识别并记为 Failed 而非 Skipped。</summary>
internal sealed class E2EAssertException(string message) : Exception(message);

/// <summary>
/// 场景前置条件不满足, 请求跳过。与断言失败分开是因为两者要区别对待: 失败计入连续失败, 跳过只记一笔。
/// </summary>
internal sealed class E2ESkipException(string reason) : Exception(reason);
