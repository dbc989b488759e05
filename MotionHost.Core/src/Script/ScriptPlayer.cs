/*
 * Plays a loaded script on the motion base one frame per reply event (M2HReceived), not on its own
 * timer. PlayAsync first runs PrepareAsync, which brings the base into the state the script's mode
 * needs and may convert a pose script to stroke percent. It then builds the frame list, resampled
 * when Speed is not 1, starts a smoother and sets IsPlaying. Each reply while playing sends one
 * smoothed frame, drives the turntable and external IO outputs, then advances Index, or lets an
 * external position source set it. Pause, Stop, a bad base state, a freeze or a foreign last
 * command end playback by clearing IsPlaying; property notifications keep the commands'
 * can-execute state current.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using MotionHost.Core.Enums;
using MotionHost.ExternalIODevice;
using MotionHost.ValteNo.CommonModule;
using Prism.Commands;
using Serilog;

namespace MotionHost.Core.Script;

/// <summary>
/// 脚本播放
/// </summary>
public class ScriptPlayer : ViewModelBase
{
    /// <summary>
    /// 出错时
    /// </summary>
    public event EventHandler<string> OnError;

    private bool _isPlaying;

    /// <summary>
    /// 是否正在播放
    /// </summary>
    public bool IsPlaying
    {
        get => _isPlaying;
        // IsPlaying is the single switch for output: M2HReceived returns at once while it is
        // false, so clearing it is how every stop path halts sending.
        private set
        {
            if (_isPlaying == value) return;

            _isPlaying = value;

            OnPropertyChanged(nameof(CanSeek));
            OnPropertyChanged(nameof(CanChangeSpeed));
            OnPropertyChanged(nameof(ResetSpeedCommand));
            OnPropertyChanged(nameof(CanPlay));
            OnPropertyChanged(nameof(PlayCommand));
            OnPropertyChanged(nameof(PauseCommand));
            OnPropertyChanged(nameof(StopCommand));
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// 脚本长度
    /// </summary>
    public int Length => Script?.Length ?? 0;

    private Script _script;

    /// <summary>
    /// 当前脚本
    /// </summary>
    public Script Script
    {
        get => _script;
        private set
        {
            // PrepareAsync can replace Script with a converted clone, which goes through here and
            // refreshes Length, the time strings and the commands.
            if (Equals(_script, value)) return;
            _script = value;

            OnPropertyChanged(nameof(Length));
            OnPropertyChanged(nameof(RemainingTime));
            OnPropertyChanged(nameof(LengthTime));
            OnPropertyChanged(nameof(ScaledLength));
            OnPropertyChanged(nameof(CanChangeSpeed));
            OnPropertyChanged(nameof(ResetSpeedCommand));
            OnPropertyChanged(nameof(CanPlay));
            OnPropertyChanged(nameof(PlayCommand));
            OnPropertyChanged(nameof(PauseCommand));
            OnPropertyChanged(nameof(StopCommand));
            OnPropertyChanged();
        }
    }

    private int _index;

    /// <summary>
    /// 当前位置
    /// </summary>
    public int Index
    {
        get => _index;
        // Public so it can be set when seeking; during playback it indexes ScriptItems, which
        // holds ScaledLength frames.
        set
        {
            if (_index == value) return;
            _index = value;
            OnPropertyChanged(nameof(CanChangeSpeed));
            OnPropertyChanged(nameof(ResetSpeedCommand));
            OnPropertyChanged(nameof(Time));
            OnPropertyChanged(nameof(RemainingTime));
            OnPropertyChanged(nameof(StopCommand));
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// 电动缸
    /// </summary>
    public MotionBase MotionBase { get; }

    /// <summary>
    /// 转台
    /// </summary>
    public TurntableClient TurntableClient => TurntableClient.Default;

    /// <summary>
    /// 外部IO
    /// </summary>
    public ExternalIOClient ExternalIOClient { get; } = ExternalIOClient.Default;

    private float _speed = 1f;

    /// <summary>
    /// Pause is invoked when the base raises MotionOutputMustStop, and the base's status changes
    /// and replies drive the handlers below.
    /// </summary>
    public ScriptPlayer(MotionBase motionBase, IPlaybackPositionSource positionSource = null)
    {
        this.MotionBase = motionBase;
        this.MotionBase.PropertyChanged += MotionBase_PropertyChanged;
        this.MotionBase.M2HReceived += MotionBase_M2HReceived;
        this.MotionBase.MotionOutputMustStop += (_, _) =>
        {
            Pause();
        };
        PositionSource = positionSource;
        if (PositionSource != null)
        {
            // Only IsActive changes matter here, because they switch between internal advance and
            // external position and decide whether seeking and speed changes are allowed.
            PositionSource.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(IPlaybackPositionSource.IsActive))
                {
                    OnPropertyChanged(nameof(IsExternallyDriven));
                    OnPropertyChanged(nameof(CanChangeSpeed));
                    OnPropertyChanged(nameof(CanSeek));
                }
            };
        }
    }

    /// <summary>
    /// 可选的播放位置来源：每个周期
    /// （与 M2H 回包回调同频）由它取当前进度（秒），换算为目标位置 Index 再输出。
    /// 为 null/其 IsActive 为 false 时走内部定时 Index 推进。
    /// </summary>
    public IPlaybackPositionSource PositionSource { get; }

    /// <summary>
    /// 当前是否由外部进度源接管位置（此时不再按 Speed 定频推进）。
    /// </summary>
    public bool IsExternallyDriven => PositionSource is { IsActive: true };

    /// <summary>
    /// 可拖拽定位（定位后继续播放）；外部进度接管播放时不可拖（位置被外部覆盖）。
    /// </summary>
    public bool CanSeek => !IsPlaying && !IsPreparing && !IsExternallyDriven;

    /// <summary>
    /// 播放倍速
    /// </summary>
    public float Speed
    {
        get => _speed;
        set
        {
            if (_speed == value) return;
            _speed = value;
            OnPropertyChanged(nameof(ScaledLength));
            OnPropertyChanged(nameof(Time));
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// 播放长度
    /// </summary>
    public int ScaledLength => (int)((float?)Script?.Length / Speed ?? 0);

    /// <summary>
    /// 是否可以调整播放速度
    /// </summary>
    public bool CanChangeSpeed => Script != null && !IsPlaying && Index == 0 && !IsExternallyDriven;

    /// <summary>
    /// Built on first access; CanChangeSpeed requires a script, no playback, Index at 0 and no
    /// external driver.
    /// </summary>
    private DelegateCommand _resetSpeedCommand;

    /// <summary>
    /// 恢复默认速度
    /// </summary>
    public DelegateCommand ResetSpeedCommand => _resetSpeedCommand ??=
        new DelegateCommand(ResetSpeed, () => CanChangeSpeed)
            .ObservesProperty(() => CanChangeSpeed);

    private void ResetSpeed() => Speed = 1;

    /// <summary>
    /// 当前时间
    /// </summary>
    public string Time => TimeSpan.FromMilliseconds(Index * PacketIntervalMs * Speed).ToString(@"hh\:mm\:ss\.fff");

    /// <summary>
    /// 剩余时间
    /// </summary>
    public string RemainingTime => TimeSpan.FromMilliseconds(((Length - Index * Speed) * PacketIntervalMs)).ToString(@"hh\:mm\:ss\.fff");

    /// <summary>
    /// 播放时间
    /// </summary>
    public string LengthTime => TimeSpan.FromMilliseconds((Length * PacketIntervalMs)).ToString(@"hh\:mm\:ss\.fff");

    /// <summary>
    /// One frame stands for 10 ms in the time displays; e.g. Index 150 at Speed 2 shows 150 * 10 *
    /// 2 = 3000 ms, and with Length 1000 the remaining time is (1000 - 300) * 10 = 7000 ms.
    /// </summary>
    private const int PacketIntervalMs = 10;

    private const float TurntableRampDegPerSec = 20f;

    private bool _loop;

    /// <summary>
    /// 循环播放
    /// </summary>
    public bool Loop
    {
        get => _loop;
        // Enabling runs CheckCanLoop and, on failure, raises OnError with its reason and leaves
        // Loop unchanged; disabling is never checked.
        set
        {
            if (_loop == value) return;
            if (value)
            {
                var (canLoop, reason) = CheckCanLoop();
                if (!canLoop)
                {
                    OnError?.Invoke(this, reason);
                    return;
                }
            }
            _loop = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// 检查它是否可以循环
    /// </summary>
    public (bool canLoop, string reason) CheckCanLoop()
    {
        // No script or fewer than two items refuses with an empty reason, so the Loop setter still
        // raises OnError, carrying an empty string.
        if (Script == null) return (false, string.Empty);
        if (Script.Length < 2) return (false, string.Empty);

        var start = Script.Items[0];
        var end = Script.Items.Last();
        // Only the turntable angles of the first and last item are compared, not the pose values;
        // start 10 and end 14 differ by 4, which is over 3, so looping is refused.
        if (Math.Abs(start.Turntable - end.Turntable) > 3.0f)
        {
            // The reason is null when no resource getter is set or the resource is not a string.
            var reason = ResourcesProvider.GetResource?.Invoke("LangResExcessiveDifferenceBetweenStartAndEndValues") as string;
            return (false, reason);
        }
        return (canLoop: true, string.Empty);
    }

    /// <summary>
    /// 打开一个脚本
    /// </summary>
    public void OpenScript(Script script)
    {
        //打开一个新的脚本时复位，开始状态
        Index = 0;

        // If Loop was on and the new script cannot loop, the next lines switch it off through the
        // setter's disable path, which raises no OnError.
        Script = script;

        if (Loop)
        {
            var (canLoop, _) = CheckCanLoop();
            Loop = canLoop;
        }
    }

    /// <summary>
    /// 关闭当前播放的脚本
    /// </summary>
    public void CloseCurrentScript()
    {
        // IsPlaying is cleared before Script becomes null, so replies arriving in between are
        // ignored by the first check in M2HReceived.
        IsPlaying = false;
        Script = null;
        Index = 0;
    }

    /// <summary>
    /// Besides the player's own state, it observes the base's connection, self-check, status word
    /// and freeze flag, so CanPlay is re-evaluated when any of them changes.
    /// </summary>
    private AsyncDelegateCommand _playCommand;

    /// <summary>
    /// 播放
    /// </summary>
    public AsyncDelegateCommand PlayCommand => _playCommand ??=
        new AsyncDelegateCommand(PlayAsync, () => CanPlay)
            .ObservesProperty(() => IsPlaying)
            .ObservesProperty(() => IsPreparing)
            .ObservesProperty(() => Script)
            .ObservesProperty(() => MotionBase.IsConnected)
            .ObservesProperty(() => MotionBase.IsSelfChecking)
            .ObservesProperty(() => MotionBase.StatusWord)
            .ObservesProperty(() => MotionBase.IsFrozen);

    /// <summary>
    /// 能否播放
    /// </summary>
    public bool CanPlay
    {
        get
        {
            if (IsPlaying) return false;
            if (IsPreparing) return false;
            // The base must be connected, not self-checking, not frozen and not in fault, and the
            // script must have at least one item.
            if (MotionBase is not { IsConnected: true, IsSelfChecking: false, IsFrozen: false }) return false;
            if (MotionBase.StatusWord == eState.STATE_Fault) return false;
            return Script != null && Script.Length > 0;
        }
    }

    /// <summary>
    /// 播放一个脚本
    /// </summary>
    public async Task PlayAsync()
    {
        Log.Information("[ScriptPlayer] PlayAsync");
        // Repeats CanPlay's player-side checks but not the base checks; PrepareAsync throws when
        // the base is disconnected, and that exception leaves PlayAsync.
        if (Script != null && Script.Length > 0 && !IsPlaying && !IsPreparing)
        {
            //播放到结尾时回到开头
            if (Index == ScaledLength - 1) Index = 0;
            //正常播放前（准备运动）
            Log.Information("[ScriptPlayer] PrepareAsync (index={Index})", Index);
            // A run that stopped on the last frame restarts from 0 because of the previous line; a
            // paused run resumes at its Index.
            if (await PrepareAsync() is false)
            {
                Log.Information("[ScriptPlayer] Prepare not completed, abort play");
                return;
            }

            // Built after preparation because PrepareAsync may have swapped Script for its
            // stroke-percent version, and the frames must come from that one.
            ScriptItems = BuildScriptItems();
            if (ScriptItems.Count == 0) return;

            // The smoother must exist before IsPlaying turns true, since M2HReceived returns early
            // while _smoother is null.
            StartSmoother();

            _commandId = 0;
            Log.Information("[ScriptPlayer] IsPlaying = true");
            IsPlaying = true;
        }
    }

    private bool _isPreparing;

    /// <summary>
    /// 是否正在准备运动（上抬、进入跟随等）
    /// </summary>
    public bool IsPreparing
    {
        // While true, CanPlay and CanSeek are false, so a second play cannot start during the
        // awaits inside PrepareAsync.
        private set
        {
            if (_isPreparing == value) return;
            _isPreparing = value;
            OnPropertyChanged(nameof(CanSeek));
            OnPropertyChanged(nameof(CanPlay));
            OnPropertyChanged(nameof(PlayCommand));
            OnPropertyChanged();
        }
        get => _isPreparing;
    }
    
    /// <summary>
    /// 准备运动 
    /// </summary>
    /// <returns>准备是否正常结束</returns>
    public async Task<bool> PrepareAsync()
    {
        if (Script == null) throw new NullReferenceException("Script is null, can not prepare.");
        if (!MotionBase.IsConnected) throw new NullReferenceException("MotionBase is not connected, can not prepare.");
        //准备中
        IsPreparing = true;
        try
        {
            // A pose script on a base in follow-up is converted to stroke percent, after which the
            // stroke-percent block below also runs on it. Otherwise the base is raised unless it
            // already runs with sub-state Unknown or DOF: a Neutral base gets RunAndWait only,
            // while a Running base with another sub-state goes neutral first and then runs.
            if (Script.MotionMode == MotionModes.Pose)
            {
                //跟随运动的情况下就执行一个逆解
                if (MotionBase.StatusWord == eState.STATE_ActuatorFollowUp)
                {
                    Script = ScriptConverter.PoseToStrokePercent(MotionBase, Script);
                }
                else if (MotionBase.StatusWord != eState.STATE_Running || MotionBase.MotionState is not (eSubState.Unknown or eSubState.DOF))
                {
                    // 非运动态，或运动态但子状态不是 DOF 时需要上抬；
                    // 运动态下先回中位复位子状态，再上抬。
                    if (MotionBase.StatusWord == eState.STATE_Running)
                    {
                        Log.Information(
                            "[ScriptPlayer] Running but sub-state is {SubState}, " +
                            "go neutral first to reset it before DOF ramp",
                            MotionBase.MotionState);
                        await MotionBase.NeutralAndWait();
                    }
                    await MotionBase.RunAndWait();
                }
            }
            // A base not in follow-up descends and then enters follow-up; a base already in
            // follow-up is redone the same way only when its sub-state is ACTUATOR_SINE.
            if (Script.MotionMode == MotionModes.StrokePercent)
            {
                if (MotionBase.StatusWord != eState.STATE_ActuatorFollowUp)
                {
                    //非跟随状态，先收缸，然后跟随运动
                    await MotionBase.DescendAndWait();
                    await MotionBase.FollowUpAndWait();
                }
                else if (MotionBase.MotionState == eSubState.ACTUATOR_SINE)
                {
                    // 已是跟随态但子状态为 ACTUATOR_SINE，需收缸后重新跟随以复位子状态。
                    Log.Information(
                        "[ScriptPlayer] Follow-up but sub-state is ACTUATOR_SINE, " +
                        "re-enter follow-up (descend first) to reset it before stroke ramp");
                    await MotionBase.DescendAndWait();
                    await MotionBase.FollowUpAndWait();
                }
            }
            return true;
        }
        finally
        {
            // IsPreparing is cleared even when a wait throws, so the play command becomes
            // available again.
            IsPreparing = false;
        }
    }

    /// <summary>
    /// 将当前脚本插值或倍速得到当前脚本播放的数据
    /// </summary>
    private List<ScriptItem> BuildScriptItems()
    {
        if (Script == null) return [];
        // At a speed within 0.001 of 1, the script's own item list is returned, not a copy, and
        // played directly.
        if (Math.Abs(Speed - 1.0f) <= 0.001) return Script.Items;

        // ScaledLength is (int)(Length / Speed), so 1000 items give 500 frames at Speed 2 and 2000
        // at Speed 0.5; each pose axis and the turntable angle are resampled to that count by
        // Hermite.Interpolation.
        var scriptItems = new List<ScriptItem>(ScaledLength);
        //插值
        var x = Script.Items.Select(v => v.Values[0]).ToArray();
        var y = Script.Items.Select(v => v.Values[1]).ToArray();
        var z = Script.Items.Select(v => v.Values[2]).ToArray();
        var rx = Script.Items.Select(v => v.Values[3]).ToArray();
        var ry = Script.Items.Select(v => v.Values[4]).ToArray();
        var rz = Script.Items.Select(v => v.Values[5]).ToArray();
        var nead = Script.Items.Select(v => v.Turntable).ToArray();
        
        var betweenX = Hermite.Interpolation(x, ScaledLength);
        var betweenY = Hermite.Interpolation(y, ScaledLength);
        var betweenZ = Hermite.Interpolation(z, ScaledLength);
        var betweenRx = Hermite.Interpolation(rx, ScaledLength);
        var betweenRy = Hermite.Interpolation(ry, ScaledLength);
        var betweenRz = Hermite.Interpolation(rz, ScaledLength);
        var betweenNead = Hermite.Interpolation(nead, ScaledLength);
        for (var i = 0; i < ScaledLength; i++)
        {
            var scriptItem = new ScriptItem
            {
                Values = new[]
                {
                    betweenX[i],
                    betweenY[i],
                    betweenZ[i],
                    betweenRx[i],
                    betweenRy[i],
                    betweenRz[i]
                },
                Turntable = betweenNead[i]
            };
            scriptItems.Add(scriptItem);
        }
        //其它的数据
        for (var i = 0; i < Script.Items.Count; i++)
        {
            var scriptItem = Script.Items[i];
            // IO outputs are not interpolated: each non-null Y of source item i lands on frame
            // (int)(i / Speed), capped at the last frame. At Speed 2, items 6 and 7 both map to
            // frame 3, and the later one overwrites per channel. Frames without an event keep the
            // four nulls of a new ScriptItem.
            var turntStartIndex = (int)(i / Speed);
            if (turntStartIndex >= ScaledLength) turntStartIndex = ScaledLength - 1;
            for (var j = 0; j < 4; j++)
            {
                if (scriptItem.Y[j] != null)
                {
                    scriptItems[turntStartIndex].Y[j] = scriptItem.Y[j];
                }
            }
        }
        return scriptItems;
    }

    /// <summary>
    /// 播放开始时启动预平滑器（跟随播放或姿态播放），并让转台从当前角度软起步。
    /// </summary>
    private void StartSmoother()
    {
        // The smoother kind follows the script mode, and PlaybackAccelerationSeconds is passed to
        // it; its starting Position is logged as the seed. The turntable ramp starts from the
        // turntable's current angle.
        bool strokePercent = Script?.MotionMode == MotionModes.StrokePercent;
        _smoother = strokePercent
            ? PoseSmoother.StartStrokePercent(MotionBase, PlaybackAccelerationSeconds)
            : PoseSmoother.StartPose(MotionBase, PlaybackAccelerationSeconds);

        // 转台从当前角度软起步
        _turntableCommand = (float)TurntableClient.Angle;
        _turntableSoftStart = true;

        Log.Information("[ScriptPlayer] Smoother started ({Kind}), acc ramp {Acc}s, seed=[{Seed}]",
            strokePercent ? "follow-up" : "pose", PlaybackAccelerationSeconds,
            string.Join(", ", _smoother.Position.Select(v => v.ToString("f2", CultureInfo.InvariantCulture))));
    }

    private DelegateCommand _pauseCommand;

    /// <summary>
    /// 暂停
    /// </summary>
    public DelegateCommand PauseCommand => _pauseCommand ??=
        new DelegateCommand(Pause, () =>
        {
            // Enabled only while playing, with the base connected, not self-checking, not frozen
            // and not in fault.
            if (!IsPlaying) return false;
            if (MotionBase is not { IsConnected: true, IsSelfChecking: false, IsFrozen: false }) return false;
            if (MotionBase.StatusWord == eState.STATE_Fault) return false;
            return Script != null;
        })
            .ObservesProperty(() => IsPlaying)
            .ObservesProperty(() => Script)
            .ObservesProperty(() => MotionBase.IsConnected)
            .ObservesProperty(() => MotionBase.IsSelfChecking)
            .ObservesProperty(() => MotionBase.StatusWord)
            .ObservesProperty(() => MotionBase.IsFrozen);

    /// <summary>
    /// 暂停
    /// </summary>
    public void Pause()
    {
        // Only IsPlaying is cleared; Index is kept so the next PlayAsync resumes there, with a new
        // smoother.
        if (IsPlaying)
        {
            IsPlaying = false;
            //暂停只是停止播放
        }
    }

    private DelegateCommand _stopCommand;

    /// <summary>
    /// 结束（停止）
    /// </summary>
    public DelegateCommand StopCommand => _stopCommand ??=
        new DelegateCommand(Stop, () =>
        {
            // Stop is offered only after playback has moved past frame 0.
            if (Index <= 0) return false;
            if (MotionBase is not { IsConnected: true, IsSelfChecking: false, IsFrozen: false }) return false;
            if (MotionBase.StatusWord == eState.STATE_Fault) return false;
            return Script != null;
        })
            .ObservesProperty(() => Index)
            .ObservesProperty(() => Script)
            .ObservesProperty(() => MotionBase.IsConnected)
            .ObservesProperty(() => MotionBase.IsSelfChecking)
            .ObservesProperty(() => MotionBase.StatusWord)
            .ObservesProperty(() => MotionBase.IsFrozen);

    /// <summary>
    /// 停止，时间回到初始处
    /// </summary>
    private void Stop()
    {
        if (IsPlaying)
        {
            IsPlaying = false;
        }
        // Index returns to 0 whether or not playback was running.
        Index = 0;
    }

    /// <summary>
    /// 电动缸状态改变了
    /// </summary>
    private void MotionBase_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // While playing, any base property change pauses playback unless the base is connected and
        // in Running, ActuatorFollowUp, Neutral or Origin.
        if (IsPlaying)
        {
            //如果断开连接或者停止了，那么播放也得暂停
            if (MotionBase is not { IsConnected: true, StatusWord: eState.STATE_Running or eState.STATE_ActuatorFollowUp or eState.STATE_Neutral or eState.STATE_Origin })
            {
                Pause();
            }
        }
    }

    /// <summary>
    /// Holds the id returned by the last Move or FollowUp; each reply checks it with
    /// IsLastCommandMine and pauses when something else commanded the base last.
    /// </summary>
    private uint _commandId;

    /// <summary>
    /// Frames for the current run, built in PlayAsync and indexed by Index.
    /// </summary>
    private List<ScriptItem> ScriptItems;

    /// <summary>
    /// 收到电动缸回包后，发送当前帧并推进播放位置
    /// </summary>
    private void MotionBase_M2HReceived(object sender, EventArgs e)
    {
        // Nothing is sent unless playing with a script, frames and a smoother; each accepted reply
        // sends exactly one frame, so the reply rate sets the playback rate.
        if (!IsPlaying || Script == null || ScriptItems == null || _smoother == null) return;

        if (MotionBase.IsFrozen)
        {
            // 被冻结时立刻停止播放
            Pause();
            return;
        }

        if (!MotionBase.IsLastCommandMine(_commandId))
        {
            Log.Information("[ScriptPlayer] LastCommand changed");
            Pause();
            return;
        }

        var values = ScriptItems[Index];
        // Pose frames get the same axis swap as ScriptConverter's IK input (values 0 and 1, and 3
        // and 4, exchanged), are smoothed, and are sent with Move.
        if (Script.MotionMode == MotionModes.Pose)
        {
            // 姿态：调整轴序后平滑再发送
            _rawFrame[0] = values.Values[1];
            _rawFrame[1] = values.Values[0];
            _rawFrame[2] = values.Values[2];
            _rawFrame[3] = values.Values[4];
            _rawFrame[4] = values.Values[3];
            _rawFrame[5] = values.Values[5];
            _smoother.Update(_rawFrame, _smoothed);
            _commandId = MotionBase.Move(_smoothed[0], _smoothed[1], _smoothed[2], _smoothed[3], _smoothed[4], _smoothed[5]);
        }
        else
        {
            // 冲程比例：平滑后跟随
            for (var j = 0; j < 6; j++)
            {
                // Stroke-percent frames are passed in script order, smoothed, and sent with
                // FollowUp.
                _rawFrame[j] = values.Values[j];
            }
            _smoother.Update(_rawFrame, _smoothed);
            _commandId = MotionBase.FollowUp(_smoothed[0], _smoothed[1], _smoothed[2], _smoothed[3], _smoothed[4], _smoothed[5]);
        }

        //电动转台指令：脚本点 → 软起步（从当前角度按约 20°/s 逼近脚本角度）→ 发送
        if (TurntableClient is { IsEnable: true, IsConnected: true })
        {
            // The turntable is commanded only when it is enabled and connected; the ramp state
            // stays as it was in frames where it is not.
            float turntableTarget = values.Turntable;
            if (_turntableSoftStart)
            {
                // About 0.2° per 10 ms frame, roughly 20°/s: from 0 toward 1 it sends about 0.2,
                // 0.4, 0.6, 0.8 and then snaps to 1. Once it is within one step, soft start ends
                // and script angles are sent directly.
                const float maxStep = 0.19999999f;   // 每拍（10ms）的最大步进
                float diff = turntableTarget - _turntableCommand;
                if (MathF.Abs(diff) <= maxStep) { _turntableCommand = turntableTarget; _turntableSoftStart = false; }
                else _turntableCommand += MathF.Sign(diff) * maxStep;
                turntableTarget = _turntableCommand;
            }
            TurntableClient.SendValue(turntableTarget);
        }

        //处理I/O设备信号
        var extIo = ExternalIOClient;
        // For each channel with a non-null Y the event is logged, and the output is switched only
        // if its current state differs; a null leaves that channel as it is.
        if (extIo is { IsEnable: true, IsConnected: true })
        {
            //通道1
            if (values.Y[0] != null)
            {
                Log.Information("Trigger signal time:{Time} switch:{Ch} state:{State}", Index, 1, values.Y[0]);
                if (ExternalIOClient.Y1 != values.Y[0])
                {
                    ExternalIOClient.SwitchY(0, values.Y[0].Value);
                }
            }
            //通道2
            if (values.Y[1] != null)
            {
                Log.Information("Trigger signal time:{Time} switch:{Ch} state:{State}", Index, 2, values.Y[1]);
                if (ExternalIOClient.Y2 != values.Y[1])
                {
                    ExternalIOClient.SwitchY(1, values.Y[1].Value);
                }
            }
            //通道3
            if (values.Y[2] != null)
            {
                Log.Information("Trigger signal time:{Time} switch:{Ch} state:{State}", Index, 3, values.Y[2]);
                if (ExternalIOClient.Y3 != values.Y[2])
                {
                    ExternalIOClient.SwitchY(2, values.Y[2].Value);
                }
            }
            //通道4
            if (values.Y[3] != null)
            {
                Log.Information("Trigger signal time:{Time} switch:{Ch} state:{State}", Index, 4, values.Y[3]);
                if (ExternalIOClient.Y4 != values.Y[3])
                {
                    ExternalIOClient.SwitchY(3, values.Y[3].Value);
                }
            }
        }

        // 外部进度接管：按外部进度秒数 × 100Hz 换算目标 Index；未接管时按 Index++ 定频推进。
        var posSource = PositionSource;
        // The external source's seconds times 100 gives the frame, clamped to 0…ScaledLength-1;
        // e.g. 2.346 s gives 234.6, rounded to 235. In this branch playback never loops or stops
        // at the end on its own.
        if (posSource is { IsActive: true })
        {
            const double samplingRateHz = 100.0;
            int target = (int)Math.Round(PositionSource.GetTargetSeconds() * samplingRateHz);
            if (target < 0) target = 0;
            if (target > ScaledLength - 1) target = ScaledLength - 1;
            // An unchanged target skips the Index setter, so no property notifications are raised.
            if (target == Index)
                return;
            Index = target;
            return;
        }

        // Internal advance of one frame per reply; on the last frame Loop jumps back to 0,
        // otherwise playback stops with Index left on the last frame, which PlayAsync later resets
        // to 0.
        if (Index < ScaledLength - 1)
        {
            Index++;
        }
        else if (Index >= ScaledLength - 1)
        {
            if (Loop)
            {
                // 循环播放：回到开头重新开始
                Index = 0;
            }
            else
            {
                IsPlaying = false;
            }
        }
    }

    // ====== 每拍平滑用的预分配缓冲 ======
    private readonly float[] _rawFrame = new float[6];    // 脚本取出的 6 维原始指令
    /// <summary>
    /// Preallocated and reused on every reply; Update writes into _smoothed, and Move or FollowUp
    /// reads from it.
    /// </summary>
    private readonly float[] _smoothed = new float[6];    // Update 输出（Move/FollowUp 复用）
    /// <summary>
    /// Replaced with a new instance by StartSmoother on each play.
    /// </summary>
    private PoseSmoother _smoother;                       // 播放开始时构造

    // 预平滑器的爬坡时长（秒）
    private const float PlaybackAccelerationSeconds = 5f;


    // ====== 转台：软起步 + 限速 ======
    private float _turntableCommand;
    /// <summary>
    /// Set by StartSmoother and cleared once the turntable command reaches the script angle.
    /// </summary>
    private bool _turntableSoftStart;

}
