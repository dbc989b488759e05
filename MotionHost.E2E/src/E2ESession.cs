/*
 * Runs a full interactive acceptance session: hardware confirmation, then every manifest scenario,
 * then a written report, then a dialog with the pass, fail and skip counts.
 */
using MotionHost.Core;
using Prism.Ioc;

namespace MotionHost.E2E;

/// <summary>从界面菜单发起的交互式验收: 确认硬件 → 跑全部场景 → 写报告 → 弹出结果。</summary>
public static class E2ESession
{
    private const string Title = "E2E 验收";

    public static async Task RunAsync(IE2EHost host, IContainerProvider container)
    {
        var hw = await HardwareReadyCheck.ConfirmAsync(host, container, Title + " — 硬件就绪确认",
            "验收会真机驱动运动平台跑完整套场景, 期间会自动开关窗口、切换页面和语言, 全程请不要动鼠标键盘、不要站在平台运动范围内。",
            "未就绪的摇杆 / 转盘 / 外部IO 相关场景会记为跳过, 不算失败。");
        // Proceed is false when the platform is offline or the user declined, and in either case
        // nothing runs.
        if (!hw.Proceed)
            return;

        var context = new E2EContext(container.Resolve<MotionBase>(), container, host) { Hardware = hw };
        var results = await E2ERunner.RunAsync(E2EManifest.BuildScenarios(), context, CancellationToken.None);
        var path = E2ERunner.WriteReport(results, null);

        var failed = results.Count(r => r.Outcome == E2EOutcome.Failed);
        // The dialog is a warning only when a scenario failed. A null path means the report could
        // not be written.
        await host.ShowMessageAsync(Title,
            $"通过 {results.Count(r => r.Outcome == E2EOutcome.Passed)} / 失败 {failed} / 跳过 {results.Count(r => r.Outcome == E2EOutcome.Skipped)}\n报告: {path ?? "(写入失败, 见日志)"}",
            warning: failed > 0);
    }
}
