/*
 * Builds the ordered list of end-to-end scenarios that drive a connected motion platform, the host
 * shell and attached devices, and checks the results automatically. Each scenario is an
 * E2EScenario with an id, a title, an async body that gets an E2EContext and a cancellation token,
 * an optional teardown, an optional hardware intent and a timeout. Bodies issue MotionBase
 * commands or drive view models, poll with WaitUntilAsync or WaitStatusAsync, check with Assert,
 * log with Note, and throw E2ESkipException when the device or setup a scenario needs is missing.
 * The static fields carry state from a body to its teardown, such as opened windows, a device
 * client and flags for settings that were switched on temporarily; each teardown clears what it
 * uses so the next scenario starts clean. Several motion scenarios move the platform to their own
 * start state through EnsureAsync, which keeps them from depending on the state the previous
 * scenario left behind.
 */
using Gamepad;
using MotionHost.Core;
using MotionHost.Core.Enums;
using MotionHost.Modules.GameData.ViewModels;
using MotionHost.Modules.Joystick.ViewModels;
using MotionHost.Modules.Mtc.ViewModels;
using MotionHost.Script;
using MotionHost.ViewModels;
using MotionHost.ViewModels.RecordPlay;
using MotionHost.ViewModels.MovementCommands;
using MotionHost.ViewModels.Settings;
using Prism.Events;
using Prism.Ioc;
using Prism.Navigation.Regions;
using Serilog;
using System.ComponentModel;


namespace MotionHost.E2E;

/// <summary>
/// 测试清单 —— 每条对应一个功能点,与 <c>下位机适配契约.md</c> /
/// <c>test-input-lag-*.md</c> / <c>bug-*.md</c> 的条目交叉引用。
///
/// 这里的每一条都必须是真实可重复的、可以自动判定对错的。新增功能时先在契约里
/// 写清楚输入→预期反馈,再到这里加一条 —— 只是点一遍界面看"好像没问题"的,不算
/// 测试用例,别往这里塞。
/// </summary>
internal static class E2EManifest
{
    /// <summary>
    /// Settings window opened by SettingsWindowPages, stored here as soon as it opens so that its
    /// teardown can dispose it even if the body fails partway.
    /// </summary>
    private static IE2EWindow? _settingsWindow;
    /// <summary>
    /// Realtime plotting window opened by RealtimePlotting, kept so its teardown can dispose it
    /// whether or not the body's assertions pass.
    /// </summary>
    private static IE2EWindow? _plottingWindow;
    /// <summary>
    /// Joystick client taken from the joystick view model in JoystickDevice; its teardown sets
    /// IsEnable back to false and then drops the reference.
    /// </summary>
    private static MotionHost.Modules.Joystick.ViewModels.Joystick6AxesClient? _joystickClient;
    /// <summary>
    /// Set to true only when ExternalIoDevice finds the client disabled and switches it on. The
    /// teardown turns the client off again only when this flag is set, so a client that was already
    /// enabled stays enabled.
    /// </summary>
    private static bool _externalIoWasDisabled;
    /// <summary>
    /// The same restore flag for the MIDI service in MidiTimecode. The teardown sets IsEnabled back
    /// to false only when this scenario was the one that enabled it.
    /// </summary>
    private static bool _midiWasDisabled;

    /// <summary>
    /// Returns the scenarios in run order. The ids are labels that cross-reference the contract
    /// documents, and two scenarios share "11.1", so an id alone does not identify a scenario.
    /// </summary>
    internal static IReadOnlyList<E2EScenario> BuildScenarios()
    {
        return
        [
            MaintenanceMode(),
            StateTrailProbe(),
            ShellComposition(),
            Connection(),
            CommonCommands(),
            StatusFeedback(),
            PoseJog(),
            PointToPoint(),
            SineSweep(),
            ReversingSequence(),
            ReversingSequenceFromBottom(),
            SeaWave(),
            PoseRecording(),
            FilePlay(),
            PlatformParasRead(),
            LanguageSwitch(),
            WarningHistory(),
            SettingsWindowPages(),
            RealtimePlotting(),
            GameDataSources(),
            GamepadDevice(),
            JoystickDevice(),
            ExternalIoDevice(),
            MidiTimecode(),
            SelfCheck(),
            LayoutMode(),
        ];
    }

    /// <summary>把平台送到指定状态。已处于该状态则直接返回。</summary>
    private static async Task EnsureAsync(E2EContext ctx, eState target, CancellationToken ct)
    {
        // Sends no command when the status word already equals the target, so repeated calls in a
        // row cost nothing.
        if (ctx.MotionBase.StatusWord == target) return;

        // Only Neutral and Running can be requested here. Callers that need Origin, such as
        // RunReversingSequenceAsync, send Descend themselves.
        switch (target)
        {
            case eState.STATE_Neutral:
                ctx.MotionBase.Neutral();
                break;
            case eState.STATE_Running:
                ctx.MotionBase.Run();
                break;
            default:
                // Any other target fails the scenario with an assertion error instead of waiting
                // up to 90 s for a state that was never commanded.
                throw new E2EAssertException("EnsureAsync 不支持把平台送到 " + target);
        }

        // Waits up to 90 s because the platform passes through intermediate states on the way;
        // only the final status word is checked here.
        await ctx.WaitStatusAsync(target, 90_000, ct);
    }

    /// <summary>
    /// B0 状态轨迹采集探针。
    ///
    /// 这不是功能验证 —— 它把平台在各静止态之间的<b>真实跃迁轨迹</b>记下来,用来
    /// 校准 FakeLowerMachine 的 <c>StateTable</c>。
    ///
    /// 清单式的 <c>4</c>/<c>6.4</c>/<c>6.4b</c> 只验证终态,验证不出途经状态;这条补上中间那一半。
    /// </summary>
    private static E2EScenario StateTrailProbe() => new(
        "B0", "状态轨迹采集 (Neutral / Run / Descend)",
        async (ctx, ct) =>
        {
            // Every new state reported by StatusWordChanged is appended here. The lock guards the
            // list because the event handler and the readers in Dump and FollowUpAsync may run on
            // different threads.
            var trail = new System.Collections.Generic.List<eState>();
            void Record(object? _, MotionHost.Core.MotionBase.StatusWordChangedEventArgs e)
            {
                // Records NewState only. Each leg's log therefore lists the states passed through
                // after the command, and the starting state is printed separately as From.
                lock (trail) trail.Add(e.NewState);
                Serilog.Log.Information("[E2E]   轨迹: {Old} → {New}", e.OldState, e.NewState);
            }

            // Subscribes before the first command so that no transition is missed; the finally
            // block below unsubscribes even if a wait times out.
            ctx.MotionBase.StatusWordChanged += Record;
            try
            {
                // One leg works like this: clear the trail, remember nothing beyond the start
                // state passed in, send the command, poll until StatusWord equals the target, then
                // log the collected path. The uint that the command returns is ignored.
                async Task TraceAsync(string what, eState from, Func<uint> send, eState target)
                {
                    lock (trail) trail.Clear();
                    ctx.Note($"采集 {what}: 从 {from} 出发");
                    send();
                    // Success is judged by polling StatusWord, not by reading the trail, so the
                    // leg finishes once the target is reached even if the trail holds extra
                    // states.
                    await ctx.WaitUntilAsync(() => ctx.MotionBase.StatusWord == target,
                        $"{what} 到达 {target}", 90_000, ct);
                    Dump(what, from);
                }

                void Dump(string what, eState from)
                {
                    string path;
                    lock (trail) path = string.Join(" → ", trail);
                    Serilog.Log.Information("[E2E]   ★ {What}: {From} → {Path}", what, from, path);
                }

                // The first leg sends Neutral even when the platform is already there. In that
                // case the wait succeeds at once and the logged trail may be empty.
                await TraceAsync($"Neutral", ctx.MotionBase.StatusWord, ctx.MotionBase.Neutral, eState.STATE_Neutral);

                // Neutral → Run。Ascending 是中间态,轨迹表用它接路线。
                await TraceAsync($"Run", ctx.MotionBase.StatusWord, ctx.MotionBase.Run, eState.STATE_Running);
                // Running → Neutral,Decending 同理。
                await TraceAsync($"Neutral(从 Running 出发)", ctx.MotionBase.StatusWord, ctx.MotionBase.Neutral, eState.STATE_Neutral);

                // Neutral → Origin(底位)。
                await TraceAsync($"Descend", ctx.MotionBase.StatusWord, ctx.MotionBase.Descend, eState.STATE_Origin);

                // Origin → Loose(随动)。
                await FollowUpAsync();
                // Follow-up is left by sending Descend, and this leg records that exit path back
                // to Origin.
                await TraceAsync($"Descend(从随动态退出)", ctx.MotionBase.StatusWord, ctx.MotionBase.Descend, eState.STATE_Origin);

                await TraceAsync($"Neutral(从底位出发)", ctx.MotionBase.StatusWord, ctx.MotionBase.Neutral, eState.STATE_Neutral);
            }
            finally
            {
                // Unsubscribing in finally keeps a failed leg from leaving the handler attached to
                // the long-lived MotionBase.
                ctx.MotionBase.StatusWordChanged -= Record;
            }

            ctx.Note("以上每段 [轨迹] 日志就是 FakeLowerMachine 轨迹表要填的内容");

            // Local function, declared after its use, which C# allows. It differs from TraceAsync
            // because FollowUpAndWait returns its own task, and that task has to be awaited as
            // well.
            async Task FollowUpAsync()
            {
                var from = ctx.MotionBase.StatusWord;
                lock (trail) trail.Clear();
                ctx.Note($"采集 FollowUp(进随动): 从 {from} 出发");

                // The command task starts first and is awaited only after the status wait. The
                // status poll and the command's completion therefore run concurrently, and any
                // failure of the command still surfaces through the later await.
                var entering = ctx.MotionBase.FollowUpAndWait();
                await ctx.WaitUntilAsync(() => ctx.MotionBase.StatusWord == eState.STATE_ActuatorFollowUp,
                    $"FollowUp 到达 {eState.STATE_ActuatorFollowUp}", 90_000, ct);
                await entering;

                string path;
                lock (trail) path = string.Join(" → ", trail);
                // Passes an empty string as What, so this log line carries no leg name, only the
                // start state and the path.
                Serilog.Log.Information("[E2E]   ★ {What}: {From} → {Path}", "", from, path);
            }
        },
        timeoutMs: 300_000);

    /// <summary>
    /// Runs Run, then Neutral, then Descend with no precondition, and each step waits up to 90 s.
    /// The scenario always ends with the platform at Origin, and the 300 s limit covers all three
    /// waits.
    /// </summary>
    private static E2EScenario CommonCommands() => new(
        "4", "常用命令: Run / Neutral / Descend",
        async (ctx, ct) =>
        {
            // 这里验的是状态。
            ctx.MotionBase.Run();
            await ctx.WaitStatusAsync(eState.STATE_Running, 90_000, ct);

            ctx.MotionBase.Neutral();
            await ctx.WaitStatusAsync(eState.STATE_Neutral, 90_000, ct);

            ctx.MotionBase.Descend();
            await ctx.WaitStatusAsync(eState.STATE_Origin, 90_000, ct);
        },
        timeoutMs: 300_000);

    private static E2EScenario StatusFeedback() => new(
        "5", "状态显示: 姿态 / 缸长反馈有效",
        async (ctx, ct) =>
        {
            // All() requires every DOF to report a valid actual value. One invalid axis keeps
            // polling until the 15 s limit expires.
            await ctx.WaitUntilAsync(
                () => ctx.MotionBase.DOFs.All(d => d.IsActualValueValid),
                "6 轴姿态反馈全部有效", 15_000, ct);

            // Checks the actuator array length only; the values in it are not checked.
            ctx.Assert(ctx.MotionBase.Actuators.Length == 6, "缸长数组为 6 路");

            // LastCommandId is logged before and after the one-second pause but not asserted; only
            // IsConnected is checked over that interval.
            var before = ctx.MotionBase.LastCommandId;
            await Task.Delay(1000, ct);
            ctx.Assert(ctx.MotionBase.IsConnected, "采样期间保持连接");
            ctx.Note($"LastCommandId {before} → {ctx.MotionBase.LastCommandId}");
        },
        timeoutMs: 60_000);

    private static E2EScenario PointToPoint() => new(
        "6.2", "PTP 点到点: 到位且姿态收敛",
        async (ctx, ct) =>
        {
            // Index 0 and index 5 of the six-value pose vector are set, and the envelope check
            // runs before any command is sent.
            var target = new[] { 3.0f, 0, 0, 0, 0, 10.0f }; // 摇摆 3° + 升沉 10 mm
            ctx.AssertWithinSafeEnvelope(target);

            await EnsureAsync(ctx, eState.STATE_Neutral, ct);

            var param = new MotionHost.Core.CommandParameters();
            for (int i = 0; i < 6; i++)
            {
                param.Pos[i] = target[i];
                // The first three axes take a fraction of MaxAngVel and the last three a fraction
                // of MaxLinearVel. For example, MaxAngVel = 20 gives 2 for axes 0 to 2. A zero
                // limit read from the platform would give zero velocity, which PlatformParasRead
                // guards against.
                param.Vel[i] = i < 3 ? ctx.MotionBase.MaxAngVel * 0.1f : ctx.MotionBase.MaxLinearVel * 0.1f;
            }

            ctx.MotionBase.PtpStart(param);
            // Waits first for the substate to leave PTP_REACHED. Otherwise the next wait for
            // PTP_REACHED could pass at once on the substate left over from before the command.
            await ctx.WaitUntilAsync(() => ctx.MotionBase.MotionState != eSubState.PTP_REACHED,
                "下位机确认接收 PTP 命令(子状态离开 PTP_REACHED)", 20_000, ct);
            await ctx.WaitSubStateAsync(eSubState.PTP_REACHED, 60_000, ct);
            // A 500 ms settle after the reached flag, before the pose is compared with the target.
            await Task.Delay(500, ct);

            // Teardown sends PtpStop whatever the outcome, so an unfinished move does not continue
            // into the next scenario.
            ctx.AssertPoseReached(target, "PTP 到位后姿态收敛到目标");
        },
        onTeardown: (ctx, _) => { ctx.MotionBase.PtpStop(); return Task.CompletedTask; },
        timeoutMs: 180_000);

    /// <summary>
    /// 姿态点动的回归场景。
    ///
    /// 历史 bug:新手柄坐标系下 Roll 极性翻转后没人跟着翻,正向点动拿到的
    /// <b>命令方向是反的</b>。这里断言 Roll 正向点动后反馈确实增大,且幅度留在安全包络内。
    /// </summary>
    private static E2EScenario PoseJog() => new(
        "6.1", "姿态点动: Roll 正向点动后姿态变化",
        async (ctx, ct) =>
        {
            // Jogging is commanded from Running, and the next line waits until Roll feedback is
            // valid before the baseline is read.
            await EnsureAsync(ctx, eState.STATE_Running, ct);
            await ctx.WaitUntilAsync(() => ctx.MotionBase.DOFs[0].IsActualValueValid, "Roll 反馈有效", 10_000, ct);

            var before = ctx.MotionBase.DOFs[0].ActualValue;
            ctx.Note($"点动前 Roll = {before:0.##}°");

            var param = new MotionHost.Core.CommandParameters();
            // Jog velocities are 5% of the platform limits, with angular limits on axes 0 to 2 and
            // linear limits on axes 3 to 5.
            for (int i = 0; i < 6; i++)
                param.Vel[i] = i < 3 ? ctx.MotionBase.MaxAngVel * 0.05f : ctx.MotionBase.MaxLinearVel * 0.05f;

            // Holds the positive jog on axis 0 for 1.2 s, then releases it and waits 1.5 s so the
            // feedback settles before it is read again.
            ctx.MotionBase.JogPositiveDown(0, param);
            await Task.Delay(1200, ct);
            ctx.MotionBase.JogPositiveUp();
            await Task.Delay(1500, ct);

            var after = ctx.MotionBase.DOFs[0].ActualValue;
            ctx.Note($"点动后 Roll = {after:0.##}°");
            // Requires a rise of more than 0.2°. For example, before = 0.10 needs after > 0.30, so
            // after = 0.25 fails.
            ctx.Assert(after > before + 0.2f, $"点动后 Roll 应当明显增大 (前 {before:0.##}° → 后 {after:0.##}°)");
            // The absolute Roll after the jog must stay within 6°, whatever the starting value.
            ctx.Assert(MathF.Abs(after) <= 6.0f, $"点动幅度应留在安全包络内 (实际 {after:0.##}°)");
        },
        onTeardown: (ctx, _) =>
        {
            // Both jog directions are released in case the body failed between the press and the
            // release.
            ctx.MotionBase.JogPositiveUp();
            ctx.MotionBase.JogNegativeUp();
            return Task.CompletedTask;
        },
        timeoutMs: 180_000);

    private static E2EScenario SineSweep() => new(
        "6.3", "SINE 往复: 起振后姿态周期性变化",
        async (ctx, ct) =>
        {
            // SINE 往复是核心命令,这里必须自己开到位(不能依赖之前那一串场景副作用)。
            var amp = new[] { 2.0f, 0, 0, 0, 0, 0 }; // 摇摆幅值 2°,够看又不顶 5°
            ctx.AssertWithinSafeEnvelope(amp);

            await EnsureAsync(ctx, eState.STATE_Neutral, ct);

            var param = new MotionHost.Core.CommandParameters();
            for (int i = 0; i < 6; i++)
            {
                param.Amp[i] = amp[i];
                // All six axes get 0.2 Hz and phase 0, but only axis 0 has a nonzero amplitude.
                // 0.2 Hz gives a 5 s period.
                param.Freq[i] = 0.2f;
                param.Phase[i] = 0;
            }

            ctx.MotionBase.SineStart(param);
            // Both SINE and SINE_MOVING count as started.
            await ctx.WaitUntilAsync(() => ctx.MotionBase.MotionState is
                eSubState.SINE or eSubState.SINE_MOVING,
                "子状态进入 SINE", 30_000, ct);

            // 3 秒内 Roll 应当有明显摆动。
            var samples = new System.Collections.Generic.List<float>();
            // 30 samples at 100 ms span about 3 s, which is 0.6 of a 5 s period. An ideal 2° sine
            // spans at least about 2.6° over any such window, so the 0.3° threshold only proves
            // that motion is happening.
            for (int i = 0; i < 30; i++)
            {
                samples.Add(ctx.MotionBase.DOFs[0].ActualValue);
                await Task.Delay(100, ct);
            }

            var swing = samples.Max() - samples.Min();
            ctx.Note($"3 秒内 Roll 摆幅 = {swing:0.##}° (幅值设定 {amp[0]}°)");
            ctx.Assert(swing > 0.3f, $"SINE 起振后 Roll 应当在摆动 (实测摆幅 {swing:0.##}°)");
        },
        onTeardown: async (ctx, ct) =>
        {
            // Teardown stops the sine and then pauses, whether the body passed or failed.
            ctx.MotionBase.SineStop();
            await Task.Delay(2000, ct); // 给 SINE 停止留缓冲,免得带着摆动直接落底位
        },
        timeoutMs: 180_000);

    /// <summary>
    /// 往返序列的 bug 回归场景(2026-09-22)。
    ///
    /// 从 Running 起播时平台先回 Neutral,再依次发姿态;当时上位机命令层拒绝了
    /// Neutral 下的姿态指令 —— 第一个姿态被吞掉,序列静默什么都不做。
    /// 这里断言序列依次到达至少两个姿态,且到达后仍在运行。
    /// </summary>
    private static E2EScenario ReversingSequence() => new(
        "6.4", "往返序列: 从运行态启动后依次到达各姿态 (2026-09-22 bug 回归)",
        (ctx, ct) => RunReversingSequenceAsync(ctx, ct, eState.STATE_Running),
        timeoutMs: 240_000);

    /// <summary>
    /// 同一条序列,改从底位(STATE_Origin)起播。
    ///
    /// 两个起点经过的路线不同 —— 至中那一跳,从 Origin 走的是 Ascending、从 Running 走
    /// 的是 Decending。前一个场景钉的是 Running 那条路,这条钉底位那条。
    /// </summary>
    private static E2EScenario ReversingSequenceFromBottom() => new(
        "6.4b", "往返序列: 从底位启动 (至中走 Ascending 那条路)",
        (ctx, ct) => RunReversingSequenceAsync(ctx, ct, eState.STATE_Origin),
        timeoutMs: 240_000);

    /// <param name="startFrom">起播前平台所处的状态:<c>STATE_Origin</c> 时先落底位,其余经
    /// <see cref="EnsureAsync"/> 送到位。</param>
    private static async Task RunReversingSequenceAsync(E2EContext ctx, CancellationToken ct, eState startFrom)
    {
        // Pose one is Roll only and pose two is axis 1 only. Both are checked against the envelope
        // before the platform moves.
        var pose1 = new[] { 3.0f, 0, 0, 0, 0, 0 };
        var pose2 = new[] { 0f, 3.0f, 0, 0, 0, 0 };
        ctx.AssertWithinSafeEnvelope(pose1);
        ctx.AssertWithinSafeEnvelope(pose2);

        // With Origin as the start, Descend is sent only when the platform is elsewhere. Any other
        // start goes through EnsureAsync, which accepts only Neutral or Running and throws for
        // other values.
        if (startFrom == eState.STATE_Origin)
        {
            // 不在底位就先落底位。
            if (ctx.MotionBase.StatusWord != eState.STATE_Origin)
            {
                ctx.MotionBase.Descend();
                await ctx.WaitStatusAsync(eState.STATE_Origin, 90_000, ct);
            }
            ctx.Note("已置于 STATE_Origin —— 启动时至中走 Ascending → Neutral 那条路");
        }
        else
        {
            await EnsureAsync(ctx, startFrom, ct);
            ctx.Note($"已置于 {startFrom} —— 启动时必然先回中位, 正是 2026-09-22 bug 的复现起点");
        }

        // 每个姿态到位后停留 300 ms 再切下一个。
        var vm = new ReversingSequenceViewModel(ctx.MotionBase, ctx.Container.Resolve<IEventAggregator>());
        vm.Poses[0].Pos0 = pose1[0];      // 姿态一:Roll 3°
        vm.Poses[1].Pos1 = pose2[1];      // 姿态二:Pitch 3°
        vm.Poses[0].DwellMs = 300;
        vm.Poses[1].DwellMs = 300;

        // The start task runs for as long as the sequence plays, so it is held here and awaited
        // only in the outer finally, after the stop command.
        var start = vm.StartCommand.Execute(null);

        try
        {
            // Counts transitions into PTP_REACHED as they arrive through PropertyChanged.
            // Interlocked and Volatile are used because the handler and the polling predicate may
            // run on different threads.
            int reached = 0;
            void OnState(object? _, PropertyChangedEventArgs e)
            {
                if (e.PropertyName == nameof(MotionBase.MotionState)
                    && ctx.MotionBase.MotionState == eSubState.PTP_REACHED)
                    Interlocked.Increment(ref reached);
            }

            ctx.MotionBase.PropertyChanged += OnState;
            try
            {
                // Two arrivals mean the sequence moved to a first pose and then to a second one,
                // which requires the first pose command not to be lost when playback starts.
                await ctx.WaitUntilAsync(() => Volatile.Read(ref reached) >= 2,
                    "往返序列依次到达至少 2 个姿态", 120_000, ct);
            }
            finally
            {
                ctx.MotionBase.PropertyChanged -= OnState;
            }

            // The sequence must still be running after two arrivals, so it cannot have stopped
            // right after the second pose.
            ctx.Assert(vm.IsRunning, "到达两个姿态后序列应当仍在运行");
        }
        finally
        {
            // Stop is executed before the start task is awaited; otherwise the await would block
            // until the sequence ended on its own. Exceptions from the start task surface here.
            vm.StopCommand.Execute();
            await start;
        }
    }

    private static E2EScenario SeaWave() => new(
        "6.7", "海浪模拟: 起播后姿态在包络内摆动",
        async (ctx, ct) =>
        {
            // 起播前先把平台送到 Neutral。
            await EnsureAsync(ctx, eState.STATE_Neutral, ct);

            // The view model is constructed directly rather than resolved. WaveFitWorkspace is set
            // before starting so the generated wave is scaled to the platform's envelope.
            var vm = new SeaWaveViewModel(ctx.MotionBase, ctx.Container.Resolve<IEventAggregator>());
            vm.WaveFitWorkspace = true;            // 让波段自动落在平台包络内

            // IsPlaying is checked right after the start command completes and before any
            // sampling.
            await vm.SeaWaveStartCommand.Execute();
            ctx.Assert(vm.IsPlaying, "开始后应进入播放态");

            var rolls = new System.Collections.Generic.List<float>();
            // 40 samples at 100 ms give about 4 s of Roll feedback; the swing is max minus min and
            // must exceed 0.2°.
            for (int i = 0; i < 40; i++)
            {
                rolls.Add(ctx.MotionBase.DOFs[0].ActualValue);
                await Task.Delay(100, ct);
            }

            var swing = rolls.Max() - rolls.Min();
            ctx.Note($"4 秒内 Roll 摆幅 = {swing:0.##}°");
            ctx.Assert(swing > 0.2f, $"海浪播放中 Roll 应当在摆动 (实测摆幅 {swing:0.##}°)");
        },
        onTeardown: async (ctx, ct) =>
        {
            // Teardown sends Neutral and waits 1 s so the next scenario does not start on a
            // platform still playing the wave.
            ctx.MotionBase.Neutral();
            await Task.Delay(1000, ct);
        },
        timeoutMs: 180_000);

    private static E2EScenario PoseRecording() => new(
        "7", "录制与播放: 录制生成 csv 且表头列序正确",
        async (ctx, ct) =>
        {
            // Uses the process-wide Default instance, which is why the teardown stops that same
            // instance even if the body failed while recording.
            var service = PoseRecordingService.Default;
            ctx.Assert(!service.IsRecording, "开始前不应处于录制中");

            await EnsureAsync(ctx, eState.STATE_Running, ct);

            service.Start();
            ctx.Assert(service.IsRecording, "Start 后应进入录制态");

            // 录够一小段。
            await ctx.WaitUntilAsync(() => service.RowCount > 10, "录到 10 行以上", 30_000, ct);

            // CurrentFile is read before Stop, while the recording is still active.
            var file = service.CurrentFile;
            service.Stop();
            ctx.Assert(!service.IsRecording, "Stop 后应退出录制态");
            ctx.Assert(File.Exists(file), "录制文件应当存在: " + file);

            // The file is read only after Stop, so the count includes every row written. More than
            // 10 lines means the header plus at least 10 data rows.
            var lines = await File.ReadAllLinesAsync(file, ct);
            ctx.Note($"录制文件 {Path.GetFileName(file)}, 共 {lines.Length} 行");
            ctx.Assert(lines.Length > 10, $"录制文件应当有数据行, 实际 {lines.Length} 行");
            // An exact string match on the header, which checks both the names and the column
            // order.
            ctx.Assert(lines[0] == "Roll,Pitch,Yaw,Surge,Sway,Heave",
                "表头列序必须与数据列一致, 实际: " + lines[0]);
        },
        onTeardown: (ctx, _) => { PoseRecordingService.Default.Stop(); return Task.CompletedTask; },
        timeoutMs: 120_000);

    /// <summary>
    /// 脚本播放的回归场景 —— 拿一份程序构造的脚本起播,断言平台真的跟着动、播放游标在推进。
    /// </summary>
    private static E2EScenario FilePlay() => new(
        "6.5", "文件播放: 平台跟随脚本运动",
        async (ctx, ct) =>
        {
            var height = 10.0f;                    // 10 mm,够看又不顶包络
            // The envelope check uses a heave-only vector of the script's peak value.
            ctx.AssertWithinSafeEnvelope(new[] { 0, 0, 0, 0, 0, height });

            // 240 行升沉:从 0 升到峰值再回到 0。
            var script = new MotionHost.Script.Script
            {
                MotionMode = MotionModes.Pose
            };
            // Builds a 240-row half-sine on index 5: value = 10 × sin(π·i/240). This gives 0 at i
            // = 0, about 7.07 at i = 60, 10 at i = 120, and about 0.13 at i = 239.
            for (int i = 0; i < 240; i++)
            {
                var item = new ScriptItem();
                item.Values[5] = height * MathF.Sin(MathF.PI * i / 240);
                script.Items.Add(item);
            }

            // The player is resolved from the container, so any script it already holds is closed
            // before the new one is opened. Index is reset so playback starts at row 0.
            var player = ctx.Container.Resolve<ScriptPlayer>();
            player.CloseCurrentScript();
            player.OpenScript(script);
            player.Speed = 1.0f;
            player.Index = 0;

            // Length must equal the 240 rows added, which shows that OpenScript kept every item.
            ctx.Assert(player.Length == 240, $"脚本装载后长度应为 240 (实际 {player.Length})");

            // IsPlaying is checked once PlayAsync completes. The cursor is captured just before
            // sampling, so any advance is counted from that point.
            await player.PlayAsync();
            ctx.Assert(player.IsPlaying, "准备完成后应进入播放态");

            // 3 秒内升沉反馈应当明显摆动。
            var heaves = new System.Collections.Generic.List<float>();
            var indexBefore = player.Index;
            for (int i = 0; i < 30; i++)
            {
                heaves.Add(ctx.MotionBase.DOFs[5].ActualValue);
                await Task.Delay(100, ct);
            }

            var swing = heaves.Max() - heaves.Min();
            ctx.Note($"3 秒内 Heave 摆幅 = {swing:0.##}mm (脚本峰值 {height}mm), " +
                     $"播放游标 {indexBefore} → {player.Index}");
            ctx.Assert(player.Index > indexBefore, "播放游标应当在推进");
            // Requires more than 1.5 mm of Heave swing over about 3 s, against a 10 mm peak in the
            // script.
            ctx.Assert(swing > 1.5f, $"平台应当跟着脚本升沉 (实测摆幅 {swing:0.##}mm)");
        },
        onTeardown: (ctx, _) =>
        {
            // Teardown pauses and closes the shared player so the next user of the container
            // instance finds it empty.
            var player = ctx.Container.Resolve<ScriptPlayer>();
            player.Pause();
            player.CloseCurrentScript();
            return Task.CompletedTask;
        },
        timeoutMs: 180_000);

    private static E2EScenario LayoutMode() => new(
        "15", "布局模式: 当前 shell 装配正确",
        (ctx, _) =>
        {
            // The setting is read at run time and compared with the shell that is actually
            // running, so the two must agree for the current process.
            var custom = MainSettings.Default.UseCustomLayoutMode;
            var shell = ctx.Host;

            ctx.Note($"UseCustomLayoutMode = {custom}, 实际 shell = {shell.ShellName}");

            if (custom)
            {
                ctx.Assert(shell.IsCustomLayoutShell,
                    "自由布局模式下 shell 应为自由布局窗口 (实际 " + shell.ShellName + ")");

                var panes = shell.OpenPaneIds;
                // Lists every expected pane id that is missing from the open panes; an empty list
                // passes.
                var missing = shell.ExpectedPaneIds.Where(id => !panes.Contains(id)).ToList();
                ctx.Assert(missing.Count == 0,
                    "常驻面板应当全部就位 (缺 " + string.Join(" / ", missing) + ")");
                ctx.Note($"面板 {panes.Count} 个, 其中常驻 {shell.ExpectedPaneIds.Count} 个");
            }
            else
            {
                ctx.Assert(!shell.IsCustomLayoutShell,
                    "固定布局模式下 shell 应为固定布局主窗口 (实际 " + shell.ShellName + ")");
                // Only the branch that matches the current setting runs. Covering the other branch
                // needs a change to the setting and a restart.
                ctx.Note("固定布局模式 —— 自由布局那一半需要改设置后重启再跑一次才能覆盖");
            }

            return Task.CompletedTask;
        },
        intent: E2EHardware.None, timeoutMs: 30_000);

    /// <summary>
    /// 设置窗口 —— SDO(密码门禁)与固件升级(会真刷下位机)两页跳过,
    /// 其余各页(运动平台设置 / 设备设置 / 语言 / 许可)必须能打开。
    ///
    /// 运动平台设置页要等内容对象真被构造(<c>MotionSettings</c> 为空说明 TFTP 那
    /// 一轮还没读回来,页面不该算好了)。
    /// </summary>
    private static E2EScenario SettingsWindowPages() => new(
        "11.1", "设置窗口: 分页可打开且内容就绪",
        async (ctx, ct) =>
        {
            // The view model is resolved from the container and passed to the host to open the
            // window, and the result is stored statically for the teardown.
            var vm = ctx.Container.Resolve<SettingsWindowViewModel>();

            _settingsWindow = await ctx.Host.OpenSettingsWindowAsync(vm);

            // Selecting index 0 triggers the TFTP read. WhenAny bounds the wait at 30 s without
            // failing, and the MotionSettings assertion below decides the result.
            vm.SelectedIndex = 0;     // 运动平台设置页,这会触发 TFTP 读回
            await Task.WhenAny(vm.WaitPageReadyForCaptureAsync(), Task.Delay(30_000, ct));

            // 收尾清掉读回过程中挂出的 Toast。
            vm.ToastManager.Clear();

            ctx.Assert(vm.MotionSettings is not null,
                "运动平台设置页的内容已构造(TFTP 读回完成)");

            // Visits indices 2, 3 and 5; indices 1 and 4 are not visited. After 300 ms,
            // SelectedIndex must still hold the value that was set.
            foreach (var (index, name) in new[]
                     {
                         (2, "设备设置"),
                         (3, "语言"),
                         (5, "许可"),
                     })
            {
                vm.SelectedIndex = index;
                await Task.Delay(300, ct);
                ctx.Assert(vm.SelectedIndex == index, $"{name}页可切换");
            }

            ctx.Note("SDO 页(密码门禁)与固件升级页有意跳过, 理由见本场景注释");
        },
        onTeardown: async (ctx, _) =>
        {
            if (_settingsWindow is not null) await _settingsWindow.DisposeAsync();
            _settingsWindow = null;
        },
        timeoutMs: 120_000);

    /// <summary>
    /// 实时数据流图表窗口 —— 验的是:图表窗口能起来,而且它开着期间下位机数据照常流入。
    /// </summary>
    private static E2EScenario RealtimePlotting() => new(
        "12.1", "实时图表: 窗口可打开且在收数据",
        async (ctx, ct) =>
        {
            // The window is stored right away so the teardown can dispose it even if the
            // visibility check fails.
            var window = await ctx.Host.OpenRealtimePlottingAsync();
            _plottingWindow = window;

            await Task.Delay(500, ct);
            ctx.Assert(window.IsVisible, "实时图表窗口已显示");

            // 开着的时候数据流不能停
            int beats = 0;
            // The counter only counts packets; nothing is logged per packet.
            void OnPacket(object? _, EventArgs __)
            {
                Interlocked.Increment(ref beats);
                // 只验"通",别让数据包刷爆测试日志
            }

            ctx.MotionBase.M2HReceived += OnPacket;
            try
            {
                // Requires at least 5 packets within 5 s while the plot window is open.
                await ctx.WaitUntilAsync(() => Volatile.Read(ref beats) >= 5,
                    "图表开着时下位机数据仍在流入", 5000, ct);
            }
            finally { ctx.MotionBase.M2HReceived -= OnPacket; }
        },
        onTeardown: async (ctx, ct) =>
        {
            // Disposes the window, clears the field, then pauses 200 ms before the next scenario
            // starts.
            if (_plottingWindow is not null) await _plottingWindow.DisposeAsync();
            _plottingWindow = null;

            // 短暂让出一下,免得下一条场景紧接着开窗时和这一拨撞在一起
            await Task.Delay(200, ct);
        });

    /// <summary>
    /// 游戏数据模块契约 —— 数据源必须全部注册进容器。
    ///
    /// 注册面不需要任何外部条件,总是验;"有源时数据真的进来了"那半取决于此刻有没有游戏/
    /// 有没有后端开着,只在条件满足时验它,不满足就记一笔跳过。
    /// </summary>
    private static E2EScenario GameDataSources() => new(
        "9", "游戏数据: 数据源注册齐全 / 有源连着时在收数据",
        async (ctx, ct) =>
        {
            // ① 注册面:模块确实 Load 了、数据源确实进了容器(这条不需要任何外部条件)
            var sources = ctx.Container.Resolve<IEnumerable<GameSourceBase>>().ToList();
            // Resolving IEnumerable returns every registered source. Zero sources fails here, and
            // the names are logged with "GameSource" removed from each type name.
            ctx.Assert(sources.Count > 0, $"GameData 模块已加载且数据源已注册 (共 {sources.Count} 个)");
            ctx.Note("数据源: " + string.Join(", ", sources.Select(s => s.GetType().Name.Replace("GameSource", ""))));

            // ② 有源侧:挑第一个连着的源,断言它在收包。
            var connected = sources.Where(s => s.IsConnected).ToList();
            // With no source connected, the body returns and counts as passed, not skipped; only
            // the registration check applied.
            if (connected.Count == 0)
            {
                ctx.Note("当前没有任何游戏数据源连着(没开游戏 / 没连 Motion Pilot) —— 数据流那半跳过");
                return;
            }

            ctx.Note("检测到已连接的数据源: " + string.Join(", ", connected.Select(s => s.GetType().Name)));

            // Only the first connected source is probed. Its ReceiveCount must rise within 1.5 s.
            var probe = connected[0];
            var before = probe.ReceiveCount;
            await Task.Delay(1500, ct);
            ctx.Assert(probe.ReceiveCount > before,
                $"{probe.GetType().Name} 应当在持续收数据 ({before} → {probe.ReceiveCount})");
        });

    /// <summary>
    /// 手柄 —— 设备在线且状态可读。这一条<b>必须连着一块真手柄跑</b>,
    /// 没插手柄时记一笔跳过。
    /// </summary>
    private static E2EScenario GamepadDevice() => new(
        "6.6", "手柄: 设备在线且能读到状态",
        async (ctx, ct) =>
        {
            // Opens controller 0 and starts it with an argument of 10, then polls IsConnected up
            // to 30 times at 100 ms, which is about 3 s.
            var pad = new Gamepad.Gamepad(0);
            pad.Start(10);
            try
            {
                var arrived = false;
                for (int i = 0; i < 30 && !arrived; i++)
                {
                    await Task.Delay(100, ct);
                    arrived = pad.IsConnected;
                }

                // No controller after the polling counts as a missing device, so the scenario is
                // skipped rather than failed.
                if (!arrived)
                    // 没插手柄是环境缺失,按约定记一笔跳过、不算失败 —— 绿灯侧不该背别人的环境
                    throw new E2ESkipException("未检测到 0 号 XInput 手柄(插上 USB 手柄后这条才会跑)");

                ctx.Assert(pad.IsConnected, "手柄在线");
                // The state is polled once before the stick positions are read; the values are
                // logged only, never asserted.
                pad.PollGamepadState();

                var left = pad.CurrentState.Data.LeftThumbStickPosition;
                var right = pad.CurrentState.Data.RightThumbStickPosition;
                ctx.Note($"左摇杆 ({left.X:0.00}, {left.Y:0.00}) / 右摇杆 ({right.X:0.00}, {right.Y:0.00})"
                         + " —— 值取决于此刻手柄的物理位置, 不作断言");
            }
            finally
            {
                // Stop runs in finally, so the controller instance is always stopped, including
                // when the scenario is skipped.
                pad.Stop();
            }
        });

    /// <summary>
    /// 摇杆 —— 连接并回传 6 轴传感器值。这一条<b>必须连着一台真摇杆跑</b>,
    /// Joystick6AxesClient 的连接 / TCP 链路由这条兜底。
    /// </summary>
    private static E2EScenario JoystickDevice() => new(
        "8", "摇杆: 连接并回传 6 轴传感器值",
        async (ctx, ct) =>
        {
            // The client comes from the view model with a null-forgiving operator, and it is
            // stored statically before it is enabled so the teardown can disable it.
            var vm = ctx.Container.Resolve<JoystickWindowViewModel>();
            var client = vm.Joystick6AxesClient!;
            _joystickClient = client;

            client.IsEnable = true;
            await ctx.WaitUntilAsync(() => client.IsConnected,
                "摇杆连上 (192.168.1.7:8234)", 15_000, ct);

            // 连上之后要有 6 路传感器值 —— 少一路就是协议对不上
            await Task.Delay(1000, ct);
            // After a 1 s pause the client must report exactly six sensor values; the values
            // themselves are only logged.
            ctx.Assert(client.Sensor.Count == 6, $"应回传 6 轴传感器值 (实际 {client.Sensor.Count} 路)");
            ctx.Note("6 轴读数: " + string.Join(", ", client.Sensor.Select(v => v.ToString("0.00")))
                     + " —— 值取决于此刻摇杆的物理位置, 不作断言");
        },
        intent: E2EHardware.Joystick,
        onTeardown: (_, _) =>
        {
            if (_joystickClient is not null) _joystickClient.IsEnable = false;
            _joystickClient = null;
            return Task.CompletedTask;
        });

    /// <summary>
    /// 连接外部 I/O 设备 —— 连上之后读一次 X 通道状态。
    ///
    /// "读到了什么"取决于此刻现场的接线,所以<b>不</b>对具体通道值下断言 ——
    /// 这一条验的是链路:连上了、读取期间保持连接、通道状态可读。
    ///
    /// 两个前置条件:
    ///   · 本机必须到得了设备端口 —— 到不了就记一笔跳过;
    ///   · 外部 IO 在设置里必须启用 —— 没启用就临时启用,结束时还原。
    /// </summary>
    private static E2EScenario ExternalIoDevice() => new(
        "8.5", "外部 IO: 连接并读到 X/Y 通道状态",
        async (ctx, ct) =>
        {
            // A singleton that outlives the scenario. A 1.5 s TCP probe runs before anything is
            // enabled, so an unreachable module is skipped instead of failing the 15 s connection
            // wait.
            var io = MotionHost.Devices.ExternalIODevice.ExternalIOClient.Default;

            // 单例长命:场景自己还原 IsEnable
            if (!await IsTcpReachableAsync(io.ServerHost, io.ServerPort, 1500))
                throw new E2ESkipException($"外部 IO 模块不可达 ({io.ServerHost}:{io.ServerPort}) —— 设备未接或未上电");

            if (!io.IsEnable)
            {
                ctx.Note("外部 IO 在设置里未启用 —— 本场景临时启用, 结束时还原");
                // The flag is set before IsEnable, so the teardown restores the setting even if
                // the connection wait below fails.
                _externalIoWasDisabled = true;
                io.IsEnable = true;
            }

            await ctx.WaitUntilAsync(() => io.IsConnected,
                $"外部 IO 连上 ({io.ServerHost}:{io.ServerPort})", 15_000, ct);

            await Task.Delay(500, ct);

            // The X1 to X4 values are logged only; the assertion checks that the connection held
            // during the read.
            ctx.Note($"输入 X1-X4 = {io.X1}, {io.X2}, {io.X3}, {io.X4} —— 取决于现场接线, 不作断言");
            ctx.Assert(io.IsConnected, "读取期间保持连接");
        },
        onTeardown: (_, _) =>
        {
            if (_externalIoWasDisabled)
            {
                MotionHost.Devices.ExternalIODevice.ExternalIOClient.Default.IsEnable = false;
                _externalIoWasDisabled = false;
            }
            return Task.CompletedTask;
        },
        intent: E2EHardware.ExternalIo);

    /// <remarks>
    /// TCP 可达性探测 —— 连不上或超时都返回 false。
    /// </remarks>
    internal static async Task<bool> IsTcpReachableAsync(string host, int port, int timeoutMs)
    {
        try
        {
            // The token source cancels ConnectAsync after timeoutMs. A timeout, a refused
            // connection or a host that cannot be resolved all end in the catch and return false.
            using var cts = new CancellationTokenSource(timeoutMs);
            using var tcp = new System.Net.Sockets.TcpClient();
            await tcp.ConnectAsync(host, port, cts.Token);
            // The connection is only opened, never used, and it is disposed at once when the
            // method returns.
            return true;
        }
        catch { return false; }
    }

    private static E2EScenario MidiTimecode() => new(
        "11.3-MIDI", "MTC: MIDI 设备可用且能打开",
        async (ctx, ct) =>
        {
            var midi = ctx.Container.Resolve<MidiService>();

            // 系统真枚举出来的设备名 —— 不写死任何一台设备的名字
            midi.RefreshDevices();
            // Waits 300 ms after refreshing the device list. An empty list skips the scenario
            // instead of failing it.
            await Task.Delay(300, ct);
            if (midi.AvailableDeviceNames.Count == 0)
                throw new E2ESkipException("系统里没有枚举到任何 MIDI 输入设备(接上 MIDI 源后这条才会跑)");

            ctx.Note("MIDI 输入设备: " + string.Join(", ", midi.AvailableDeviceNames));

            // Enabling is recorded in the flag first so the teardown can turn the service off
            // again. After that, IsConnected must become true within 10 s.
            if (!midi.IsEnabled)
            {
                ctx.Note("MIDI 在设置里未启用 —— 本场景临时启用, 结束时还原");
                _midiWasDisabled = true;
                midi.IsEnabled = true;
            }

            // 启用后设备得真的打开了。
            await ctx.WaitUntilAsync(() => midi.IsConnected,
                "MIDI 输入设备已打开", 10_000, ct);

            // After 1.5 s, IsReceiving is reported but not asserted, so an external source that is
            // not running still passes.
            await Task.Delay(1500, ct);
            ctx.Note($"IsReceiving = {midi.IsReceiving}"
                     + (midi.IsReceiving ? " (外部源正在走带)" : " (外部 MIDI 源未在走带, 属正常)"));
        },
        onTeardown: (ctx, _) =>
        {
            if (_midiWasDisabled)
            {
                ctx.Container.Resolve<MidiService>().IsEnabled = false;
                _midiWasDisabled = false;
            }
            return Task.CompletedTask;
        },
        intent: E2EHardware.None, timeoutMs: 60_000);

    private static E2EScenario ShellComposition() => new(
        "2", "主窗口装配: 各导航区域都已填充 (界面没起来的哨兵)",
        async (ctx, ct) =>
        {
            var rm = ctx.Container.Resolve<IRegionManager>();

            // Returns the type name of the region's first active view, or null when the region is
            // not registered or is empty. The name check comes before the indexer, so a region
            // that does not exist yet reads as null.
            string? Active(string regionName) =>
                rm.Regions.ContainsRegionWithName(regionName)
                    ? rm.Regions[regionName].ActiveViews.FirstOrDefault()?.GetType().Name
                    : null;

            // 状态栏属于壳本身,自由布局模式同样挂载。
            await ctx.WaitUntilAsync(() => Active(NavigateAddresses.StatusBarRegion) is not null,
                $"{nameof(NavigateAddresses.StatusBarRegion)} 已填充", 15_000, ct);

            // 以下为固定布局 shell 的区域;自由布局模式下它们根本不被创建,此处不等待。
            if (MainSettings.Default.UseCustomLayoutMode)
            {
                // In custom layout mode the fixed-layout regions are never created, so the
                // scenario stops after the status bar check and passes.
                ctx.Note("自由布局模式 —— MainView 那套不适用, 面板装配见第 13 条场景");
                return;
            }

            // The main view region must show the host's main view by name, not just any view; a
            // placeholder view still being active keeps the poll going.
            var mainView = ctx.Host.MainViewName;
            await ctx.WaitUntilAsync(() => Active(NavigateAddresses.MainViewRegion) == mainView,
                $"{nameof(NavigateAddresses.MainViewRegion)} 已切到 {mainView}(不再是 LoadingView)", 20_000, ct);

            // 这几个区域正常情况下应当一启动就有内容。
            foreach (var region in new[]
            {
                NavigateAddresses.MovementCommandsViewRegion,
                NavigateAddresses.CommandButtonsViewRegion,
                NavigateAddresses.StatusViewRegion,
                NavigateAddresses.RecordPlayRegion,
            })
            {
                // Each of these four regions gets its own 15 s poll, and they are checked in array
                // order.
                await ctx.WaitUntilAsync(() => Active(region) is not null,
                    $"{region} 已填充", 15_000, ct);
            }

            await ctx.WaitUntilAsync(() => Active(NavigateAddresses.ThreeDViewRegion) is not null,
                $"{nameof(NavigateAddresses.ThreeDViewRegion)} 已填充(3D 容器就位)", 20_000, ct);

            // 无 3D 内容区域则不存在内容可填 —— 不算失败。
            if (!ctx.Host.HasThreeDContentRegion)
            {
                // Without a 3D content region the scenario passes here, after only the outer 3D
                // container has been checked.
                return;
            }

            // The content region gets the longest wait, 30 s, and the name of its active view is
            // logged.
            await ctx.WaitUntilAsync(() => Active(NavigateAddresses.ThreeDViewContentRegion) is not null,
                $"{nameof(NavigateAddresses.ThreeDViewContentRegion)} 已填充(3D 模型真的建出来了)", 30_000, ct);
            ctx.Note("3D 内容 = " + Active(NavigateAddresses.ThreeDViewContentRegion));
        },
        intent: E2EHardware.None, timeoutMs: 120_000);

    private static E2EScenario Connection() => new(
        "3", "连接运动平台: 链路建立且心跳在走",
        async (ctx, ct) =>
        {
            // 前置条件:开跑前平台已连上,这里只验链路本身。
            ctx.Assert(ctx.MotionBase.IsConnected, "处于已连接状态");
            // Connection is a precondition here, not an action: the scenario asserts the current
            // state and never connects.
            ctx.Assert(!string.IsNullOrWhiteSpace(ctx.MotionBase.MotionBaseIP), "下位机 IP 已就位");
            ctx.Note($"host {ctx.MotionBase.HostIP}:{ctx.MotionBase.HostPort} → " +
                     $"下位机 {ctx.MotionBase.MotionBaseIP}:{ctx.MotionBase.MotionBasePort}");

            // 没有任何动作时,心跳回包仍必须持续到来。
            int beats = 0;
            // Counts every packet received from the platform while no command is being sent.
            void OnPacket(object? _, EventArgs __) => Interlocked.Increment(ref beats);
            ctx.MotionBase.M2HReceived += OnPacket;
            try
            {
                // Polls for up to 5000 ms until at least 5 packets have arrived.
                await ctx.WaitUntilAsync(() => Volatile.Read(ref beats) >= 5,
                    "1 秒内收到至少 5 个下位机回包", 5000, ct);
            }
            finally
            {
                ctx.MotionBase.M2HReceived -= OnPacket;
            }

            // The status word must be valid once packets are flowing.
            ctx.Assert(ctx.MotionBase.IsStatusWordValid, "状态字有效");
        },
        timeoutMs: 30_000);

    /// <summary>
    /// 运动平台设置页面的数据源 —— 连接时 TFTP 读回的包络参数。
    /// 读不到或读成 0 都说明链路或解析出了问题。
    /// </summary>
    private static E2EScenario PlatformParasRead() => new(
        "11.1", "运动平台设置: 连接时 TFTP 读回的包络参数有效",
        (ctx, _) =>
        {
            // Each limit must be strictly positive. PointToPoint and PoseJog derive their
            // velocities from MaxAngVel and MaxLinearVel, so a zero value there would command zero
            // speed.
            ctx.Assert(ctx.MotionBase.MaxRoll > 0f, $"MaxRoll 已读到 ({ctx.MotionBase.MaxRoll})");
            ctx.Assert(ctx.MotionBase.MaxPitch > 0f, $"MaxPitch 已读到 ({ctx.MotionBase.MaxPitch})");
            ctx.Assert(ctx.MotionBase.MaxHeave > 0f, $"MaxHeave 已读到 ({ctx.MotionBase.MaxHeave})");
            ctx.Assert(ctx.MotionBase.MaxAngVel > 0f, $"MaxAngVel 已读到 ({ctx.MotionBase.MaxAngVel})");
            ctx.Assert(ctx.MotionBase.MaxLinearVel > 0f, $"MaxLinearVel 已读到 ({ctx.MotionBase.MaxLinearVel})");

            ctx.Note($"包络: roll ±{ctx.MotionBase.MaxRoll} / pitch ±{ctx.MotionBase.MaxPitch} / " +
                     $"heave ±{ctx.MotionBase.MaxHeave}, 角速度 {ctx.MotionBase.MaxAngVel}, 线速度 {ctx.MotionBase.MaxLinearVel}");
            return Task.CompletedTask;
        },
        timeoutMs: 15_000);

    /// <summary>
    /// 语言切换 —— 走宿主的 <c>ChangeLanguage</c>,验两端:中英文下同一个资源键
    /// 都能解析出文案,且文案不同;结束时还原成用户设置。
    /// </summary>
    private static E2EScenario LanguageSwitch() => new(
        "11.4", "语言: 中英切换后资源生效",
        async (ctx, ct) =>
        {
            // Switches to "chs" and then to "en", with 300 ms after each switch, reading the same
            // key each time.
            ctx.Host.ChangeLanguage("chs");
            await Task.Delay(300, ct);
            var zh = ResolveResource("LangResOK");

            ctx.Host.ChangeLanguage("en");
            await Task.Delay(300, ct);
            var en = ResolveResource("LangResOK");

            ctx.Note($"{"LangResOK"}: 中文=\"{zh}\" / 英文=\"{en}\"");
            ctx.Assert(!string.IsNullOrWhiteSpace(zh) && !string.IsNullOrWhiteSpace(en),
                "两种语言下资源键都能解析出文案");
            // Both texts must be non-blank and different from each other; an unswitched dictionary
            // gives two identical strings.
            ctx.Assert(zh != en,
                "切换语言后同一个键应当给出不同文案(实际都是 \"" + zh + "\")");
        },
        onTeardown: (ctx, _) =>
        {
            // Teardown reloads the language from the user's setting instead of leaving "en"
            // active.
            ctx.Host.LoadDefaultLanguage();
            ctx.Note("语言已还原成用户设置");
            return Task.CompletedTask;
        },
        timeoutMs: 30_000);

    /// <summary>
    /// Gives null when the platform has no GetResource delegate or the value is not a string, and
    /// the blank-text assertion then fails.
    /// </summary>
    private static string? ResolveResource(string key)
        => CrossPlatform.CurrentPlatform.GetResource?.Invoke(key) as string;

    /// <summary>
    /// 报警历史列表 —— 这里只验列表可读(制造报警的操作属于人工操作验收)。
    /// </summary>
    private static E2EScenario WarningHistory() => new(
        "13", "报警历史: 列表可读",
        (ctx, _) =>
        {
            // Only the list object is checked; a count of zero is logged as normal.
            var list = ctx.MotionBase.WarningHisList;
            ctx.Assert(list is not null, "报警历史列表对象可用");
            ctx.Note($"当前报警历史 {list.Count} 条"
                     + (list.Count == 0 ? " (设备无历史记录, 属正常)" : ""));
            return Task.CompletedTask;
        },
        timeoutMs: 15_000);

    /// <summary>
    /// 自检 —— 断言自检真的跑完一轮并触发 SelfCheckCompleted。
    /// </summary>
    private static E2EScenario SelfCheck() => new(
        "12.2", "自检: 完整跑完一轮",
        async (ctx, ct) =>
        {
            // Refuses to start while a self-check is already running, since a second run would
            // blur the completion count.
            ctx.Assert(!ctx.MotionBase.IsSelfChecking, "开始前不应处于自检中");

            // Incremented from the SelfCheckCompleted handler, with Interlocked because the
            // handler may fire on another thread.
            int completed = 0;
            void OnCompleted(object? _, EventArgs __) => Interlocked.Increment(ref completed);

            ctx.MotionBase.SelfCheckCompleted += OnCompleted;
            try
            {
                // 自检会把平台至中再落底位;轮询直到它收尾
                var run = ctx.MotionBase.SelfCheck2Async();
                // The self-check task is started first without being awaited, so this poll can
                // confirm that IsSelfChecking turned true while it runs.
                await ctx.WaitUntilAsync(() => ctx.MotionBase.IsSelfChecking, "自检启动", 15_000, ct);
                ctx.Note("自检进行中(平台会至中再落底位)…");

                // After the task finishes, the flag must also clear within 180 s, and the handler
                // must have fired at least once.
                await run;
                await ctx.WaitUntilAsync(() => !ctx.MotionBase.IsSelfChecking,
                    "自检结束", 180_000, ct);
            }
            finally
            {
                ctx.MotionBase.SelfCheckCompleted -= OnCompleted;
            }

            ctx.Assert(Volatile.Read(ref completed) > 0, "自检应当正常走完并触发 SelfCheckCompleted");
        },
        timeoutMs: 300_000);

    /// <summary>
    /// 维护模式场景 —— 进入维护模式、单轴使能、单轴点动、松开、退出。
    ///
    /// 设备不在维护模式的受理状态时记一笔跳过。点动期间不验反馈(那一格要人碰摇杆
    /// 才构得成因果,属人工操作验收)。
    ///
    /// onTeardown <b>必须</b>把维护态退掉,否则下一条场景起跑时设备仍在维护态。
    /// </summary>
    private static E2EScenario MaintenanceMode() => new(
        "12.3", "维护模式: 进入 / 单轴点动 / 退出",
        async (ctx, ct) =>
        {
            // 受理态守门:只认 OFF / 上电 / 故障 —— 忙碌态一律拒收
            if (!ctx.MotionBase.CanEnterMaintenanceMode)
                throw new E2ESkipException(
                    $"设备当前 {ctx.MotionBase.StatusWord} 不是维护模式的受理状态"
                    + "(只认 OFF / 上电 / 故障), 而上位机没有下使能的命令入口, 无法自动送入");

            // Reached only when CanEnterMaintenanceMode is true. The command must then set
            // IsInMaintenance within 30 s.
            ctx.MotionBase.EnterMaintenanceMode();
            await ctx.WaitUntilAsync(() => ctx.MotionBase.IsInMaintenance,
                "进入维护模式", 30_000, ct);

            // Enabling axis 0 returns a bool, and false fails the scenario before any jog is sent.
            ctx.Assert(ctx.MotionBase.SetMaintenanceEnable(0, true), $"{0} 轴使能成功");
            await Task.Delay(500, ct);

            // 低速点动 —— 只验命令通路,不把平台推向机械极限
            const int probeAxis = 0;
            // Positive direction at speed 0.01, held for 1 s. Feedback is not checked while the
            // jog is held.
            const int probeDir = +1;
            const float probeSpeed = 0.01f;
            var start = ctx.MotionBase.MaintenanceJogDown(probeAxis, probeDir,
                                                          probeSpeed);
            // The jog-down call returns whether it started; IsMaintenanceJogging and
            // MaintenanceJoggingAxis must then agree with the command.
            ctx.Assert(start, "维护点动应当真的启动(契约前提全部满足)");
            ctx.Assert(ctx.MotionBase.IsMaintenanceJogging, "IsMaintenanceJogging 应为 true");
            ctx.Assert(ctx.MotionBase.MaintenanceJoggingAxis == probeAxis,
                $"正在点动的轴应为 {probeAxis}");

            // 点动 1 s,中途不验反馈
            await Task.Delay(1000, ct);

            // Releases the jog and waits 500 ms before checking that jogging has stopped.
            ctx.MotionBase.MaintenanceJogUp();
            await Task.Delay(500, ct);
            ctx.Assert(!ctx.MotionBase.IsMaintenanceJogging, "松开后应停止点动");
        },
        onTeardown: async (ctx, ct) =>
        {
            // 先停点动,再退出维护模式
            ctx.MotionBase.MaintenanceJogUp();

            // Teardown first releases any jog, then exits maintenance only when still in it, so a
            // body skipped before entry sends no exit command.
            if (ctx.MotionBase.IsInMaintenance)
            {
                ctx.MotionBase.ExitMaintenanceMode();
                try
                {
                    await ctx.WaitUntilAsync(() => !ctx.MotionBase.IsInMaintenance,
                        "退出维护模式", 30_000, ct);
                }
                catch (E2EAssertException)
                {
                    // A failed exit wait is logged as an error instead of rethrown, so teardown
                    // finishes; the device may still be in maintenance mode when the next scenario
                    // starts.
                    Log.Error("[E2E] 未能退出维护模式! 请人工确认设备状态");
                }
            }
        },
        timeoutMs: 120_000);
}
