/*
 * Plays a generated sea-wave motion on the platform one frame at a time. SeaWaveStartAsync builds
 * a WaveStream from the selected sea state, heading, amplitude ratio and optional workspace
 * limits, writes the estimated peaks and applied scales to WaveStatus, waits for Neutral if
 * needed, and then sets IsPlaying. Each M2HReceived event after that takes one frame, smooths it
 * with PoseSmoother and sends it through Move, keeping the returned command ID. Playback ends when
 * the frame budget runs out, when the last command is not this one's, when Move throws, on
 * MotionOutputMustStop, or on the stop command. IsPlaying, _framesLeft, _commandId, _waveStream
 * and _smoother are shared between the start path and the event handler.
 */
using MessageBox.Shared;

using MotionHost.Core;
using MotionHost.Core.Enums;
using MotionHost.Script;
using MotionHost.ViewModels.MovementCommands.WaveSimulator;

using Prism.Commands;
using Prism.Events;

using StewartCalc.Core;

using System.Diagnostics.CodeAnalysis;
using System.Text;

using ValteNo.CommonModule;

using MotionHost.ViewModels.CrossPlatform;
namespace MotionHost.ViewModels.MovementCommands;

/// <summary>
/// 波浪模拟 ViewModel
/// </summary>
public class SeaWaveViewModel : ViewModelBase
{
    /// <summary>
    /// Null only until RebuildSeaStates runs in the constructor, which is why the SelectSeaState
    /// getter uses the null-forgiving operator.
    /// </summary>
    private SeaState? _selectSeaState;
    private SeaState[] _seaStates = [];
    private double _waveHeadingDeg = 90.0;
    private double _waveDurationSec = 30.0;
    private double _waveAmplitudePct = 100.0;
    private bool _waveFitWorkspace = true;
    private string _waveStatus = "";

    /// <summary>
    /// 运动控制ViewModel
    /// </summary>
    public MotionBase MotionBase { get; }

    /// <summary>
    /// 海况列表（0-9 级）
    /// </summary>
    public SeaState[] SeaStates
    {
        get { return _seaStates; }
        private set
        {
            // Array Equals compares references, and RebuildSeaStates always builds a new array, so
            // every rebuild raises the change.
            if (Equals(_seaStates, value))
                return;
            _seaStates = value;
            OnPropertyChanged(nameof(SeaStates));
        }
    }

    /// <summary>
    /// Looks up a localized string through the platform resource hook. If the hook is unset or does
    /// not return a string, the key itself is returned, so the UI shows the key instead of null.
    /// </summary>
    private static string L(string key)
        => CurrentPlatform.GetResource?.Invoke(key) as string ?? key;

    [MemberNotNull(nameof(SelectSeaState))]
    private void RebuildSeaStates()
    {
        // Keeps the user's choice across a language rebuild by matching on code rather than on the
        // instance. For example, a chosen code 6 becomes the new array's code-6 entry. On the
        // first call nothing is selected, so code 4 is used.
        int selectedCode = SelectSeaState?.Code ?? 4;

        // Ten entries with codes 0 to 9, placed so that the array index equals the code. Only the
        // names are re-localized on each rebuild.
        SeaStates =
        [
            new SeaState(0, L("LangResSeaState0"), 0.000, 0.0),
            new SeaState(1, L("LangResSeaState1"), 0.050, 2.0),
            new SeaState(2, L("LangResSeaState2"), 0.300, 3.5),
            new SeaState(3, L("LangResSeaState3"), 0.875, 4.5),
            new SeaState(4, L("LangResSeaState4"), 1.875, 6.0),
            new SeaState(5, L("LangResSeaState5"), 3.250, 7.5),
            new SeaState(6, L("LangResSeaState6"), 5.000, 9.0),
            new SeaState(7, L("LangResSeaState7"), 7.500, 11.0),
            new SeaState(8, L("LangResSeaState8"), 11.500,13.0),
            new SeaState(9, L("LangResSeaState9"), 16.000,15.0),
        ];

        // Falls back to index 4 if the code is missing, which guarantees the non-null selection
        // promised by MemberNotNull.
        SelectSeaState = SeaStates.FirstOrDefault(s => s.Code == selectedCode) ?? SeaStates[4];
    }

    /// <summary>
    /// 选择海况
    /// </summary>
    public SeaState SelectSeaState
    {
        get { return _selectSeaState!; }
        set
        {
            // Reference comparison, so the new SeaState instances created by a rebuild always
            // count as a change.
            if (_selectSeaState == value)
                return;
            _selectSeaState = value;
            OnPropertyChanged(nameof(SelectSeaState));
        }
    }

    /// <summary>
    /// 来波方向（度）
    /// </summary>
    public double WaveHeadingDeg
    {
        get { return _waveHeadingDeg; }
        set
        {
            if (_waveHeadingDeg == value)
                return;
            _waveHeadingDeg = value;
            OnPropertyChanged(nameof(WaveHeadingDeg));
        }
    }

    /// <summary>
    /// 持续时间（秒）
    /// </summary>
    public double WaveDurationSec
    {
        get { return _waveDurationSec; }
        set
        {
            if (_waveDurationSec == value)
                return;
            _waveDurationSec = value;
            OnPropertyChanged(nameof(WaveDurationSec));
        }
    }

    /// <summary>
    /// 幅值比例（%）
    /// </summary>
    public double WaveAmplitudePct
    {
        get { return _waveAmplitudePct; }
        set
        {
            if (_waveAmplitudePct == value)
                return;
            _waveAmplitudePct = value;
            OnPropertyChanged(nameof(WaveAmplitudePct));
        }
    }

    /// <summary>
    /// 是否适配到工作空间
    /// </summary>
    public bool WaveFitWorkspace
    {
        get { return _waveFitWorkspace; }
        set
        {
            if (_waveFitWorkspace == value)
                return;
            _waveFitWorkspace = value;
            OnPropertyChanged(nameof(WaveFitWorkspace));
        }
    }

    /// <summary>
    /// 波形状态摘要：生成成功时为峰值、缩放比例与裁剪标志，生成失败时为错误说明
    /// </summary>
    public string WaveStatus
    {
        get { return _waveStatus; }
        private set
        {
            if (string.Equals(_waveStatus, value, StringComparison.Ordinal))
                return;
            _waveStatus = value;
            OnPropertyChanged(nameof(WaveStatus));
        }
    }

    /// <summary>
    /// Reusable six-element buffers, so no array is allocated per frame: the raw wave frame
    /// converted to float, and the smoother's output.
    /// </summary>
    private readonly float[] _rawFrame = new float[6];
    private readonly float[] _smoothed = new float[6];

    public SeaWaveViewModel(MotionBase motionBase, IEventAggregator eventAggregator)
    {
        MotionBase = motionBase;
        // M2HReceived is the frame clock for playback. Each event sends at most one pose.
        MotionBase.M2HReceived += MotionBase_M2HReceived;
        MotionBase.MotionOutputMustStop += MotionBase_MotionOutputMustStop;
        StartAvailability = new MotionStartAvailability(motionBase, MotionStartTarget.Neutral);

        // Must run before anything reads SelectSeaState.
        RebuildSeaStates();
        eventAggregator.GetEvent<LanguageChangedEvent>().Subscribe(_ => RebuildSeaStates());
    }


    private void MotionBase_MotionOutputMustStop(object? sender, EventArgs e)
    {
        IsPlaying = false;
    }

    public MotionStartAvailability StartAvailability { get; }

    private AsyncDelegateCommand? _seaWaveStartCommand;

    public AsyncDelegateCommand SeaWaveStartCommand
    {
        get
        {
            // Created once on first access. Start is allowed only when not playing, connected, not
            // self-checking, not frozen and StartAvailability allows it. ObservesProperty
            // re-evaluates the command when any of these change.
            return _seaWaveStartCommand ??= new AsyncDelegateCommand(SeaWaveStartAsync, () =>
            {
                var motion = MotionBase;
                return !IsPlaying && motion is { IsConnected: true, IsSelfChecking: false, IsFrozen: false }
                    && StartAvailability.IsAvailable;
            })
                .ObservesProperty(() => IsPlaying)
                .ObservesProperty(() => MotionBase.IsConnected)
                .ObservesProperty(() => MotionBase.IsSelfChecking)
                .ObservesProperty(() => MotionBase.IsFrozen)
                .ObservesProperty(() => StartAvailability.IsAvailable);
        }
    }

    private async Task SeaWaveStartAsync()
    {
        // Packs the sea-state index and the rounded heading into one integer. For example, index 4
        // with heading 90.4 gives 4*1000+90 = 4090.
        int stateHeading = Array.IndexOf(SeaStates, SelectSeaState) * 1000 + (int)Math.Round(WaveHeadingDeg);
        // Limits are passed only when fitting to the workspace is on; otherwise the stream gets
        // null.
        DofLimits? limits = WaveFitWorkspace ? new DofLimits(
            MotionBase.MinSurge, MotionBase.MaxSurge,
            MotionBase.MinSway, MotionBase.MaxSway,
            MotionBase.MinHeave, MotionBase.MaxHeave,
            MotionBase.MinRoll, MotionBase.MaxRoll,
            MotionBase.MinPitch, MotionBase.MaxPitch,
            MotionBase.MinYaw, MotionBase.MaxYaw) : null;
        // Converts percent to a ratio and clamps negatives to 0. For example, 150 gives 1.5 and
        // -20 gives 0.
        double ratio = Math.Max(0.0, WaveAmplitudePct) / 100.0;
        // 10 ms per frame. The same value converts the duration into a frame count below.
        const double frameDt = 0.01;
        try
        {
            // The constructor may throw, which is handled by the catch below. On success it
            // replaces any previous stream.
            _waveStream = new WaveStream(SelectSeaState, stateHeading, WaveHeadingDeg, frameDt, ratio, WaveFitWorkspace, limits);
            var status = new StringBuilder();
            // Each status line comes from a localized format string. A missing resource leaves the
            // key itself as the format.
            status.AppendFormat(L("LangResWaveStatusHeader"), SelectSeaState.Name, SelectSeaState.Hs, SelectSeaState.Tp).Append('\n');
            status.AppendFormat(L("LangResWaveStatusPeakAngles"), _waveStream.EstimatedPeaks.Roll, _waveStream.EstimatedPeaks.Pitch, _waveStream.EstimatedPeaks.Yaw).Append('\n');
            status.AppendFormat(L("LangResWaveStatusPeakDisplacements"), _waveStream.EstimatedPeaks.Heave, _waveStream.EstimatedPeaks.Surge, _waveStream.EstimatedPeaks.Sway).Append('\n');
            // Scales are shown as percentages, so 0.8 displays as 80.
            status.AppendFormat(L("LangResWaveStatusScale"), _waveStream.AppliedScales.Displacement * 100.0, _waveStream.AppliedScales.Angle * 100.0);
            if (_waveStream.Clamped)
                status.Append(L("LangResWaveStatusClamped"));
            WaveStatus = status.ToString();
        }
        catch (Exception ex)
        {
            // On failure playback is not started.
            WaveStatus = new StringBuilder(L("LangResWaveGenerationFailed")).Append(ex.Message).ToString();
            // IsPlaying is left untouched, so nothing is sent to the platform.
            return;
        }

        // 启动前须处于 ServoOn 状态，否则先回零位并等待。
        if (MotionBase.StatusWord != eState.STATE_Neutral)
        {
            // If Neutral is not reached, the method returns with WaveStatus already filled in but
            // playback not started.
            await MotionBase.NeutralAndWait();
            // 等待结束后重新读取状态，未到 ServoOn 则不启动。
            if (MotionBase.StatusWord != eState.STATE_Neutral)
                return;
        }
        // Starts the smoother from the platform's current pose, so the first sent frame does not
        // jump from it.
        _smoother = PoseSmoother.StartPose(MotionBase, 5f);
        // For example, 30 s / 0.01 = 3000 frames.
        _framesLeft = (long)Math.Round(WaveDurationSec / frameDt);
        // Set last, after _waveStream, _smoother and _framesLeft are ready, because the M2H
        // handler begins sending as soon as it sees IsPlaying.
        IsPlaying = true;
    }

    private AsyncDelegateCommand? _seaWaveStopCommand;

    public AsyncDelegateCommand SeaWaveStopCommand
    {
        get
        {
            // Stop is allowed only while playing and while the platform is connected, not
            // self-checking and not frozen.
            return _seaWaveStopCommand ??= new AsyncDelegateCommand(SeaWaveStop, () =>
            {
                var motion = MotionBase;
                return IsPlaying && motion is { IsConnected: true, IsSelfChecking: false, IsFrozen: false };
            })
                .ObservesProperty(() => IsPlaying)
                .ObservesProperty(() => MotionBase.IsConnected)
                .ObservesProperty(() => MotionBase.IsSelfChecking)
                .ObservesProperty(() => MotionBase.IsFrozen);
        }
    }

    private async Task SeaWaveStop()
    {
        // IsPlaying is cleared before the neutral request, so the M2H handler stops sending frames
        // first.
        IsPlaying = false;
        await MotionBase.NeutralAndWait();
    }

    private WaveStream? _waveStream;
    private PoseSmoother? _smoother;
    /// <summary>
    /// ID returned by the last Move. It is reset to 0 whenever playback stops, so the first frame
    /// of each run checks IsLastCommandMine with 0.
    /// </summary>
    private volatile uint _commandId;
    private long _framesLeft;
    private bool _isPlaying;

    public bool IsPlaying
    {
        get { return _isPlaying; }
        private set
        {
            if (_isPlaying == value)
                return;

            _isPlaying = value;
            // The command properties are raised too, so bindings refresh along with the enabled
            // state.
            OnPropertyChanged(nameof(SeaWaveStartCommand));
            OnPropertyChanged(nameof(SeaWaveStopCommand));
            OnPropertyChanged(nameof(IsPlaying));

            if (!_isPlaying)
            {
                // Clearing the ID on every stop means a finished run cannot be mistaken for the
                // current sender.
                _commandId = 0;
            }
        }
    }

    private void MotionBase_M2HReceived(object? sender, EventArgs e)
    {
        // All three are needed: the stream supplies frames and the smoother shapes them. The
        // handler does nothing between runs.
        if (IsPlaying && _waveStream != null && _smoother is not null)
        {
            // 如果最后一条命令不是由自己发送的，则停止发送命令，并结束本次执行过程。
            // 连续命令不允许抢占。
            if (!MotionBase.IsLastCommandMine(_commandId))
            {
                IsPlaying = false;
                return;
            }
            // The budget is checked before consuming a frame. With 3000 frames, the 3001st event
            // ends playback.
            if (_framesLeft <= 0)
            {
                IsPlaying = false;
                return;
            }
            _framesLeft--;
            var raw = _waveStream.NextFrame();
            // stop 可能在取帧期间发生；停止后不能平滑、发送或覆盖已撤销的命令 ID。
            if (!_isPlaying)
                return;
            // Narrows the six doubles to float in the order Move expects.
            for (int i = 0; i < 6; i++)
                _rawFrame[i] = (float)raw[i];
            // Writes into _smoothed in place; the buffer is reused for each frame.
            _smoother.Update(_rawFrame, _smoothed);
            try
            {
                // 发送失败时结束播放。
                _commandId = MotionBase.Move(
                    _smoothed[0], _smoothed[1], _smoothed[2],
                    _smoothed[3], _smoothed[4], _smoothed[5]);
            }
            catch (Exception)
            {
                // Clearing IsPlaying also resets _commandId and refreshes both commands.
                IsPlaying = false;
            }
        }
    }
}
