/*
 * Plays a loaded motion script one frame per M2H message from MotionBase, driving the platform
 * and, when selected, a turntable and four external IO switches. PlayAsync records which channels
 * this run drives, acquires hardware occupancy, brings the platform into the script's motion state
 * through PrepareAsync, builds the speed-scaled frame list with BuildScriptItems, starts the
 * smoother and only then sets IsPlaying. MotionBase_M2HReceived then sends the current frame and
 * advances Index under _advanceLock. Pause, Stop, platform state changes and loss of command
 * ownership end playback, and clearing IsPlaying releases occupancy. The property setters raise
 * notifications for every derived flag so that bound commands and the play-blocked reason refresh.
 */
using Prism.Commands;
using Serilog;
using MotionHost.Core;
using MotionHost.Core.Diagnostics;
using MotionHost.Core.Enums;
using MotionHost.Devices;
using MotionHost.Devices.ExternalIODevice;
using MotionHost.ValteNo.CommonModule;
using System.ComponentModel;
using System.Globalization;

namespace MotionHost.Script;

/// <summary>
/// 脚本播放
/// </summary>
public partial class ScriptPlayer : ViewModelBase
{
    /// <summary>
    /// Backing field, written only through the IsPlaying setter.
    /// </summary>
    bool isPlaying;
    public bool IsPlaying
    {
        get => isPlaying;
        // Dependants are notified before IsPlaying itself. OnIsPlayingChanged releases every
        // occupied resource when the value becomes false, so any path that ends playback (Pause,
        // Stop, end of script, CloseCurrentScript) also frees the hardware.
        private set
        {
            if (isPlaying == value) return;

            isPlaying = value;
            OnPropertyChanged(nameof(CanSeek));
            OnPropertyChanged(nameof(CanChangeChannels));
            OnPropertyChanged(nameof(CanSelectTurntable));
            OnPropertyChanged(nameof(CanSelectExternalIO));
            OnPropertyChanged(nameof(CanChangeSpeed));
            OnPropertyChanged(nameof(ResetSpeedCommand));
            OnPropertyChanged(nameof(CanPlay));
            OnPropertyChanged(nameof(PlayCommand));
            OnPropertyChanged(nameof(PlayBlockedReason));
            OnPropertyChanged(nameof(IsPlayBlocked));
            OnPropertyChanged(nameof(PauseCommand));
            OnPropertyChanged(nameof(StopCommand));
            OnIsPlayingChanged();
            OnPropertyChanged(nameof(IsPlaying));
        }
    }

    /// <summary>
    /// Number of source frames, or 0 when no script is open.
    /// </summary>
    public int Length => Script?.Length ?? 0;

    Script? script;
    public Script? Script
    {
        get => script;
        // A new script changes every length, time and channel-availability value, so all of them
        // are re-announced.
        private set
        {
            if (Equals(script, value)) return;
            script = value;
            OnPropertyChanged(nameof(Length));
            OnPropertyChanged(nameof(RemainingTime));
            OnPropertyChanged(nameof(LengthTime));
            OnPropertyChanged(nameof(HasTurntableData));
            OnPropertyChanged(nameof(CanSelectTurntable));
            OnPropertyChanged(nameof(CanPlay));
            OnPropertyChanged(nameof(PlayCommand));
            OnPropertyChanged(nameof(HasExternalIOData));
            OnPropertyChanged(nameof(CanSelectExternalIO));
            OnPropertyChanged(nameof(ScaledLength));
            OnPropertyChanged(nameof(CanChangeSpeed));
            OnPropertyChanged(nameof(ResetSpeedCommand));
            OnPropertyChanged(nameof(PauseCommand));
            OnPropertyChanged(nameof(StopCommand));
            OnPropertyChanged(nameof(Script));
        }
    }

    int index;
    public int Index
    {
        get => index;
        // Index counts frames of the speed-scaled list (ScaledLength), not source frames. At Speed
        // 2, Index 50 stands for source frame 100. The setter does not check CanSeek; the binding
        // is expected to use that flag.
        set
        {
            if (index == value) return;
            index = value;
            OnPropertyChanged(nameof(CanChangeSpeed));
            OnPropertyChanged(nameof(ResetSpeedCommand));
            OnPropertyChanged(nameof(Time));
            OnPropertyChanged(nameof(RemainingTime));
            OnPropertyChanged(nameof(StopCommand));
            OnPropertyChanged(nameof(Index));
        }
    }

    string? sourceFileName;
    public string? SourceFileName
    {
        get => sourceFileName;
        private set
        {
            if (string.Equals(sourceFileName, value, StringComparison.Ordinal)) return;
            sourceFileName = value;
            OnPropertyChanged(nameof(SourceFileName));
        }
    }

    public MotionBase MotionBase { get; }
    /// <summary>
    /// Re-reads the shared default client on every access, while ExternalIOClient is captured once
    /// at construction.
    /// </summary>
    public TurntableClient TurntableClient { get => TurntableClient.Default; }
    public ExternalIOClient ExternalIOClient { get; } = ExternalIOClient.Default;

    /// <summary>
    /// Carries a localized message for loop-check failures, missing turntable limits, occupancy
    /// conflicts and frames outside the workspace.
    /// </summary>
    public event EventHandler<string>? OnError;

    /// <summary>
    /// _playInFlight is true from the start checks of PlayAsync until its finally block. Pause and
    /// Stop set _cancelRequested while it is true, and PlayAsync checks that flag after each
    /// preparation step.
    /// </summary>
    volatile bool _playInFlight;
    volatile bool _cancelRequested;
    /// <summary>
    /// Id returned by the last Move or FollowUp call. MotionBase.IsLastCommandMine compares against
    /// it on each tick, and it is reset to 0 when playback starts.
    /// </summary>
    uint _commandId;
    /// <summary>
    /// Frame list built by BuildScriptItems at play start and indexed by Index on every tick.
    /// </summary>
    List<ScriptItem>? ScriptItems;

    public ScriptPlayer(MotionBase motionBase, IPlaybackPositionSource? positionSource = null)
    {
        MotionBase = motionBase;
        StartAvailability = new MotionStartAvailability(motionBase, MotionStartTarget.ScriptPlayback);
        MotionBase.PropertyChanged += MotionBase_PropertyChanged;
        MotionBase.M2HReceived += MotionBase_M2HReceived;
        // Output must stop only matters when this run drives the platform; turntable-only or
        // IO-only playback keeps running.
        MotionBase.MotionOutputMustStop += (_, _) =>
        {
            if (_playingPlatform && IsPlaying) Pause();
        };
        TurntableClient.PropertyChanged += DeviceClient_PropertyChanged;
        ExternalIOClient.PropertyChanged += DeviceClient_PropertyChanged;
        _occupancy.Changed += Occupancy_Changed;
        StartAvailability.PropertyChanged += StartAvailability_PropertyChanged;
        ResourcesProvider.LanguageChanged += NotifyPlayBlockedChanged;
        PositionSource = positionSource;
        // Only IsActive changes of the external position source affect speed and seek
        // availability, so other properties are ignored.
        if (PositionSource != null)
        {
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

    /// <summary>外部进度源，激活时由其决定播放到的帧</summary>
    public IPlaybackPositionSource? PositionSource { get; }

    /// <summary>
    /// True only while a source is attached and reports itself active; Index then follows the
    /// source's target time.
    /// </summary>
    public bool IsExternallyDriven => PositionSource?.IsActive == true;

    /// <summary>
    /// Seeking is allowed only while idle and not driven by the external source.
    /// </summary>
    public bool CanSeek => !IsPlaying && !IsPreparing && !IsExternallyDriven;

    #region 通道选择
    /// <summary>
    /// All channels start selected; unavailable ones are filtered out in PlayAsync and CanPlay.
    /// </summary>
    bool _playPlatform = true;
    bool _playTurntable = true;
    bool _playExternalIO = true;

    /// <summary>所属设备的 HardwareOccupancy 实例。每个设备共用 <see cref="HardwareOccupancy.Default"/>；
    /// 测试构造路径可显式传入独立实例。
    /// </summary>
    private HardwareOccupancy _occupancy = HardwareOccupancy.Default;
    /// <summary>播放 Owner 的本地化资源键.</summary>
    readonly string _occupancyNameKey = "LangResFilePlayPane";

    public bool PlayPlatform
    {
        get => _playPlatform;
        set
        {
            if (_playPlatform == value) return;
            // While playing or preparing, an assignment is silently ignored: nothing is stored and
            // no notification is raised, so a bound control snaps back on its next refresh.
            if (CanChangeChannels)
            {
                _playPlatform = value;
                OnPropertyChanged(nameof(IsPlatformSelected));
                OnPropertyChanged(nameof(CanPlay));
                OnPropertyChanged(nameof(PlayCommand));
                OnPropertyChanged(nameof(PlayBlockedReason));
                OnPropertyChanged(nameof(IsPlayBlocked));
                OnPropertyChanged(nameof(PlayPlatform));
                NotifyPlayBlockedChanged();
            }
        }
    }

    public bool PlayTurntable
    {
        get => _playTurntable;
        set
        {
            if (_playTurntable == value) return;
            if (CanChangeChannels)
            {
                _playTurntable = value;
                OnPropertyChanged(nameof(CanPlay));
                OnPropertyChanged(nameof(PlayCommand));
                OnPropertyChanged(nameof(PlayBlockedReason));
                OnPropertyChanged(nameof(IsPlayBlocked));
                OnPropertyChanged(nameof(PlayTurntable));
                // Selecting the turntable adds the start/end turntable check to CheckCanLoop, so
                // an enabled Loop is switched off when the script now fails it.
                if (_playTurntable && Loop && !CheckCanLoop().Item1) Loop = false;
                NotifyPlayBlockedChanged();
            }
        }
    }

    public bool PlayExternalIO
    {
        get => _playExternalIO;
        set
        {
            if (_playExternalIO == value) return;
            if (CanChangeChannels)
            {
                // No play-blocked refresh is needed here because GetPlayBlock never looks at the
                // external IO channel.
                _playExternalIO = value;
                OnPropertyChanged(nameof(CanPlay));
                OnPropertyChanged(nameof(PlayCommand));
                OnPropertyChanged(nameof(PlayExternalIO));
            }
        }
    }

    /// <summary>
    /// 播放会长时间占用外设，只允许在停止态选择播放通道
    /// </summary>
    public bool CanChangeChannels => !IsPlaying && !IsPreparing;

    public bool HasTurntableData => Script?.HasTurntableData ?? false;
    public bool HasExternalIOData => Script?.HasExternalIOData ?? false;
    public bool CanSelectTurntable => CanChangeChannels && HasTurntableData;
    public bool CanSelectExternalIO => CanChangeChannels && HasExternalIOData;
    /// <summary>
    /// Channel selection is shown only when a turntable or external IO client is enabled.
    /// </summary>
    public bool ShowChannelSelection => TurntableClient.IsEnable || ExternalIOClient.IsEnable;
    /// <summary>
    /// Without channel selection the platform is always treated as selected, even when PlayPlatform
    /// is false.
    /// </summary>
    public bool IsPlatformSelected => PlayPlatform || !ShowChannelSelection;
    #endregion

    /// <summary>本次播放是否驱动平台.</summary>
    private bool _playingPlatform;
    /// <summary>
    /// These _playing* flags record at PlayAsync which channels this run really drives. The live
    /// Play* selection may differ and is not consulted during ticks.
    /// </summary>
    private bool _playingTurntable;
    private bool _playingExternalIO;

    /// <summary>所属设备的 HardwareOccupancy 实例，每个设备共用 <see cref="HardwareOccupancy.Default"/>.</summary>
    public HardwareOccupancy Occupancy
    {
        get => _occupancy;
        // The constructor has already subscribed to the default instance, so the subscription is
        // moved to the new instance and the blocked state is re-announced.
        init
        {
            if (ReferenceEquals(_occupancy, value)) return;
            _occupancy.Changed -= Occupancy_Changed;
            _occupancy = value;
            OnPropertyChanged(nameof(PlayBlockedReason));
            OnPropertyChanged(nameof(IsPlayBlocked));
            OnPropertyChanged(nameof(CanPlay));
            OnPropertyChanged(nameof(PlayCommand));
            OnPropertyChanged(nameof(Occupancy));
            _occupancy.Changed += Occupancy_Changed;
        }
    }

    /// <summary>播放 Owner 的本地化资源键。</summary>
    public string OccupancyNameKey
    {
        get => _occupancyNameKey;
        init
        {
            if (string.Equals(_occupancyNameKey, value, StringComparison.Ordinal)) return;
            _occupancyNameKey = value;
            OnPropertyChanged(nameof(OccupancyNameKey));
        }
    }

    /// <summary>
    /// Lists the resources this run needs from the recorded flags; for example, platform plus
    /// external IO gives [Platform, ExternalIO].
    /// </summary>
    private HardwareResource[] PlayingResources()
    {
        var list = new List<HardwareResource>(3);
        if (_playingPlatform) list.Add(HardwareResource.Platform);
        if (_playingTurntable) list.Add(HardwareResource.Turntable);
        if (_playingExternalIO) list.Add(HardwareResource.ExternalIO);
        return [.. list];
    }

    /// <summary>
    /// Runs inside the IsPlaying setter after the value has changed.
    /// </summary>
    private void OnIsPlayingChanged()
    {
        if (!IsPlaying)
        {
            // 停止/暂停后释放全部占用资源
            Occupancy.ReleaseAll(this);
        }
        NotifyPlayBlockedChanged();
    }

    /// <summary>
    /// Enabling or disabling either client changes channel visibility, platform selection and
    /// blocking, so all of them are refreshed.
    /// </summary>
    private void DeviceClient_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(TurntableClient.IsEnable)
            || e.PropertyName == nameof(ExternalIOClient.IsEnable))
        {
            OnPropertyChanged(nameof(ShowChannelSelection));
            OnPropertyChanged(nameof(IsPlatformSelected));
            OnPropertyChanged(nameof(CanPlay));
            NotifyPlayBlockedChanged();
        }
    }

    private void Occupancy_Changed(object? sender, EventArgs e)
    {
        NotifyPlayBlockedChanged();
    }

    private void StartAvailability_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MotionStartAvailability.Reason))
        {
            NotifyPlayBlockedChanged();
        }
    }

    /// <summary>
    /// Shared refresh for every input of GetPlayBlock and CanPlay; it also re-evaluates the
    /// start-position hint.
    /// </summary>
    private void NotifyPlayBlockedChanged()
    {
        OnPropertyChanged(nameof(PlayBlockedReason));
        OnPropertyChanged(nameof(IsPlayBlocked));
        OnPropertyChanged(nameof(CanPlay));
        UpdateWillPlayStartMovePlatform();
    }

    float speed = 1;
    /// <summary>
    /// 播放速度
    /// <para>10ms, 1为正常速度，2为两倍速度</para>
    /// </summary>
    public float Speed
    {
        get => speed;
        set
        {
            if (speed == value) return;
            // ScaledLength is Length / Speed truncated: 1000 frames at Speed 2 give 500, at Speed
            // 0.5 give 2000, and 1001 frames at Speed 2 give 500. Time shows the source position
            // as Index × 10 ms × Speed, so Index 300 at Speed 2 reads 00:00:06.000.
            speed = value;
            OnPropertyChanged(nameof(ScaledLength));
            OnPropertyChanged(nameof(Time));
            OnPropertyChanged(nameof(Speed));
        }
    }

    /// <summary>
    /// 缩放之后的长度 = Script.Length / Speed
    /// </summary>
    public int ScaledLength => (int)(Script?.Length / Speed ?? 0);

    /// <summary>
    /// Speed is changeable only at frame 0, because Index is measured in scaled frames and a new
    /// Speed would change which source frame it stands for.
    /// </summary>
    public bool CanChangeSpeed => Script != null && !IsPlaying && Index == 0
        && !IsExternallyDriven; // 外部进度源驱动时不可调速

    private DelegateCommand? _resetSpeedCommand;
    /// <summary>
    /// ResetSpeed restores normal speed; its availability follows CanChangeSpeed.
    /// </summary>
    public DelegateCommand ResetSpeedCommand => _resetSpeedCommand ??= new DelegateCommand(ResetSpeed, () => CanChangeSpeed).ObservesProperty(() => CanChangeSpeed);
    private void ResetSpeed() => Speed = 1;

    /// <summary>
    /// 播放到的时间，格式为 hh:mm:ss.fff
    /// </summary>
    public string Time => TimeSpan.FromMilliseconds(Index * PacketIntervalMs * Speed).ToString(@"hh\:mm\:ss\.fff");

    /// <summary>
    /// 剩余播放时间，格式为 hh:mm:ss.fff
    /// </summary>
    public string RemainingTime => TimeSpan.FromMilliseconds((Length - Index * Speed) * PacketIntervalMs).ToString(@"hh\:mm\:ss\.fff");

    /// <summary>
    /// 脚本播放的总时间，格式为 hh:mm:ss.fff
    /// </summary>
    public string LengthTime => TimeSpan.FromMilliseconds(Length * PacketIntervalMs).ToString(@"hh\:mm\:ss\.fff");

    /// <summary>
    /// Backing field for Loop; only the setter's check guards switching it on.
    /// </summary>
    bool _loop;
    public bool Loop
    {
        get => _loop;
        set
        {
            if (_loop == value) return;
            // Switching Loop on runs CheckCanLoop; on failure the message goes to OnError and Loop
            // stays off. Switching it off is never checked.
            if (value)
            {
                var check = CheckCanLoop();
                if (!check.Item1)
                {
                    OnError?.Invoke(this, check.Item2);
                    return;
                }
            }
            _loop = value;
            OnPropertyChanged(nameof(Loop));
        }
    }

    /// <summary>
    /// Returns whether the script can wrap from its last frame to its first; the string is a
    /// message to show, or empty.
    /// </summary>
    public (bool, string?) CheckCanLoop()
    {
        if (Script == null) return (false, string.Empty);
        // A script with fewer than two frames, or no script, cannot loop, and an empty message is
        // returned.
        if (Script.Length < 2) return (false, string.Empty);
        var start = Script.Items[0];
        var last = Script.Items.Last();
        // Only the turntable column is compared, and only when the turntable is selected. For
        // example, start 10 and end 14 differ by 4 > 3 and fail; platform axes are not compared.
        if (PlayTurntable)
        {
            if (Math.Abs(start.Turntable - last.Turntable) > 3)
            {
                var info = ResourcesProvider.GetResource?.Invoke("LangResExcessiveDifferenceBetweenStartAndEndValues") as string;
                return (false, info);
            }
        }

        return (true, string.Empty);
    }

    /// <summary>
    /// Index is reset before the script is assigned, so derived times are computed for the new
    /// script at frame 0.
    /// </summary>
    public void OpenScript(Script script, string? sourceFileName = null)
    {
        Index = 0;
        Script = script;
        SourceFileName = sourceFileName;
        // Loop is re-checked against the new script. Assigning false skips the check, so a failing
        // script clears Loop without raising OnError.
        if (Loop) Loop = CheckCanLoop().Item1;
    }
    /// <summary>
    /// Clearing IsPlaying first releases occupancy before the script is dropped.
    /// </summary>
    public void CloseCurrentScript()
    {
        IsPlaying = false;
        Script = null;
        Index = 0;
        SourceFileName = null;
    }

    private AsyncDelegateCommand? _playCommand;
    /// <summary>
    /// 播放命令 播放指令
    /// </summary>
    public AsyncDelegateCommand PlayCommand => _playCommand ??= new AsyncDelegateCommand(PlayAsync, () => CanPlay)
        .ObservesProperty(() => IsPlaying)
        .ObservesProperty(() => IsPreparing)
        .ObservesProperty(() => Script)
        .ObservesProperty(() => MotionBase.IsConnected)
        .ObservesProperty(() => MotionBase.IsSelfChecking)
        .ObservesProperty(() => MotionBase.StatusWord)
        .ObservesProperty(() => MotionBase.IsFrozen)
        .ObservesProperty(() => StartAvailability.IsAvailable)
        .ObservesProperty(() => IsPlayBlocked)
        .ObservesProperty(() => IsPlatformSelected)
        .ObservesProperty(() => ShowChannelSelection)
        .ObservesProperty(() => PlayTurntable)
        .ObservesProperty(() => PlayExternalIO)
    ;

    public MotionStartAvailability StartAvailability { get; }

    /// <summary>
    /// 是否可以播放
    /// </summary>
    public bool CanPlay
    {
        // The checks run in order: not playing or preparing, MotionBase connected and neither
        // self-checking nor frozen, no fault reset when the platform is selected, not blocked, and
        // at least one usable channel.
        get
        {
            if (IsPlaying) return false;
            if (IsPreparing) return false;
            if (MotionBase is not { IsConnected: true, IsSelfChecking: false, IsFrozen: false }) return false;
            if (IsPlatformSelected && MotionBase.StatusWord == eState.STATE_FaultResetting) return false;
            if (IsPlayBlocked) return false;
            // Without the platform, at least one other channel must be selected, have data in the
            // script, and have its client enabled.
            if (!IsPlatformSelected && !((PlayTurntable && HasTurntableData && TurntableClient.IsEnable) || (PlayExternalIO && HasExternalIOData && ExternalIOClient.IsEnable)))
                return false;
            if (Script == null) return false;
            // A script with zero frames cannot be played.
            return Script.Length > 0;
        }
    }

    /// <summary>阻止<b>开始播放</b>的原因(本地化后)；null 表示未被阻止——
    /// 播放中返回 null(播放中不阻止开始).使用 <see cref="HardwareOccupancy.FormatConflict"/> 生成占用语言。</summary>
    public string? PlayBlockedReason
    {
        get
        {
            // The owner key is non-null when the block is Occupied, because IsOccupiedByOther has
            // just reported an owner.
            var block = GetPlayBlock(out var conflict, out var owner);
            return block switch
            {
                PlayBlock.PlatformState => StartAvailability.Reason,
                PlayBlock.Occupied => HardwareOccupancy.FormatConflict(conflict, owner!),
                _ => null,
            };
        }
    }

    /// <summary>是否被阻止开始播放（无需构建本地化字符串）.</summary>
    public bool IsPlayBlocked
    {
        get
        {
            var block = GetPlayBlock(out _, out _);
            return block != PlayBlock.None;
        }
    }

    /// <summary>
    /// Checks in priority order: platform start availability, platform occupancy, then turntable
    /// occupancy. External IO is never checked. conflict is meaningful only when the result is
    /// Occupied.
    /// </summary>
    private PlayBlock GetPlayBlock(out HardwareResource conflict, out string? ownerNameKey)
    {
        conflict = HardwareResource.Platform;
        ownerNameKey = null;
        // While playing, nothing blocks, so the reason is null and the bound hint disappears.
        if (IsPlaying) return PlayBlock.None; // 播放中不阻止开始
        if (IsPlatformSelected)
        {
            if (!StartAvailability.IsAvailable) return PlayBlock.PlatformState;
            if (_occupancy.IsOccupiedByOther(HardwareResource.Platform, this, out ownerNameKey))
            {
                conflict = HardwareResource.Platform;
                return PlayBlock.Occupied;
            }
        }
        // Turntable occupancy matters only when the turntable is selected and its client enabled.
        // Unlike PlayAsync, this check does not ask whether the script has turntable data.
        if (PlayTurntable && TurntableClient.IsEnable && _occupancy.IsOccupiedByOther(HardwareResource.Turntable, this, out ownerNameKey))
        {
            conflict = HardwareResource.Turntable;
            return PlayBlock.Occupied;
        }
        return PlayBlock.None;
    }

    private enum PlayBlock
    {
        None = 0,
        PlatformState = 1,
        Occupied = 2,
    }

    #region 执行

    /// <summary>
    /// 播放
    /// </summary>
    /// <returns></returns>
    public async Task PlayAsync()
    {
        //NOTE 将从 0 到 Length / Speed 映射到 Value，如果值改变会出现动作不平滑
        Log.Information("[ScriptPlayer] PlayAsync");
        // Re-checks the guards here because the method can also be called directly, not only
        // through PlayCommand.
        if (Script == null || Script.Length <= 0) return;
        if (IsPlaying || IsPreparing) return;

        _playInFlight = true;
        _cancelRequested = false;
        // Records which channels this run drives. A channel needs selection, script data and an
        // enabled client, except the platform, which follows IsPlatformSelected.
        _playingPlatform = IsPlatformSelected;
        _playingTurntable = PlayTurntable && HasTurntableData && TurntableClient.IsEnable;
        _playingExternalIO = PlayExternalIO && HasExternalIOData && ExternalIOClient.IsEnable;
        // Turntable playback needs the client's limits. Without them, playback is aborted before
        // any resource is acquired.
        if (_playingTurntable && TurntableClient.Limits == null)
        {
            OnError?.Invoke(this, TurntableClient.ParametersFailureMessage);
            _playInFlight = false;
            return;
        }

        // 占用本次播放涉及的硬件资源
        if (!Occupancy.TryAcquire(this, OccupancyNameKey, out var conflict, PlayingResources()))
        {
            // Looks up the owner of the conflicting resource to build the message; TryAcquire has
            // already reported which resource conflicted.
            Occupancy.IsOccupiedByOther(conflict, this, out var conflictOwner);
            OnError?.Invoke(this, HardwareOccupancy.FormatConflict(conflict, conflictOwner!));
            _playInFlight = false;
            return;
        }
        try
        {
            // A run that ended without looping leaves Index on the last scaled frame, so the next
            // Play starts over from frame 0.
            if (Index == ScaledLength - 1) Index = 0;

            Log.Information($"[ScriptPlayer] PrepareAsync (index={Index}, platform={_playingPlatform})");
            // Only runs that drive the platform prepare it. A false result aborts, and the finally
            // block releases occupancy.
            if (_playingPlatform && !await PrepareAsync())
            {
                Log.Information("[ScriptPlayer] Prepare not completed, abort play");
                return;
            }

            // Pause or Stop during the await sets _cancelRequested. Checking it here keeps a
            // cancelled preparation from turning into playback.
            if (_cancelRequested)
            {
                Log.Information($"[ScriptPlayer] Play cancelled while preparing, abort play (index={Index})");
                return;
            }

            // At Speed 1 this is the script's own item list; otherwise it is a resampled list of
            // ScaledLength frames.
            ScriptItems = BuildScriptItems();
            if (ScriptItems.Count == 0) return;

            if (_cancelRequested)
            {
                Log.Information($"[ScriptPlayer] Play cancelled while preparing, abort play (index={Index})");
                return;
            }

            // ScriptItems are already optionally stretched. Start the smoother
            // BEFORE IsPlaying: the first M2H tick can arrive in the property change loop.
            StartSmoother();

            // Reset before the first tick; each tick then stores the id of its own Move or
            // FollowUp call.
            _commandId = 0;
            Log.Information("[ScriptPlayer] IsPlaying = true");
            IsPlaying = true;
        }
        finally
        {
            // Releases occupancy on every abort path, including exceptions from PrepareAsync. On
            // success, the IsPlaying setter releases it later.
            if (!IsPlaying) Occupancy.ReleaseAll(this);
            _playInFlight = false;
        }
    }

    bool isPreparing;
    /// <summary>
    /// 为运动准备（自行切换运动模式）过程中为 true
    /// </summary>
    public bool IsPreparing
    {
        get => isPreparing;
        private set
        {
            if (isPreparing == value) return;
            isPreparing = value;
            OnPropertyChanged(nameof(CanSeek));
            OnPropertyChanged(nameof(CanChangeChannels));
            OnPropertyChanged(nameof(CanSelectTurntable));
            OnPropertyChanged(nameof(CanSelectExternalIO));
            OnPropertyChanged(nameof(CanPlay));
            OnPropertyChanged(nameof(PlayCommand));
            // The start hint depends on CanPlay, which is false while preparing, so it is
            // re-evaluated.
            OnIsPreparingChanged();
            OnPropertyChanged(nameof(IsPreparing));
        }
    }

    /// <summary>
    /// 让平台进入与脚本运动模式对应的状态
    /// </summary>
    /// <returns>On completion true if the platform reaches the matching state; false if not.</returns>
    public async Task<bool> PrepareAsync()
    {
        // These exceptions reach the PlayAsync caller; its finally block still releases occupancy.
        if (Script == null) throw new NullReferenceException($"{nameof(Script)} is null, can not prepare.");
        if (!MotionBase.IsConnected) throw new NullReferenceException($"{nameof(MotionBase)} is not connected, can not prepare.");

        IsPreparing = true;
        try
        {
            // A pose script needs STATE_Running with sub-state IDLE or DOF. When the platform is
            // already following up, the script is instead converted to stroke percent and replaces
            // Script, so the mode checks below read the converted script.
            if (Script.MotionMode == MotionModes.Pose)
            {
                // 已处于随动状态时，将位姿脚本换算为行程百分比脚本
                if (MotionBase.StatusWord == eState.STATE_ActuatorFollowUp)
                {
                    this.Script = ScriptConverter.PoseToStrokePercent(MotionBase, this.Script);
                }
                else if (!(MotionBase.StatusWord == eState.STATE_Running && MotionBase.MotionState is eSubState.IDLE or eSubState.DOF))
                {
                    // 运行中但子状态不对时，先回中位复位子状态
                    if (MotionBase.StatusWord == eState.STATE_Running)
                    {
                        Log.Information($"[ScriptPlayer] Running but sub-state is {MotionBase.MotionState}, " +
                                        "go neutral first to reset it before DOF ramp");
                        // A running platform in any other sub-state is sent to neutral first, then
                        // Run is issued.
                        await MotionBase.NeutralAndWait();
                    }
                    await MotionBase.RunAndWait();
                }
            }

            if (Script.MotionMode == MotionModes.StrokePercent)
            {
                // A stroke-percent script needs actuator follow-up in any sub-state except
                // ACTUATOR_SINE; otherwise follow-up is (re)entered.
                if (MotionBase.StatusWord != eState.STATE_ActuatorFollowUp || MotionBase.MotionState == eSubState.ACTUATOR_SINE)
                {
                    if (MotionBase.StatusWord == eState.STATE_ActuatorFollowUp)
                    {
                        Log.Information("[ScriptPlayer] Follow-up but sub-state is ACTUATOR_SINE, re-enter follow-up (descend first) to reset it before stroke ramp");
                    }
                    // Descending is skipped only when the platform is already at the origin or in
                    // FollowHold, from which follow-up can be entered directly.
                    if (MotionBase.StatusWord is not (eState.STATE_Origin or eState.FollowHold))
                    {
                        // Descends first unless the platform is already at origin or in
                        // FollowHold, the only states from which follow-up is entered directly.
                        await MotionBase.DescendAndWait();
                    }
                    await MotionBase.FollowUpAndWait();
                }
            }

            // Success is judged only by the final status word (follow-up for stroke scripts,
            // Running otherwise). The sub-state is not re-checked.
            return MotionBase.StatusWord == (Script.MotionMode == MotionModes.StrokePercent ? eState.STATE_ActuatorFollowUp : eState.STATE_Running);
        }
        finally
        {
            // Always cleared, even on exceptions, so CanPlay and the channel flags recover.
            IsPreparing = false;
        }
    }

    List<ScriptItem> BuildScriptItems()
    {
        //NOTE 插值可能两个点会产生超范围的值，但因为会经过平滑器限制，不会出现超范围运动
        if (Script == null) return [];
        // Within 0.001 of normal speed, the script's item list is used directly without
        // resampling.
        if (Math.Abs(Speed - 1) <= .001) return Script.Items;

        // Each of the six axes and the turntable column is resampled by Hermite interpolation to
        // ScaledLength points; 1000 frames at Speed 2 become 500.
        var items = new List<ScriptItem>(ScaledLength);
        var values0 = Hermite.Interpolation(Script.Items.Select((v) => v.Values[0]).ToArray(), ScaledLength);
        var values1 = Hermite.Interpolation(Script.Items.Select((v) => v.Values[1]).ToArray(), ScaledLength);
        var values2 = Hermite.Interpolation(Script.Items.Select((v) => v.Values[2]).ToArray(), ScaledLength);
        var values3 = Hermite.Interpolation(Script.Items.Select((v) => v.Values[3]).ToArray(), ScaledLength);
        var values4 = Hermite.Interpolation(Script.Items.Select((v) => v.Values[4]).ToArray(), ScaledLength);
        var values5 = Hermite.Interpolation(Script.Items.Select((v) => v.Values[5]).ToArray(), ScaledLength);
        var turntable = Hermite.Interpolation(Script.Items.Select((v) => v.Turntable).ToArray(), ScaledLength);
        for (var i = 0; i < ScaledLength; i++)
        {
            var item = new ScriptItem();
            item.Values[0] = values0[i];
            item.Values[1] = values1[i];
            item.Values[2] = values2[i];
            item.Values[3] = values3[i];
            item.Values[4] = values4[i];
            item.Values[5] = values5[i];
            item.Turntable = turntable[i];
            items.Add(item);
        }

        // 开关量不插值，按缩放后的帧位置保留
        for (var i = 0; i < Script.Items.Count; i++)
        {
            var source = Script.Items[i];
            // Switch events go to the scaled frame i / Speed, truncated. At Speed 2, source frames
            // 2 and 3 both map to frame 1, and a later event overwrites an earlier one on the same
            // switch. At Speed 0.5, source frame 3 maps to frame 6.
            var target = (int)(i / Speed);
            // Truncation can land past the end, so the target is clamped to the last scaled frame.
            if (target >= ScaledLength) target = ScaledLength - 1;
            for (var y = 0; y < 4; y++)
            {
                // A null switch value means no change at that frame, so only set values are
                // copied.
                if (source.Y[y].HasValue) items[target].Y[y] = source.Y[y];
            }
        }
        return items;
    }
    #endregion

    #region 速度平滑器

    /// <summary>脚本帧间隔 10 ms</summary>
    const int PacketIntervalMs = 10;
    /// <summary>
    /// Per tick, the turntable moves at most 20 × 0.01 = 0.2 toward the script value during the
    /// soft start.
    /// </summary>
    const float TurntableRampDegPerSec = 20f;
    PoseSmoother? _smoother;
    float _turntableCommand;
    bool _turntableSoftStart;
    /// <summary>
    /// Buffers reused on every tick for the frame sent to the smoother and the smoothed result.
    /// </summary>
    readonly float[] _rawFrame = new float[6];
    readonly float[] _smoothed = new float[6];

    /// <summary>
    /// Records the turntable's current angle as the ramp origin and arms the soft start, even when
    /// the turntable is not played.
    /// </summary>
    void StartSmoother()
    {
        _turntableCommand = TurntableClient.Angle;
        _turntableSoftStart = true;
        // Without the platform there is no smoother; the M2H handler then skips the platform
        // branches.
        if (!_playingPlatform)
        {
            _smoother = null;
            return;
        }
        // A stroke-percent script is smoothed in follow-up form, anything else as a pose. The
        // tolerance constant is also passed to the smoother.
        var followUpScript = Script?.MotionMode == MotionModes.StrokePercent;
        _smoother = followUpScript
            ? PoseSmoother.StartStrokePercent(MotionBase, StartAwayTolerancePercent)
            : PoseSmoother.StartPose(MotionBase, StartAwayTolerancePercent);
        Log.Information(
            "[ScriptPlayer] Smoother started ({0}), acc ramp {1}s, seed=[{2}]",
            followUpScript ? "follow-up" : "pose",
            StartAwayTolerancePercent,
            string.Join(", ", _smoother.Position.Select((v) => v.ToString("f2", CultureInfo.InvariantCulture))));
    }
    #endregion

    #region 平台起始点提示

    /// <summary>
    /// Threshold in stroke percent used by the start hint: an axis more than 5 away from the start
    /// frame counts as moving.
    /// </summary>
    const float StartAwayTolerancePercent = 5f;
    /// <summary>
    /// The _startHint fields below cache the start frame's strokes, keyed by script, frame, speed,
    /// maximum stroke and two structure dimensions.
    /// </summary>
    bool willPlayStartMovePlatform;
    Script? _startHintScript;
    bool _startHintFrameOk;
    readonly object _startHintLock = new();
    readonly float[] _startHintFrameStrokes = new float[6];
    int _startHintFrameIndex = -1;
    /// <summary>
    /// NaN keys never compare equal, so the first lookup always computes the frame.
    /// </summary>
    float _startHintSpeed = float.NaN;
    float _startHintMaxStroke = float.NaN;
    float _startHintShortest = float.NaN;
    float _startHintBaseLongSide = float.NaN;

    /// <summary>脚本起始帧行程与平台当前行程任一轴相差超过 <see cref="StartAwayTolerancePercent"/> % 时为 true，
    /// 即开始播放会移动平台.</summary>
    public bool WillPlayStartMovePlatform
    {
        get => willPlayStartMovePlatform;
        private set
        {
            if (willPlayStartMovePlatform == value) return;
            willPlayStartMovePlatform = value;
            OnPropertyChanged(nameof(WillPlayStartMovePlatform));
        }
    }

    /// <summary><see cref="IsPreparing"/> 变化时重新评估起始点提示.</summary>
    private void OnIsPreparingChanged() => UpdateWillPlayStartMovePlatform();

    /// <summary>
    /// Shows whether pressing Play will move the platform to the script's start frame. It is false
    /// unless play is possible, the platform is selected and a script is open.
    /// </summary>
    private void UpdateWillPlayStartMovePlatform()
    {
        if (!CanPlay || !IsPlatformSelected || Script == null)
        {
            WillPlayStartMovePlatform = false;
            return;
        }
        Span<float> target = stackalloc float[6];
        if (!TryGetStartHintFrame(target))
        {
            WillPlayStartMovePlatform = false;
            return;
        }
        Span<float> current = stackalloc float[6];
        // Fills current with the platform's present stroke per axis, in percent.
        PoseSmoother.CurrentStrokePercent(MotionBase, current);
        var away = false;
        for (var i = 0; i < 6; i++)
        {
            if (!float.IsFinite(current[i]))
            {
                WillPlayStartMovePlatform = false;
                return;
            }
            // For example, current 50 and target 56 differ by 6 > 5, so the hint turns on. A
            // non-finite current value clears the hint instead.
            if (Math.Abs(current[i] - target[i]) > StartAwayTolerancePercent) away = true;
        }
        WillPlayStartMovePlatform = away;
    }

    /// <summary>开始播放时平台要去的那一帧的六轴行程百分比 (位姿脚本经逆解换算)；换算不出时返回 false.
    /// 每个状态帧都会问一次，故按脚本、起始帧、速度与平台几何缓存.</summary>
    private bool TryGetStartHintFrame(Span<float> strokes)
    {
        // The script is read once into a local, so a concurrent change cannot swap it mid-lookup.
        var current = Script;
        if (current == null || current.Length == 0) return false;
        // Play restarts at frame 0 when it starts on the last scaled frame (PlayAsync). Index counts
        // scaled frames, so the source frame it stands for is Index * Speed.
        var start = Index == ScaledLength - 1 ? 0 : Index;
        // With ScaledLength 500, Index 499 starts at 0. Index 100 at Speed 2 gives source frame
        // 200, clamped to the last frame.
        var frameIndex = Math.Clamp((int)(start * Speed), 0, current.Length - 1);
        var structure = MotionBase.StructureData;
        lock (_startHintLock)
        {
            // Recomputes only when a cache key changed; the lock keeps the cached strokes and
            // their keys consistent across threads.
            if (!ReferenceEquals(_startHintScript, current) || _startHintFrameIndex != frameIndex || _startHintSpeed != Speed
                || _startHintMaxStroke != MotionBase.MaxStroke || _startHintShortest != structure.ActuatorShortest
                || _startHintBaseLongSide != structure.BaseLongSide)
            {
                var item = current.Items[frameIndex];
                // Stroke scripts are copied as they are; pose frames are converted through inverse
                // kinematics, and a failed conversion is cached as false.
                _startHintFrameOk = current.MotionMode == MotionModes.StrokePercent
                    ? CopyFrameStrokes(item, _startHintFrameStrokes)
                    : ScriptConverter.TryPoseFrameToStrokePercent(MotionBase, item, _startHintFrameStrokes);
                _startHintScript = current;
                _startHintFrameIndex = frameIndex;
                _startHintSpeed = Speed;
                _startHintMaxStroke = MotionBase.MaxStroke;
                _startHintShortest = structure.ActuatorShortest;
                _startHintBaseLongSide = structure.BaseLongSide;
            }
            // A cached failure stays false until a key changes.
            if (!_startHintFrameOk) return false;
            _startHintFrameStrokes.CopyTo(strokes);
            return true;
        }
    }

    /// <summary>复制一帧的六轴行程值；含非有限值时返回 false.</summary>
    private static bool CopyFrameStrokes(ScriptItem item, Span<float> strokes)
    {
        // Stops at the first non-finite value; strokes may then be partly written, but the caller
        // ignores it on false.
        for (var i = 0; i < 6; i++)
        {
            var value = item.Values[i];
            if (!float.IsFinite(value)) return false;
            strokes[i] = value;
        }
        return true;
    }
    #endregion

    #region 暂停和停止

    private DelegateCommand? _pauseCommand;
    /// <summary>暂停播放</summary>
    public DelegateCommand PauseCommand => _pauseCommand ??= new DelegateCommand(Pause, () => IsPlaying && MotionBase is { IsConnected: true, IsSelfChecking: false, IsFrozen: false } && MotionBase.StatusWord != eState.STATE_FaultResetting && Script != null)
        .ObservesProperty(() => IsPlaying)
        .ObservesProperty(() => Script)
        .ObservesProperty(() => MotionBase.IsConnected)
        .ObservesProperty(() => MotionBase.IsSelfChecking)
        .ObservesProperty(() => MotionBase.StatusWord)
        .ObservesProperty(() => MotionBase.IsFrozen);

    /// <summary>暂停播放</summary>
    public void Pause()
    {
        // Pausing keeps Index, so the next Play resumes at the same frame. During PlayAsync it
        // only requests cancellation, which PlayAsync observes after preparation.
        if (_playInFlight) _cancelRequested = true;
        if (IsPlaying) IsPlaying = false;
    }

    private DelegateCommand? _stopCommand;
    /// <summary>停止播放并回到起始帧</summary>
    public DelegateCommand StopCommand => _stopCommand ??= new DelegateCommand(Stop, () => Index > 0 && MotionBase is { IsConnected: true, IsSelfChecking: false, IsFrozen: false } && MotionBase.StatusWord != eState.STATE_FaultResetting && Script != null)
        .ObservesProperty(() => Index)
        .ObservesProperty(() => Script)
        .ObservesProperty(() => MotionBase.IsConnected)
        .ObservesProperty(() => MotionBase.IsSelfChecking)
        .ObservesProperty(() => MotionBase.StatusWord)
        .ObservesProperty(() => MotionBase.IsFrozen);

    /// <summary>停止播放并回到起始帧</summary>
    public void Stop()
    {
        // A tick advances Index under the same lock, so a tick in progress can't undo this rewind.
        using var advance = _advanceLock.EnterScope();
        // Unlike Pause, Stop also rewinds. Its command needs Index > 0 rather than playback, so a
        // paused script can be rewound.
        if (_playInFlight) _cancelRequested = true;
        if (IsPlaying) IsPlaying = false;
        Index = 0;
    }
    #endregion

    #region 命令执行的事件
    /// <summary>
    /// Any MotionBase property change while playing re-checks the link and, when the platform is
    /// driven, its status word.
    /// </summary>
    void MotionBase_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (IsPlaying)
        {
            // Besides running and follow-up, Initialize and DOF_HomeNotFinished are also tolerated
            // during platform playback.
            if (!MotionBase.IsConnected
                || (_playingPlatform && MotionBase.StatusWord is not (eState.STATE_Running or eState.STATE_ActuatorFollowUp or eState.Initialize or eState.DOF_HomeNotFinished)))
            {
                Pause();
            }
        }

        if (!MotionBase.IsConnected)
        {
            // Clearing the cached script forces the start frame to be recomputed after a
            // reconnect.
            _startHintScript = null;
            UpdateWillPlayStartMovePlatform();
        }
    }

    /// <summary>
    /// Serialises the index advance in the M2H handler with Stop's rewind.
    /// </summary>
    readonly Lock _advanceLock = new();

    /// <summary>
    /// Each M2H message drives one scaled frame. The start hint is refreshed first, so it also
    /// updates while idle.
    /// </summary>
    void MotionBase_M2HReceived(object? sender, EventArgs e)
    {
        UpdateWillPlayStartMovePlatform();
        // Ticks are ignored until PlayAsync has built ScriptItems and, for platform runs, started
        // the smoother.
        if (!IsPlaying || Script == null || ScriptItems == null
            || (_playingPlatform && _smoother == null)) return;
        // A frozen platform pauses playback before anything is sent.
        if (MotionBase.IsFrozen)
        {
            Pause();
            return;
        }

        // 平台不再接受 ScriptPlayer 的命令（另一个播放器或用户已接手）→ 停止回放，不与之争用.
        if (_playingPlatform && !MotionBase.IsLastCommandMine(_commandId))
        {
            Log.Information("[ScriptPlayer] LastCommand changed");
            Pause();
            return;
        }

        // Index is within ScriptItems because every advance keeps it at or below ScaledLength - 1.
        var item = ScriptItems[Index];
        if (_smoother != null && Script.MotionMode == MotionModes.Pose)
        {
            // 脚本列顺序与 Move 参数顺序不同：交换第 0/1 列和第 3/4 列
            _rawFrame[0] = item.Values[1]; _rawFrame[1] = item.Values[0]; _rawFrame[2] = item.Values[2];
            _rawFrame[3] = item.Values[4]; _rawFrame[4] = item.Values[3]; _rawFrame[5] = item.Values[5];
            // The smoother limits the step from the previous output before Move is sent.
            _smoother.Update(_rawFrame, _smoothed);
            _commandId = MotionBase.Move(_smoothed[0], _smoothed[1], _smoothed[2],
                                         _smoothed[3], _smoothed[4], _smoothed[5]);
        }
        else if (_smoother != null)
        {
            // 后续运动,中途超出工作空间 -> 停止,而不是截断
            if (_playingPlatform && !MotionBase.AreStrokePercentsReachable(item.Values))
            {
                // Pausing before the FollowUp call sends nothing for this frame, and the early
                // return leaves Index on the offending frame, whose number and time go into the
                // message.
                Pause();
                Log.Warning("[ScriptPlayer] 行程组合超出工作空间, 暂停播放: Index={Index} Time={Time} Strokes={Strokes}",
                    Index, Time, string.Join(",", item.Values));
                OnError?.Invoke(this, DiagnosticText.Format(
                    "LangResStrokeScriptOutOfWorkspace",
                    "脚本第 {0} 帧 ({1}) 的行程组合超出平台工作空间, 已暂停播放.",
                    Index, Time));
                return;
            }
            for (int i = 0; i < 6; i++) _rawFrame[i] = item.Values[i];
            _smoother.Update(_rawFrame, _smoothed);
            _commandId = MotionBase.FollowUp(_smoothed[0], _smoothed[1], _smoothed[2],
                                             _smoothed[3], _smoothed[4], _smoothed[5]);
        }

        // The turntable value is sent only while the client is enabled and connected; otherwise
        // the frame is skipped for it, but Index still advances.
        if (_playingTurntable)
        {
            var turntableClient = TurntableClient;
            if (turntableClient is { IsEnable: true, IsConnected: true })
            {
                var turntableCommand = item.Turntable;
                // Example: angle 10, script 11. Commands go 10.2, 10.4, 10.6, 10.8; then the
                // remaining delta is ≤ 0.2, so the exact value is sent and the soft start ends.
                // After that the script value is sent each tick.
                if (_turntableSoftStart)
                {
                    // 起播时转台从当前角度按限速斜坡过渡到脚本值
                    const float step = TurntableRampDegPerSec * (PacketIntervalMs / 1000f);
                    var delta = turntableCommand - _turntableCommand;
                    if (Math.Abs(delta) <= step)
                    {
                        _turntableCommand = turntableCommand;
                        _turntableSoftStart = false;
                    }
                    else
                    {
                        _turntableCommand += Math.Sign(delta) * step;
                    }
                    // During the ramp, the ramped angle replaces the script value for this tick.
                    turntableCommand = _turntableCommand;
                }
                TurntableClient.SendValue(turntableCommand);
            }
        }
        // A switch is written only when the frame sets it and the client's current state differs;
        // every set value is logged with the frame index.
        if (_playingExternalIO)
        {
            var externalIOClient = ExternalIOClient;
            if (externalIOClient is { IsEnable: true, IsConnected: true })
            {
                if (item.Y[0] is { } y1)
                {
                    Log.Information("Trigger signal time:{0} switch:{1} state:{2}", Index, 1, y1);
                    if (ExternalIOClient.Y1 != y1)
                        ExternalIOClient.SwitchY(0, y1);
                }
                if (item.Y[1] is { } y2)
                {
                    Log.Information("Trigger signal time:{0} switch:{1} state:{2}", Index, 2, y2);
                    if (ExternalIOClient.Y2 != y2)
                        ExternalIOClient.SwitchY(1, y2);
                }
                if (item.Y[2] is { } y3)
                {
                    Log.Information("Trigger signal time:{0} switch:{1} state:{2}", Index, 3, y3);
                    if (ExternalIOClient.Y3 != y3)
                        ExternalIOClient.SwitchY(2, y3);
                }
                if (item.Y[3] is { } y4)
                {
                    Log.Information("Trigger signal time:{0} switch:{1} state:{2}", Index, 4, y4);
                    if (ExternalIOClient.Y4 != y4)
                        ExternalIOClient.SwitchY(3, y4);
                }
            }
        }

        // 外部进度源驱动时按其目标时间定位帧
        var source = PositionSource;
        // Taken after the device output, so only the index update contends with Stop.
        using var advance = _advanceLock.EnterScope();
        // Pause or Stop may have ended playback during this tick, so Index is left untouched.
        if (!IsPlaying) return;
        if (source != null && source.IsActive)
        {
            // Frames are 10 ms, so seconds × 100 gives the frame; 12.345 s gives 1234.5, which
            // Math.Round's default to-even rule makes 1234. The result is then clamped to the
            // scaled range.
            var frameIndex = (int)Math.Round(PositionSource!.GetTargetSeconds() * 100);
            if (frameIndex < 0) frameIndex = 0;
            if (frameIndex > ScaledLength - 1) frameIndex = ScaledLength - 1;
            Index = frameIndex;
        }
        else if (Index < ScaledLength - 1)
        {
            // Normal playback moves one scaled frame per M2H message.
            Index++;
        }
        else if (Index >= ScaledLength - 1)
        {
            // The last frame has been sent. With Loop set, playback wraps to frame 0; otherwise it
            // stops and leaves Index on the last frame, which PlayAsync rewinds on the next Play.
            if (Loop)
            {
                Index = 0;
            }
            else
            {
                IsPlaying = false;
            }
        }
    }
    #endregion
}
