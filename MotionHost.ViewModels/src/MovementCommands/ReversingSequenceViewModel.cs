/*
 * Lets the user build a list of six-axis poses and play them on the shared MotionBase as
 * point-to-point moves until stopped, either cycling in order or bouncing between the ends. The UI
 * edits Poses through the add and remove commands. StartAsync validates every pose, drives the
 * platform to neutral if needed, and then runs PlayLoop on a worker thread. Stop cancels _cts, and
 * StartAsync's finally clears the row flags, resets IsRunning and sends PtpStop. During the
 * neutral phase, _isGoingNeutral lets MotionOutputMustStop ignore transitional states. _commandId
 * lets the loop notice that another sender has taken over the platform.
 */
using Prism.Commands;
using Prism.Events;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq.Expressions;
using MotionHost.Core;
using MotionHost.Core.Enums;
using MessageBox.Shared;

namespace MotionHost.ViewModels.MovementCommands;

/// <summary>
/// 翻转序列 ViewModel: 用户编排 6DOF 姿态序列, 支持启停 (依次/往复 两种顺序)。
/// </summary>
public class ReversingSequenceViewModel : ViewModelBase
{
    /// <summary>
    /// Shared device model; the constructor subscribes to its PropertyChanged and
    /// MotionOutputMustStop events and never unsubscribes.
    /// </summary>
    public MotionBase MotionBase { get; }

    /// <summary>已编排的姿态列表。初始装填 "姿态1"/"姿态2"。</summary>
    public ObservableCollection<PoseItem> Poses { get; } = new();

    private PoseItem? _selectedPose;
    /// <summary>列表当前选中行。换语言时保留选中, 仅刷新显示名。</summary>
    public PoseItem? SelectedPose
    {
        get => _selectedPose;
        set
        {
            // Besides SelectedPose itself, the setter notifies the command properties and raises
            // RemovePoseCommand's CanExecuteChanged, because that command's predicate reads
            // SelectedPose while it only observes IsRunning.
            if (Equals(_selectedPose, value))
                return;
            _selectedPose = value;

            OnPropertyChanged(nameof(AddPoseCommand));
            OnPropertyChanged(nameof(RemovePoseCommand));
            OnPropertyChanged(nameof(SelectedPose));
            RemovePoseCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// PlayLoop passes the current value into Advance after every pose, so changing it while
    /// playing takes effect from the next step.
    /// </summary>
    private SequenceOrder _order;
    /// <summary>播放顺序: 依次(Begin→End 再回头) / 往复(Begin↔End 两端换向)。</summary>
    public SequenceOrder Order
    {
        get => _order;
        set
        {
            if (_order == value)
                return;

            _order = value;
            OnPropertyChanged(nameof(Order));
        }
    }

    private bool _isRunning;
    /// <summary>是否正在播放姿态序列。控制新增/删除/启动/停止按钮可用性。</summary>
    public bool IsRunning
    {
        get => _isRunning;
        // Set only by StartAsync: true before the try block and false in its finally, so every
        // exit path clears it.
        private set
        {
            if (_isRunning == value)
                return;
            _isRunning = value;

            // The command properties are notified as well, so bindings that read them re-evaluate
            // along with the ObservesProperty hooks.
            OnPropertyChanged(nameof(AddPoseCommand));
            OnPropertyChanged(nameof(RemovePoseCommand));
            OnPropertyChanged(nameof(StartCommand));
            OnPropertyChanged(nameof(StopCommand));
            OnPropertyChanged(nameof(IsRunning));
        }
    }

    /// <summary>默认名 "姿态{n}", 随界面语言从 res 重算。</summary>
    private static string L(string key) => CrossPlatform.CurrentPlatform.GetResource?.Invoke(key) as string ?? key;
    /// <summary>
    /// For example, with index 3 this yields the localized pose label followed by " 3"; when
    /// GetResource is null or returns a non-string, L returns the key itself, giving "LangResPose
    /// 3".
    /// </summary>
    private static string MakeDefaultName(int idx) => $"{L("LangResPose")} {idx}";
    private static PoseItem NewPose(int nameIndex) => new() { NameIndex = nameIndex, Name = MakeDefaultName(nameIndex) };

    /// <summary>
    /// Created anew on each start and cancelled by Stop; it is null until the first start, so an
    /// earlier Stop does nothing.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>回中期间为 true: MotionBase 的请求中位被当成过渡态放行(不因中途中状态而停播放)。</summary>
    private volatile bool _isGoingNeutral;

    public ReversingSequenceViewModel(MotionBase motionBase, IEventAggregator eventAggregator)
    {
        MotionBase = motionBase;
        MotionBase.PropertyChanged += MotionBase_PropertyChanged;
        MotionBase.MotionOutputMustStop += MotionBase_MotionOutputMustStop;
        // StartAvailability is built against the neutral target, and CanStart requires its
        // IsAvailable.
        StartAvailability = new MotionStartAvailability(motionBase, MotionStartTarget.Neutral);
        Poses.Add(NewPose(1));
        Poses.Add(NewPose(2));
        // Selecting the first pose here also runs the setter's notifications before any binding
        // exists.
        SelectedPose = Poses[0];

        // On a language change every pose's Name is rebuilt from its NameIndex.
        eventAggregator.GetEvent<LanguageChangedEvent>().Subscribe(_ => RefreshPoseNames());

        // Default speeds are 10% of the device maxima, but only if the device is already connected
        // at construction; otherwise the poses keep whatever PoseItem initializes. With MaxAngVel
        // 20, for instance, each angular speed becomes 2.
        if (MotionBase.IsConnected)
        {
            foreach (var p in Poses)
            {
                p.Vel0 = MotionBase.MaxAngVel * 0.1f;
                p.Vel1 = MotionBase.MaxAngVel * 0.1f;
                p.Vel2 = MotionBase.MaxAngVel * 0.1f;
                p.Vel3 = MotionBase.MaxLinearVel * 0.1f;
                p.Vel4 = MotionBase.MaxLinearVel * 0.1f;
                p.Vel5 = MotionBase.MaxLinearVel * 0.1f;
            }
        }
    }

    /// <summary>
    /// Overwrites every Name with the default for its NameIndex, so any name that differs from the
    /// default is replaced.
    /// </summary>
    private void RefreshPoseNames()
    {
        foreach (var pose in Poses)
        {
            pose.Name = MakeDefaultName(pose.NameIndex);
        }
    }

    /// <summary>
    /// 接住"必须停止输出"。回中期间豁免过渡态(否则轮询窗口会意外停播放)，
    /// 其余点转发 <see cref="Stop"/>。
    /// </summary>
    private void MotionBase_MotionOutputMustStop(object? sender, EventArgs e)
    {
        // 回中期间: 请求中位被当成过渡态放行(至中届时到达中位)。
        // IsMotionBlocked 为真则 StatusWord 是真实故障态 → 停(转发 Stop)。
        if (_isGoingNeutral
            && !IsAbortedState(MotionBase.StatusWord)
            && !MotionBase.IsMotionBlocked)
        {
            // Reached only while going neutral, when the status word is not a fault or emergency
            // state and the device reports no motion block; the stop request is treated as a
            // transient state.
            Serilog.Log.Information("[ReversingSequence] MotionOutputMustStop — 至中途中的过渡态 {StatusWord}, 豁免, 不停播放",
                MotionBase.StatusWord);
            return;   // 过渡态豁免
        }

        Serilog.Log.Information("[ReversingSequence] MotionOutputMustStop → Stop(). StatusWord={StatusWord} 至中中={GoingNeutral} IsMotionBlocked={IsBlocked}({BlockReason}) 在跑={IsRunning}",
            MotionBase.StatusWord, _isGoingNeutral, MotionBase.IsMotionBlocked, MotionBase.MotionBlockReason, IsRunning);

        // This only cancels the token; the actual PtpStop is sent by StartAsync's finally when the
        // play task unwinds.
        Stop();
    }

    /// <summary>
    /// 是否转台故障态。回中等待期间收到故障/急停态 StatusWord 须立即停播放；
    /// 其余状态视为过渡态。
    /// </summary>
    private static bool IsAbortedState(eState state) => state switch
    {
        eState.STATE_Fault or eState.STATE_Emergency or eState.FatalFault => true,
        _ => false,
    };

    /// <summary>
    /// These three properties feed CanStart but are not covered by ObservesProperty, so their
    /// changes are forwarded by hand; StopCommand is refreshed with them.
    /// </summary>
    private void MotionBase_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MotionBase.IsConnected):
            case nameof(MotionBase.IsSelfChecking):
            case nameof(MotionBase.IsFrozen):
                StartCommand.RaiseCanExecuteChanged();
                StopCommand.RaiseCanExecuteChanged();
                break;
        }
    }

    #region AddPoseCommand

    private DelegateCommand? _addPoseCommand;
    /// <summary>新增命令。</summary>
    public DelegateCommand AddPoseCommand =>
        _addPoseCommand ??= new DelegateCommand(AddPose, () => !IsRunning)
            .ObservesProperty(() => IsRunning);

    private void AddPose()
    {
        // Inserts just after the selected row, or at the end when nothing is selected. With three
        // poses and the second selected, nextIndex is 2; with no selection it is 3.
        var nextIndex = SelectedPose is null ? Poses.Count : Poses.IndexOf(SelectedPose) + 1;
        // The name number is the count plus one whatever the insert position, so with three poses
        // the new one is numbered 4 even if inserted in the middle.
        var newPose = NewPose(Poses.Count + 1);

        // Same 10% default speeds as the constructor, applied only while connected.
        if (MotionBase.IsConnected)
        {
            newPose.Vel0 = MotionBase.MaxAngVel * 0.1f;
            newPose.Vel1 = MotionBase.MaxAngVel * 0.1f;
            newPose.Vel2 = MotionBase.MaxAngVel * 0.1f;
            newPose.Vel3 = MotionBase.MaxLinearVel * 0.1f;
            newPose.Vel4 = MotionBase.MaxLinearVel * 0.1f;
            newPose.Vel5 = MotionBase.MaxLinearVel * 0.1f;
        }

        Poses.Insert(nextIndex, newPose);
        // Selecting the new row re-evaluates RemovePoseCommand through the setter.
        SelectedPose = newPose;
    }
    #endregion

    #region RemovePoseCommand

    private DelegateCommand? _removePoseCommand;
    /// <summary>删除命令 (至少保留 2 姿态)。</summary>
    public DelegateCommand RemovePoseCommand =>
        _removePoseCommand ??= new DelegateCommand(RemovePose, () => !IsRunning && Poses.Count > 2 && SelectedPose is not null)
            .ObservesProperty(() => IsRunning);

    private void RemovePose()
    {
        if (SelectedPose is null)
            return;

        var removedAt = Poses.IndexOf(SelectedPose);
        Poses.RemoveAt(removedAt);
        // Selects the row that slid into the removed slot, or the new last row. Removing index 2
        // of 3 leaves 2 poses, so Math.Min(2, 1) selects index 1.
        SelectedPose = Poses.Count == 0 ? null : Poses[Math.Min(removedAt, Poses.Count - 1)];
    }

    #endregion

    /// <summary>启动门控。</summary>
    public MotionStartAvailability StartAvailability { get; }

    #region StartCommand

    private AsyncDelegateCommand? _startCommand;
    /// <summary>启动命令。</summary>
    public AsyncDelegateCommand StartCommand =>
        _startCommand ??= new AsyncDelegateCommand(StartAsync, CanStart)
            .ObservesProperty(() => IsRunning)
            .ObservesProperty(() => StartAvailability.IsAvailable);

    /// <summary>
    /// Start is refused while playing, without a connected and idle (not self-checking, not frozen)
    /// device, when StartAvailability is false, or with fewer than two poses.
    /// </summary>
    private bool CanStart()
    {
        if (IsRunning)
            return false;

        var m = MotionBase;
        if (m is null || !m.IsConnected || m.IsSelfChecking || m.IsFrozen)
            return false;

        if (!StartAvailability.IsAvailable)
            return false;

        return Poses.Count >= 2;    // 至少 2 姿态才是序列
    }

    /// <summary>
    /// One reused parameter object; SendPtp overwrites all six Pos and Vel slots before each send.
    /// </summary>
    private readonly CommandParameters _cp = new();
    /// <summary>
    /// Holds the id returned by the last PtpStart; PlayLoop and both wait loops compare it through
    /// IsLastCommandMine to detect a command from elsewhere.
    /// </summary>
    private uint _commandId;

    private async Task StartAsync()
    {
        Serilog.Log.Information("[ReversingSequence] StartAsync 进入. StatusWord={StatusWord} MotionState={MotionState} IsConnected={IsConnected} IsFrozen={IsFrozen} IsSelfChecking={IsSelfChecking} IsMotionBlocked={IsBlocked}({BlockReason}) Poses={PoseCount}",
            MotionBase.StatusWord, MotionBase.MotionState, MotionBase.IsConnected,
            MotionBase.IsFrozen, MotionBase.IsSelfChecking,
            MotionBase.IsMotionBlocked, MotionBase.MotionBlockReason, Poses.Count);

        // 整体校验未过 → 连同哪项姿态一并提示，不启动
        var tip = ValidateAll();
        // A failed check shows a dialog and returns before IsRunning or _cts change, so nothing
        // needs undoing.
        if (!string.IsNullOrWhiteSpace(tip))
        {
            Serilog.Log.Warning("[ReversingSequence] 校验未通过, 不启动: {Tip}", tip);
            ShowInvalidOperation(tip);
            return;
        }

        // A fresh token per run means a Stop from an earlier run cannot affect this one.
        _cts = new CancellationTokenSource();
        _commandId = 0u;
        IsRunning = true;
        try
        {
            // 任意状态能开始播放 — 先回中 (回中期间免疫过渡态停止)。
            // 中位 eState.STATE_Neutral = 5。只有非中位才需回中；已在中位直接播。
            if (MotionBase.StatusWord != eState.STATE_Neutral)
            {
                // Set only for the duration of NeutralAndWait so the MotionOutputMustStop
                // exemption covers just this phase; the inner finally clears it even if the wait
                // throws.
                _isGoingNeutral = true;
                try
                {
                    Serilog.Log.Information("[ReversingSequence] 至中开始. StatusWord={StatusWord}", MotionBase.StatusWord);
                    await MotionBase.NeutralAndWait();
                }
                finally
                {
                    _isGoingNeutral = false;
                    Serilog.Log.Information("[ReversingSequence] 至中结束. StatusWord={StatusWord} 播放已被取消={Cancelled}",
                        MotionBase.StatusWord, _cts.IsCancellationRequested);
                }
                // If neutral was not reached, returning still runs the outer finally, which resets
                // the flags and sends PtpStop.
                if (MotionBase.StatusWord != eState.STATE_Neutral)
                {
                    Serilog.Log.Warning("[ReversingSequence] 未能到达中位, 不启动. StatusWord={StatusWord}", MotionBase.StatusWord);
                    return;
                }
            }

            // Runs the loop on the thread pool. A Stop during a Task.Delay in the loop surfaces as
            // OperationCanceledException, caught below. A loop that breaks on a lost command id
            // returns normally.
            await Task.Run(() => PlayLoop(_cts.Token));
        }
        catch (OperationCanceledException)
        {
            Serilog.Log.Information("[ReversingSequence] OperationCanceledException — Stop 触发, 正常退出");
            // User pressed Stop: expected, not an error.
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "[ReversingSequence] 播放循环异常退出");
            // Rethrown after logging; the finally still resets state and stops the platform first.
            throw;
        }
        finally
        {
            Serilog.Log.Information("[ReversingSequence] StartAsync 退出. StatusWord={StatusWord} MotionState={MotionState} 已取消={Cancelled}",
                MotionBase.StatusWord, MotionBase.MotionState, _cts?.IsCancellationRequested);
            // Clears the highlight and dwell markers that PlayLoop may have left set when it was
            // interrupted mid-pose.
            foreach (var pose in Poses)
            {
                pose.IsCurrent = false;
                pose.IsDwelling = false;
            }
            IsRunning = false;
            // Sent on every exit path, including validation-free early returns after the neutral
            // attempt.
            MotionBase.PtpStop();
        }
    }
    #endregion

    #region StopCommand

    private DelegateCommand? _stopCommand;
    /// <summary>停止命令。</summary>
    public DelegateCommand StopCommand =>
        _stopCommand ??= new DelegateCommand(Stop, () => IsRunning)
            .ObservesProperty(() => IsRunning);

    /// <summary>
    /// Also called from the MotionOutputMustStop handler, so it may run when nothing is playing; it
    /// only cancels the current token.
    /// </summary>
    private void Stop()
    {
        Serilog.Log.Information("[ReversingSequence] Stop(). 在跑={IsRunning} 之前已取消={AlreadyCancelled} StatusWord={StatusWord}",
            IsRunning, _cts?.IsCancellationRequested, MotionBase.StatusWord);
        _cts?.Cancel();
    }
    #endregion

    /// <summary>
    /// 播放循环: 逐姿态下发 PTP 并等到位, 按停驻时间停留后前进到下一姿态, 直到取消。
    /// 命令流程: PtpStart →(等下位机接)→ WaitLeaveDone →(等运动完)→ WaitPtpDone,
    /// commandId 在接/到位两个等待点都复核 (防被新命令抢占)。
    /// </summary>
    private async Task PlayLoop(CancellationToken ct)
    {
        Serilog.Log.Information("[ReversingSequence] PlayLoop 进入. 已取消={Cancelled} StatusWord={StatusWord} MotionState={MotionState}",
            ct.IsCancellationRequested, MotionBase.StatusWord, MotionBase.MotionState);
        // idx is the pose being played; dir is the PingPong direction (+1 forward, -1 back) and is
        // kept across steps.
        int idx = 0;
        int dir = 1;
        while (!ct.IsCancellationRequested)
        {
            // Before each send, checks whether the last command on the device is still this
            // loop's, and stops quietly if not.
            if (!MotionBase.IsLastCommandMine(_commandId))
            {
                Serilog.Log.Information("[ReversingSequence] command breaked. _commandId={CommandId} LastCommandId={LastCommandId}", _commandId, MotionBase.LastCommandId);
                break;
            }
            var pose = Poses[idx];
            Serilog.Log.Information("[ReversingSequence] SendPtp {Idx}. Pos=[{P0},{P1},{P2},{P3},{P4},{P5}] Vel=[{V0},{V1},{V2},{V3},{V4},{V5}]",
                idx, pose.Pos0, pose.Pos1, pose.Pos2, pose.Pos3, pose.Pos4, pose.Pos5,
                pose.Vel0, pose.Vel1, pose.Vel2, pose.Vel3, pose.Vel4, pose.Vel5);

            // The highlighted row is set from the worker thread and cleared after any dwell.
            pose.IsCurrent = true;
            SendPtp(pose);
            // Waits first for MotionState to leave PTP_REACHED, which shows the device took the
            // new target. Only then does it wait for the state to return, so the previous arrival
            // isn't mistaken for this one.
            await WaitLeaveDoneAsync(ct).ConfigureAwait(false);
            Serilog.Log.Information("[ReversingSequence] 下位机已接命令. _commandId={CommandId} MotionState={MotionState}", _commandId, MotionBase.MotionState);
            if (!MotionBase.IsLastCommandMine(_commandId))
            {
                Serilog.Log.Information("[ReversingSequence] command breaked2. _commandId={CommandId} LastCommandId={LastCommandId}", _commandId, MotionBase.LastCommandId);
                break;
            }
            await WaitPtpDoneAsync(ct).ConfigureAwait(false);
            Serilog.Log.Information("[ReversingSequence] 已到位. MotionState={MotionState}", MotionBase.MotionState);
            if (!MotionBase.IsLastCommandMine(_commandId))
            {
                Serilog.Log.Information("[ReversingSequence] command breaked3. _commandId={CommandId} LastCommandId={LastCommandId}", _commandId, MotionBase.LastCommandId);
                break;
            }

            // A dwell of zero or less skips the pause. The delay honours the token, so a Stop here
            // throws, and StartAsync's finally clears IsDwelling.
            if (pose.DwellMs > 0)
            {
                pose.IsDwelling = true;
                await Task.Delay((int)pose.DwellMs, ct).ConfigureAwait(false);
                pose.IsDwelling = false;
            }
            // Poses.Count is read fresh for each Advance.
            pose.IsCurrent = false;

            (idx, dir) = Advance(idx, dir, Poses.Count, Order);
            Serilog.Log.Information("[ReversingSequence] Advance → idx={Idx} dir={Dir}", idx, dir);
        }
    }

    /// <summary>
    /// 依次(Loop)绕环; 往复(PingPong)端点换向。单姿态退化: 恒 (0, dir)。
    /// </summary>
    public static (int idx, int dir) Advance(int idx, int dir, int count, SequenceOrder order)
    {
        // With one pose or none the index stays 0. Loop wraps: with count 3, idx 2 goes to 0.
        if (count <= 1)
            return (0, dir);
        if (order == SequenceOrder.Loop)
            return ((idx + 1) % count, dir);

        // PingPong
        int next = idx + dir;
        if (next >= count) { dir = -1; next = idx - 1; }
        else if (next < 0) { dir = 1; next = idx + 1; }
        return (next, dir);
    }

    /// <summary>用姿态负载组一条到达式 PTP 命令下发。</summary>
    private void SendPtp(PoseItem pose)
    {
        // The Pos0..Pos5 and Vel0..Vel5 fields map one-to-one onto array slots 0..5.
        _cp.Pos[0] = pose.Pos0; _cp.Pos[1] = pose.Pos1; _cp.Pos[2] = pose.Pos2;
        _cp.Pos[3] = pose.Pos3; _cp.Pos[4] = pose.Pos4; _cp.Pos[5] = pose.Pos5;

        _cp.Vel[0] = pose.Vel0; _cp.Vel[1] = pose.Vel1; _cp.Vel[2] = pose.Vel2;
        _cp.Vel[3] = pose.Vel3; _cp.Vel[4] = pose.Vel4; _cp.Vel[5] = pose.Vel5;

        // The returned id becomes the one the loop and wait methods check ownership against.
        _commandId = MotionBase.PtpStart(_cp);
    }

    /// <summary>等待下位机接受本条命令 (状态离开"就绪")；中途被新命令抢走则提前返回。</summary>
    private async Task WaitLeaveDoneAsync(CancellationToken ct)
    {
        // Polls every 50 ms. It also returns early if cancelled or if another command took over,
        // while Task.Delay throws once the token is cancelled.
        while (!ct.IsCancellationRequested && MotionBase.IsLastCommandMine(_commandId) &&
               MotionBase.MotionState == eSubState.PTP_REACHED)
            await Task.Delay(50, ct).ConfigureAwait(false);
    }

    /// <summary>等待本条 PTP 到位 (状态落回"就绪")；中途被取消或新命令抢走则提前返回。</summary>
    private async Task WaitPtpDoneAsync(CancellationToken ct)
    {
        // Same 50 ms polling as above, but ends when MotionState returns to PTP_REACHED.
        while (!ct.IsCancellationRequested && MotionBase.IsLastCommandMine(_commandId) &&
               MotionBase.MotionState != eSubState.PTP_REACHED)
            await Task.Delay(50, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// 校验各姿态目标位与速度是否在可行范围内。目标位复用 <see cref="MotionBase"/> 的
    /// 位姿限位字段。返回首个未通过项的提示, 全部通过则返回空串。
    /// </summary>
    private string ValidateAll()
    {
        // Checks poses in list order and returns the first failure only: all six positions, then
        // angular speeds, then linear speeds. The bounds are inclusive, so a value equal to the
        // limit passes.
        var targetPos = L("LangResTargetPosition");
        var vel = L("LangResVelocity");

        for (int i = 0; i < Poses.Count; i++)
        {
            var p = Poses[i];

            // pos0..5 = Roll, Pitch, Yaw, Surge, Sway, Heave
            if (p.Pos0 < MotionBase.MinRoll || p.Pos0 > MotionBase.MaxRoll)
                return WithPose(p, GetTip(L("LangResRoll"), targetPos, MotionBase.MinRoll, MotionBase.MaxRoll));
            if (p.Pos1 < MotionBase.MinPitch || p.Pos1 > MotionBase.MaxPitch)
                return WithPose(p, GetTip(L("LangResPitch"), targetPos, MotionBase.MinPitch, MotionBase.MaxPitch));
            if (p.Pos2 < MotionBase.MinYaw || p.Pos2 > MotionBase.MaxYaw)
                return WithPose(p, GetTip(L("LangResYaw"), targetPos, MotionBase.MinYaw, MotionBase.MaxYaw));
            if (p.Pos3 < MotionBase.MinSurge || p.Pos3 > MotionBase.MaxSurge)
                return WithPose(p, GetTip(L("LangResSurge"), targetPos, MotionBase.MinSurge, MotionBase.MaxSurge));
            if (p.Pos4 < MotionBase.MinSway || p.Pos4 > MotionBase.MaxSway)
                return WithPose(p, GetTip(L("LangResSway"), targetPos, MotionBase.MinSway, MotionBase.MaxSway));
            if (p.Pos5 < MotionBase.MinHeave || p.Pos5 > MotionBase.MaxHeave)
                return WithPose(p, GetTip(L("LangResHeave"), targetPos, MotionBase.MinHeave, MotionBase.MaxHeave));

            // Speeds must lie in [0, MaxAngVel] for the three rotational axes; GetTip fills the
            // template's {1} with the axis label, {0} with the value label, and {2}/{3} with
            // invariant-culture bounds.
            if (p.Vel0 < 0 || p.Vel0 > MotionBase.MaxAngVel) return WithPose(p, GetTip(L("LangResRoll"), vel, 0.0f, MotionBase.MaxAngVel));
            if (p.Vel1 < 0 || p.Vel1 > MotionBase.MaxAngVel) return WithPose(p, GetTip(L("LangResPitch"), vel, 0.0f, MotionBase.MaxAngVel));
            if (p.Vel2 < 0 || p.Vel2 > MotionBase.MaxAngVel) return WithPose(p, GetTip(L("LangResYaw"), vel, 0.0f, MotionBase.MaxAngVel));

            // Translational speeds use the same rule against MaxLinearVel.
            if (p.Vel3 < 0 || p.Vel3 > MotionBase.MaxLinearVel) return WithPose(p, GetTip(L("LangResSurge"), vel, 0.0f, MotionBase.MaxLinearVel));
            if (p.Vel4 < 0 || p.Vel4 > MotionBase.MaxLinearVel) return WithPose(p, GetTip(L("LangResSway"), vel, 0.0f, MotionBase.MaxLinearVel));
            if (p.Vel5 < 0 || p.Vel5 > MotionBase.MaxLinearVel) return WithPose(p, GetTip(L("LangResHeave"), vel, 0.0f, MotionBase.MaxLinearVel));
        }
        // An empty result is what StartAsync treats as passing.
        return string.Empty;
    }

    /// <summary>在校验提示前标出是哪一项姿态未通过。</summary>
    private static string WithPose(PoseItem pose, string tip) =>
        "[" + pose.Name + "] " + tip;

    /// <summary>按 LangResValueRangeTip 模板生成范围提示。</summary>
    private static string GetTip(string propertyName, string valueName, float minValue, float maxValue) =>
        L("LangResValueRangeTip").Replace("{1}", propertyName)
            .Replace("{0}", valueName)
            .Replace("{2}", minValue.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Replace("{3}", maxValue.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>用 "操作无效" 标题弹参数非法提示。</summary>
    private static void ShowInvalidOperation(string message)
    {
        // Builds a dialog with a single default OK button whose action closes this same instance
        // through MessageBoxManager.Default.
        var vm = new MessageBoxViewModel();
        vm.Title = L("LangResInvalidOperation");
        vm.Message = message;
        vm.ButtonBehaviors.Add(new ButtonBehavior()
        {
            ButtonContent = L("LangResOK"),
            IsDefault = true,
            ClickAction = () => MessageBoxManager.Default.CloseMessageBox(vm),
        });
        MessageBoxManager.Default.ShowMessageBox(vm);
    }
}
