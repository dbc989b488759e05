/*
 * Turns the seat client's state into a motion interlock. A 100 ms timer calls Refresh, which
 * passes IsEnable, IsOnline and Snapshot into the static Evaluate and renders the verdict with
 * DescribeReason. It stores IsBlocking and Reason only when either differs from the stored pair.
 * Each stored change raises IsBlockingChanged, and a change from passing to blocking also shows
 * one warning toast. Evaluate and DescribeReason depend only on their arguments and platform
 * resources, so they run without a client.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using MotionHost.Core;
using MotionHost.ViewModels;
using MotionHost.ViewModels.Toasts;

namespace MotionHost.Modules.CinemaSeat.ViewModels;

/// <summary>
/// 把影院凳状态作为 <see cref="MotionBase"/> 的额外联锁接入运动管线：条件满足时阻断所有轴运动，
/// 解除后自动复位恢复控制（无需手动清除停止原因）。
/// </summary>
/// <remarks>
/// 联锁条件 = 模块已使能且（不在线 或 有座位异常）。判定逻辑集中在纯静态
/// <see cref="Evaluate"/>，仅依赖可注入的值，所以可在无真实 UDP/PLC 的环境下测试。
/// 内置定时器周期性比对判定结果，只在阻断状态或原因发生变化时更新并触发 <see cref="IsBlockingChanged"/>，
/// 避免把心跳变化等无关刷新成噪声。
/// </remarks>
public class CinemaSeatInterlock : IMotionInterlock, IDisposable
{
    /// <summary>
    /// 联锁判定快照：是否阻断、是否离线、哪些座位异常（索引 = <c>(排-1)*6 + (号-1)</c>）。
    /// 纯数据，便于在测试中直接构造与比对，无需任何外部状态桩。
    /// </summary>
    public readonly record struct Verdict(bool IsBlocking, bool IsOffline, int[] AbnormalSeatIndexes);

    /// <summary>
    /// 纯判定函数（无状态 / 无 IO / 不依赖任何单例），是影院凳联锁的唯一决策入口。
    /// </summary>
    /// <param name="isEnable">联锁总开关。</param>
    /// <param name="isOnline">通信在线（UDP 已绑定且心跳未超时）。</param>
    /// <param name="snapshot">最近一次帧的座位快照；离线时允许为 null。</param>
    public static Verdict Evaluate(bool isEnable, bool isOnline, SeatSnapshot? snapshot)
    {
        if (!isEnable)
        {
            // A disabled module never blocks, whatever the connection or seat data.
            return new Verdict(false, false, Array.Empty<int>());
        }

        if (!isOnline || snapshot is null)
        {
            // Offline or no frame yet blocks with an empty seat list. DescribeReason checks
            // IsOffline before the seat list.
            return new Verdict(true, true, Array.Empty<int>());
        }

        var abnormalIndexes = new List<int>();
        for (int i = 0; i < snapshot.SeatStates.Length; i++)
        {
            // Any state other than Normal is listed as abnormal.
            if (snapshot.SeatStates[i] != SeatState.Normal)
            {
                abnormalIndexes.Add(i);
            }
        }

        return new Verdict(abnormalIndexes.Count > 0, false, abnormalIndexes.ToArray());
    }

    /// <summary>
    /// 把判定结果渲染为本地化文案；放行时返回 null。离线态优先级高于异常态。
    /// 文案经 <see cref="CrossPlatform.CurrentPlatform"/> 的资源解析器按当前语言取值；
    /// 测试平台未实现该回调时回退为资源键本身，便于断言稳定。
    /// </summary>
    public static string? DescribeReason(in Verdict verdict)
    {
        static string Loc(string key) => CrossPlatform.CurrentPlatform.GetResource?.Invoke(key) as string ?? key;

        if (!verdict.IsBlocking)
        {
            return null;
        }

        if (verdict.IsOffline)
        {
            return Loc("LangResCinemaSeatInterlockOffline");
        }

        var sb = new StringBuilder();
        foreach (int abnormalIndex in verdict.AbnormalSeatIndexes)
        {
            if (sb.Length > 0) sb.Append(", ");
            // Index to row-number label: index 13 gives 13/6+1 = 3 and 13%6+1 = 2, so "3-2".
            // Labels are joined with ", ".
            sb.Append(abnormalIndex / 6 + 1).Append('-').Append(abnormalIndex % 6 + 1);
        }

        // The format string receives the abnormal count as argument 0 and the joined labels as
        // argument 1.
        return string.Format(Loc("LangResCinemaSeatInterlockAbnormal"),
            verdict.AbnormalSeatIndexes.Length, sb);
    }

    /// <summary>轮询判定周期（毫秒），低于默认的 UDP 超时阈值。</summary>
    private const int RefreshIntervalMs = 100;

    private readonly CinemaSeatClient _client;
    private readonly Timer _timer;
    private volatile bool _isBlocking;
    private volatile string? _reason;

    /// <summary>
    /// 用于弹出告警的 Toast 管理器。可注入以便在测试中替换为受控实例并断言其内容。
    /// 仅在「由放行翻转为阻断」这一沿触发一次，不随轮询重复弹出，也不会在已阻断期间重复告警。
    /// </summary>
    public ToastManager ToastManager { get; set; } = ToastManager.Default;

    public CinemaSeatInterlock(CinemaSeatClient client)
    {
        _client = client;
        _timer = new Timer(_ => Refresh(), null, TimeSpan.FromMilliseconds(RefreshIntervalMs), TimeSpan.FromMilliseconds(RefreshIntervalMs));
    }

    public bool IsBlocking => _isBlocking;

    public string? Reason => _reason;

    public event EventHandler? IsBlockingChanged;

    private void Refresh()
    {
        Verdict verdict = Evaluate(_client.IsEnable, _client.IsOnline, _client.Snapshot);
        string? reason = DescribeReason(in verdict);

        bool wasBlocking = _isBlocking;
        // The rendered reason is compared as well, so a change in which seats are abnormal raises
        // the event even while already blocking.
        if (verdict.IsBlocking == wasBlocking && reason == _reason)
        {
            return;
        }

        _isBlocking = verdict.IsBlocking;
        _reason = reason;
        // Refresh runs as the Timer callback, so subscribers are called on a thread-pool thread.
        IsBlockingChanged?.Invoke(this, EventArgs.Empty);

        // 仅在「放行 → 阻断」这一沿弹出一次告警，内容与联锁原因一致；
        // 阻断 → 放行的解除沿不再弹出，避免恢复瞬间的无效提示。
        if (!wasBlocking && verdict.IsBlocking)
        {
            // reason is non-null here because every blocking verdict renders either the offline
            // text or the formatted seat list.
            ToastManager.Warning(reason!);
        }
    }

    public void Dispose() => _timer.Dispose();
}
