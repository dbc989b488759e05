/*
 * Drives a motion platform from game telemetry and hosts the controls for it. The constructor
 * loads the game-source settings, selects the first injected source and subscribes to the
 * platform's Frozen and M2HReceived events. SelectedGameSource moves ten event subscriptions from
 * the old source to the new one and copies that source's cueing parameters into the static Cueing
 * class. Each SendData event from the source pushes either the manual values or the source's
 * values, masked per axis, through Cueing.Calculate. The result is logged while recording and
 * passed to MotionBase.Move when the platform is ready. The cueing dialog edits a reused
 * CueingViewModel, and its Apply and Apply-and-save buttons write those edits back into
 * GameSettings and Cueing.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Serilog;
using MessageBox.Shared;
using MotionHost.Core;
using MotionHost.Core.DataStruct;
using MotionHost.Core.Enums;
using MotionHost.ViewModels;
using MotionHost.ViewModels.CrossPlatform;
using MotionHost.ViewModels.MovementCommands;
using MotionHost.ViewModels.Settings;
using MotionHost.ViewModels.Settings.GameSourceSettings;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using ValteNo.CommonModule;

namespace MotionHost.Modules.GameData.ViewModels;

// The static Cueing class, which the namespace MotionHost.Cueing would otherwise shadow here.
using Cueing = global::MotionHost.Cueing.Cueing;

/// <summary>
/// 游戏数据监视画面的ViewModel
/// </summary>
public class GameDataViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Used only in ShowCueingPanel, to resolve the named "CueingView" object the first time the
    /// dialog opens.
    /// </summary>
    private readonly IContainerProvider _container;
    /// <summary>
    /// Used to subscribe to LanguageChangedEvent in the constructor and to publish
    /// ShowLicensePopupEvent from the license tip.
    /// </summary>
    private readonly IEventAggregator _ea;
    /// <summary>
    /// Non-null only while IsRecording is true: the IsRecording setter creates it and replaces it,
    /// clearing it sets it to null, and Dispose releases it.
    /// </summary>
    private CsvLogger? _csvLogger;
    private bool _isRecording;
    /// <summary>
    /// 运动平台数据
    /// </summary>
    public MotionBase MotionBase { get; }

    /// <summary>The game-data window's own message boxes; without one they show in the main window.</summary>
    public MessageBoxManager? MessageBoxManager { get; set; }

    /// <summary>
    /// 是否调试模式
    /// </summary>
    public static bool IsDebugMode
    {
        // The getter is a constant, so every binding to it sees false.
        get { return false; }
    }

    /// <summary>
    /// 收到游戏数据时通知
    /// </summary>
    public event EventHandler? GameDataReceived;

    /// <summary>
    /// 收到游戏数据时通知
    /// </summary>
    protected void RaiseDataReceived()
    {
        // The null-conditional call makes raising with no subscribers a no-op; the sender is this
        // view model, not the game source that raised DataReceived.
        GameDataReceived?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The sequence must not be empty, because GameSources[0] below throws on an empty collection.
    /// GameSources is static, so each new instance replaces the collection every instance sees.
    /// </summary>
    public GameDataViewModel(MotionBase motionBase, IContainerProvider container, IEventAggregator ea, IEnumerable<GameSourceBase> sources)
    {
        try
        {
            // A failed load is reported and swallowed, so construction continues with whatever
            // state Load left in GameSourceSettings.Default.
            GameSourceSettings.Default.Load();
        }
        catch (Exception)
        {
            // The file name fills the "{fileName}" placeholder in both the message and the title
            // of the error box.
            String fileName = GameSourceSettings.Default.StorageFileName;
            // Goes through MessageBoxManager.Default because the window's own MessageBoxManager
            // property cannot have been assigned while the constructor is still running.
            MessageBoxManager.Default.ShowOkMessage(
                (CurrentPlatform.GetResource.Invoke("LangResJsonFileFormatError") as string).Replace("{fileName}", fileName),
                (CurrentPlatform.GetResource.Invoke("LangResJsonFileCorrupted") as string).Replace("{fileName}", fileName));
        }
        _container = container;
        _ea = ea;
        MotionBase = motionBase;
        // A freeze clears Working (see MotionBase_Frozen), which stops SendData moving the
        // platform unless manual data is on.
        MotionBase.Frozen += MotionBase_Frozen;
        GameSources = new ObservableCollection<GameSourceBase>(sources);
        // The initial backing field is null, so this assignment runs the full setter: it
        // subscribes to the source's events, calls NavigatedTo and loads its cueing parameters.
        SelectedGameSource = GameSources[0];
        // Subscribed after the selected source is set, because the handler calls Tick on
        // SelectedGameSource for every incoming frame.
        MotionBase.M2HReceived += MotionBase_M2HReceived;
        // Copies the selected source's GameSettings into Cueing again. It returns without change
        // when that source has no GameSettings.
        LoadCueingSettings();
        // On a language change, UpdateName is called only on GameSourceAuto.Default; the other
        // sources are left as they are.
        _ea.GetEvent<LanguageChangedEvent>().Subscribe(_ => GameSourceAuto.Default.UpdateName());
    }

    /// <summary>
    /// 运动平台被冻结时停止工作
    /// </summary>
    private void MotionBase_Frozen(object? sender, EventArgs e)
    {
        // Going through the Working setter also raises change notifications for StartCommand and
        // ShowCueingPanelCommand. Once these refresh, Start becomes possible again and so does the
        // cueing panel.
        Working = false;
    }

    /// <summary>
    /// Empty until the first recording starts. It keeps the last path after recording stops, so
    /// BrowseRecordings can still point at that file.
    /// </summary>
    private String recordingFile = String.Empty;
    /// <summary>
    /// 记录文件
    /// </summary>
    public String RecordingFile
    {
        get { return recordingFile; }
        private set
        {
            if (String.Equals(recordingFile, value, StringComparison.Ordinal)) return;
            recordingFile = value;
            // BrowseRecordingsCommand has no CanExecute predicate, so this notification only makes
            // bindings re-read the command property.
            OnPropertyChanged(nameof(BrowseRecordingsCommand));
            OnPropertyChanged(nameof(RecordingFile));
        }
    }

    /// <summary>
    /// 是否正在记录
    /// </summary>
    public Boolean IsRecording
    {
        get { return _isRecording; }
        set
        {
            if (_isRecording == value) return;

            _isRecording = value;
            OnPropertyChanged(nameof(IsRecording));

            if (_isRecording)
            {
                // Recordings go under Documents\Motion, and the folder is created on the first
                // recording if it is missing.
                String myDocuments = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                String dir = Path.Combine(myDocuments, "Motion");
                DirectoryInfo di = new(dir);
                if (!di.Exists) di.Create();
                // The name is the local start time down to the second. Two recordings started
                // within the same second therefore get the same path.
                String fileName = $"{DateTime.Now:yyyyMMdd_HHmmss}.csv";
                RecordingFile = Path.Combine(dir, fileName);
                // Normally already null here, because turning recording off disposes and clears
                // the logger; this line only releases a logger left over from some other path.
                _csvLogger?.Dispose();
                _csvLogger = new CsvLogger(RecordingFile);
                // The header row has six column names. Each later row is the outData array that
                // SelectedGameSource_SendData computes for a frame.
                _csvLogger.LogData(["Roll", "Pitch", "Yaw", "Surge", "Sway", "Heave"]);
            }
            else
            {
                // The logger is released before the reference is dropped, so the CSV file is
                // closed as soon as recording stops.
                _csvLogger?.Dispose();
                _csvLogger = null;
            }

            if (SelectedGameSource is not null)
            {
                // The source receives the same state. When the change came from its own
                // StartForRecording or StopForRecording event, this hands the value back to it.
                SelectedGameSource.IsRecording = _isRecording;
            }
        }
    }

    /// <summary>
    /// Created lazily on the first read and then reused.
    /// </summary>
    private DelegateCommand? _browseRecordingsCommand;
    /// <summary>
    /// 浏览记录文件
    /// </summary>
    public DelegateCommand BrowseRecordingsCommand => _browseRecordingsCommand ?? (_browseRecordingsCommand = new DelegateCommand(BrowseRecordings));

    private void BrowseRecordings()
    {
        // With no recording yet, Explorer opens the Motion folder itself. Otherwise the "/select,"
        // argument opens the folder with the last recorded file highlighted.
        if (String.IsNullOrWhiteSpace(RecordingFile))
        {
            System.Diagnostics.Process.Start("explorer.exe", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Motion"));
            return;
        }
        System.Diagnostics.Process.Start("Explorer", "/select," + RecordingFile);
    }

    /// <summary>
    /// When this is true, SendData feeds the Manually* values below instead of the source's values
    /// into Cueing.Calculate. It also lets the platform move even when Working is false.
    /// </summary>
    private Boolean isManuallySetGameData = false;
    /// <summary>
    /// 是否手动设置游戏数据
    /// </summary>
    public Boolean IsManuallySetGameData
    {
        get { return isManuallySetGameData; }
        set
        {
            if (isManuallySetGameData == value) return;
            isManuallySetGameData = value;
            OnPropertyChanged(nameof(IsManuallySetGameData));
        }
    }

    /// <summary>
    /// Like the other Manually* values, this float is widened to double when SendData builds the
    /// arrays for Cueing.Calculate.
    /// </summary>
    private Single manuallyPitchRate;
    /// <summary>
    /// 人工设置的俯仰速度
    /// </summary>
    public Single ManuallyPitchRate
    {
        get { return manuallyPitchRate; }
        set
        {
            if (manuallyPitchRate == value) return;
            manuallyPitchRate = value;
            OnPropertyChanged(nameof(ManuallyPitchRate));
        }
    }

    private Single manuallyRollRate;
    /// <summary>
    /// 人工设置横滚速度
    /// </summary>
    public Single ManuallyRollRate
    {
        get { return manuallyRollRate; }
        set
        {
            if (manuallyRollRate == value) return;
            manuallyRollRate = value;
            OnPropertyChanged(nameof(ManuallyRollRate));
        }
    }

    private Single manuallyYawRate;
    /// <summary>
    /// 人工设置的偏航速度
    /// </summary>
    public Single ManuallyYawRate
    {
        get { return manuallyYawRate; }
        set
        {
            if (manuallyYawRate == value) return;
            manuallyYawRate = value;
            OnPropertyChanged(nameof(ManuallyYawRate));
        }
    }

    /// <summary>
    /// Manual angles fill the second array passed to Cueing.Calculate, in the order roll, pitch,
    /// yaw.
    /// </summary>
    private Single manuallyPitch;
    /// <summary>
    /// 人工设置俯仰角度
    /// </summary>
    public Single ManuallyPitch
    {
        get { return manuallyPitch; }
        set
        {
            if (manuallyPitch == value) return;
            manuallyPitch = value;
            OnPropertyChanged(nameof(ManuallyPitch));
        }
    }

    private Single manuallyRoll;
    /// <summary>
    /// 人工设置横滚角度
    /// </summary>
    public Single ManuallyRoll
    {
        get { return manuallyRoll; }
        set
        {
            if (manuallyRoll == value) return;
            manuallyRoll = value;
            OnPropertyChanged(nameof(ManuallyRoll));
        }
    }

    private Single manuallyYaw;
    /// <summary>
    /// 人工设置偏航角度
    /// </summary>
    public Single ManuallyYaw
    {
        get { return manuallyYaw; }
        set
        {
            if (manuallyYaw == value) return;
            manuallyYaw = value;
            OnPropertyChanged(nameof(ManuallyYaw));
        }
    }

    /// <summary>
    /// Manual accelerations fill the first array passed to Cueing.Calculate, in the order surge,
    /// sway, heave.
    /// </summary>
    private Single manuallyAccSway;
    /// <summary>
    /// 人工设置左右加速度
    /// </summary>
    public Single ManuallyAccSway
    {
        get { return manuallyAccSway; }
        set
        {
            if (manuallyAccSway == value) return;
            manuallyAccSway = value;
            OnPropertyChanged(nameof(ManuallyAccSway));
        }
    }
    private Single manuallyAccSurge;
    /// <summary>
    /// 人工设置前后加速度
    /// </summary>
    public Single ManuallyAccSurge
    {
        get { return manuallyAccSurge; }
        set
        {
            if (manuallyAccSurge == value) return;
            manuallyAccSurge = value;
            OnPropertyChanged(nameof(ManuallyAccSurge));
        }
    }
    private Single manuallyAccHeave;
    /// <summary>
    /// 人工设置垂直加速度
    /// </summary>
    public Single ManuallyAccHeave
    {
        get { return manuallyAccHeave; }
        set
        {
            if (manuallyAccHeave == value) return;
            manuallyAccHeave = value;
            OnPropertyChanged(nameof(ManuallyAccHeave));
        }
    }

    /// <summary>
    /// 游戏数据源是否已经连接？当SelectedGameSource为空时返回假
    /// </summary>
    public Boolean IsGameSourceConnected => SelectedGameSource?.IsConnected ?? false;

    /// <summary>
    /// 游戏数据源是否正在连接过程中？当SelectedGameSource为空时返回假
    /// </summary>
    public Boolean IsGameSourceConnecting => SelectedGameSource?.IsConnecting ?? false;

    /// <summary>
    /// 游戏数据源（用于绑定）
    /// </summary>
    public static ObservableCollection<GameSourceBase> GameSources { get; set; }

    /// <summary>
    /// Every handler below reads the source through this field. Only the SelectedGameSource setter
    /// changes it, which keeps the event subscriptions matched to the field's value.
    /// </summary>
    private GameSourceBase? _selectedGameSource;
    /// <summary>
    /// 当前选中的游戏数据源
    /// </summary>
    public GameSourceBase? SelectedGameSource
    {
        get { return _selectedGameSource; }
        set
        {
            // Reselecting the current source returns here, so NavigatedFrom and NavigatedTo are
            // not called and the cueing parameters are not reloaded.
            if (Equals(_selectedGameSource, value)) return;
            // The old source's ten handlers are removed before the field changes, so a deselected
            // source can no longer start, stop or feed the platform.
            if (_selectedGameSource is not null)
            {
                //撤销订阅
                _selectedGameSource.Connected -= SelectedGameSource_Connected;
                _selectedGameSource.Disconnected -= SelectedGameSource_Disconnected;
                _selectedGameSource.Start -= SelectedGameSource_Start;
                _selectedGameSource.Stop -= SelectedGameSource_Stop;
                _selectedGameSource.DataReceived -= SelectedGameSource_DataReceived;
                _selectedGameSource.SendData -= SelectedGameSource_SendData;
                _selectedGameSource.LoadCueing -= SelectedGameSource_LoadCueing;
                _selectedGameSource.LicenseMissing -= SelectedGameSource_LicenseMissing;
                _selectedGameSource.StartForRecording -= SelectedGameSource_StartForRecording;
                _selectedGameSource.StopForRecording -= SelectedGameSource_StopForRecording;
                // Called after the handlers are removed, so events the old source raises while
                // leaving are not handled here.
                _selectedGameSource.NavigatedFrom();
            }
            _selectedGameSource = value;
            // StartCommand, ShowCueingPanelCommand and HelpCommand all depend on the selected
            // source, so bindings are told to re-read them.
            OnPropertyChanged(nameof(StartCommand));
            OnPropertyChanged(nameof(ShowCueingPanelCommand));
            OnPropertyChanged(nameof(HelpCommand));
            OnPropertyChanged(nameof(SelectedGameSource));
            if (_selectedGameSource is not null)
            {
                //订阅
                _selectedGameSource.Connected += SelectedGameSource_Connected;
                _selectedGameSource.Disconnected += SelectedGameSource_Disconnected;
                _selectedGameSource.Start += SelectedGameSource_Start;
                _selectedGameSource.Stop += SelectedGameSource_Stop;
                _selectedGameSource.DataReceived += SelectedGameSource_DataReceived;
                _selectedGameSource.SendData += SelectedGameSource_SendData;
                _selectedGameSource.LoadCueing += SelectedGameSource_LoadCueing;
                _selectedGameSource.LicenseMissing += SelectedGameSource_LicenseMissing;
                _selectedGameSource.StartForRecording += SelectedGameSource_StartForRecording;
                _selectedGameSource.StopForRecording += SelectedGameSource_StopForRecording;
                // Called after subscribing, so events the new source raises while being entered
                // already reach these handlers.
                _selectedGameSource.NavigatedTo();
            }
            // Both flags are read through the new source, or are false when the value is null.
            // StartCommand observes IsGameSourceConnected, so this also refreshes whether Start
            // can execute.
            OnPropertyChanged(nameof(IsGameSourceConnected));
            OnPropertyChanged(nameof(IsGameSourceConnecting));
            // If the new source has no GameSettings, LoadCueingSettings returns early and Cueing
            // keeps the previous source's parameters.
            LoadCueingSettings();
        }
    }

    /// <summary>
    /// Lets a source ask for its GameSettings to be copied into Cueing again, for example after it
    /// changes them itself.
    /// </summary>
    private void SelectedGameSource_LoadCueing(object sender, EventArgs e)
    {
        LoadCueingSettings();
    }

    private void SelectedGameSource_Connected(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(IsGameSourceConnected));
        OnPropertyChanged(nameof(IsGameSourceConnecting));
        // Refreshed before the AutoStart check, and CanExecute is then called directly. An
        // automatic start therefore needs the same conditions as a manual one: not working,
        // platform connected, not self-checking, not frozen and the game connected.
        StartCommand.RaiseCanExecuteChanged();
        if (GameSourceSettings.Default.AutoStart && StartCommand.CanExecute())
        {
            StartCommand.Execute();
        }
    }

    private void SelectedGameSource_Disconnected(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(IsGameSourceConnected));
        OnPropertyChanged(nameof(IsGameSourceConnecting));
        StartCommand.RaiseCanExecuteChanged();
        // Working is not changed on disconnect. M2HReceived stops re-issuing Run because it
        // requires SelectedGameSource.IsConnected.
        Cueing.Reset();
    }

    private void SelectedGameSource_Start(object? sender, EventArgs e)
    {
        // A source-requested start runs the platform only when it is neither self-checking nor
        // frozen. The property pattern is also false when MotionBase is null. Working is not set
        // here.
        if (MotionBase is { IsSelfChecking: false, IsFrozen: false })
        {
            MotionBase.Run();
        }
    }

    private void SelectedGameSource_Stop(object? sender, EventArgs e)
    {
        if (MotionBase is { IsSelfChecking: false, IsFrozen: false })
        {
            // Uses the same readiness check as the start handler; a frozen or self-checking
            // platform is not told to descend.
            MotionBase.Descend();
        }
    }

    private void SelectedGameSource_StartForRecording(object? sender, EventArgs e)
    {
        // Going through the property, not the field, creates the CSV file and its header and tells
        // the source the new state.
        IsRecording = true;
    }

    private void SelectedGameSource_StopForRecording(object? sender, EventArgs e)
    {
        IsRecording = false;
    }

    /// <summary>
    /// All nine axis flags start true. SendData replaces the value of any disabled axis with 0
    /// before cueing, for both manual and game data. For example, with IsRollEnable false and
    /// ManuallyRoll 10, the angle array becomes {0, pitch, yaw}.
    /// </summary>
    private Boolean _isPitchRateEnable = true;
    public Boolean IsPitchRateEnable
    {
        get { return _isPitchRateEnable; }
        set
        {
            if (_isPitchRateEnable == value) return;
            _isPitchRateEnable = value;
            OnPropertyChanged(nameof(IsPitchRateEnable));
        }
    }

    private Boolean _isRollRateEnable = true;
    public Boolean IsRollRateEnable
    {
        get { return _isRollRateEnable; }
        set
        {
            if (_isRollRateEnable == value) return;
            _isRollRateEnable = value;
            OnPropertyChanged(nameof(IsRollRateEnable));
        }
    }

    private Boolean _isYawRateEnable = true;
    public Boolean IsYawRateEnable
    {
        get { return _isYawRateEnable; }
        set
        {
            if (_isYawRateEnable == value) return;
            _isYawRateEnable = value;
            OnPropertyChanged(nameof(IsYawRateEnable));
        }
    }

    private Boolean _isPitchEnable = true;
    public Boolean IsPitchEnable
    {
        get { return _isPitchEnable; }
        set
        {
            if (_isPitchEnable == value) return;
            _isPitchEnable = value;
            OnPropertyChanged(nameof(IsPitchEnable));
        }
    }

    private Boolean _isRollEnable = true;
    public Boolean IsRollEnable
    {
        get { return _isRollEnable; }
        set
        {
            if (_isRollEnable == value) return;
            _isRollEnable = value;
            OnPropertyChanged(nameof(IsRollEnable));
        }
    }

    private Boolean _isYawEnable = true;
    public Boolean IsYawEnable
    {
        get { return _isYawEnable; }
        set
        {
            if (_isYawEnable == value) return;
            _isYawEnable = value;
            OnPropertyChanged(nameof(IsYawEnable));
        }
    }

    private Boolean _isAccSwayEnable = true;
    public Boolean IsAccSwayEnable
    {
        get { return _isAccSwayEnable; }
        set
        {
            if (_isAccSwayEnable == value) return;
            _isAccSwayEnable = value;
            OnPropertyChanged(nameof(IsAccSwayEnable));
        }
    }

    private Boolean _isAccSurgeEnable = true;
    public Boolean IsAccSurgeEnable
    {
        get { return _isAccSurgeEnable; }
        set
        {
            if (_isAccSurgeEnable == value) return;
            _isAccSurgeEnable = value;
            OnPropertyChanged(nameof(IsAccSurgeEnable));
        }
    }

    private Boolean _isAccHeaveEnable = true;
    public Boolean IsAccHeaveEnable
    {
        get { return _isAccHeaveEnable; }
        set
        {
            if (_isAccHeaveEnable == value) return;
            _isAccHeaveEnable = value;
            OnPropertyChanged(nameof(IsAccHeaveEnable));
        }
    }

    /// <summary>
    /// 收到从游戏传来的数据
    /// </summary>
    private void SelectedGameSource_DataReceived(object? sender, EventArgs e)
    {
        // The guard stops a stale event from a source that is no longer selected being reported to
        // the view.
        if (SelectedGameSource is null) return;
        RaiseDataReceived();
    }

    private void SelectedGameSource_SendData(object? sender, EventArgs e)
    {
        // Without GameSettings nothing is computed, logged or sent for that frame.
        if (SelectedGameSource?.GameSettings is null) return;
        float[] outData;
        if (IsManuallySetGameData)
        {
            // The three arrays are accelerations (surge, sway, heave), angles (roll, pitch, yaw)
            // and angular rates (roll, pitch, yaw), each masked by its enable flag.
            outData =
                Cueing.Calculate(
                    new double[] { IsAccSurgeEnable ? ManuallyAccSurge : 0, IsAccSwayEnable ? ManuallyAccSway : 0, IsAccHeaveEnable ? ManuallyAccHeave : 0 },
                    new double[] { IsRollEnable ? ManuallyRoll : 0, IsPitchEnable ? ManuallyPitch : 0, IsYawEnable ? ManuallyYaw : 0 },
                    new double[] { IsRollRateEnable ? ManuallyRollRate : 0, IsPitchRateEnable ? ManuallyPitchRate : 0, IsYawRateEnable ? ManuallyYawRate : 0 });
        }
        else
        {
            // Game mode reads the source's properties with the "2" suffix, in the same array order
            // and with the same masking as the manual branch.
            outData =
                Cueing.Calculate(
                    new double[] { IsAccSurgeEnable ? SelectedGameSource.AccSurge2 : 0f, IsAccSwayEnable ? SelectedGameSource.AccSway2 : 0f, IsAccHeaveEnable ? SelectedGameSource.AccHeave2 : 0f },
                    new double[] { IsRollEnable ? SelectedGameSource.Roll2 : 0f, IsPitchEnable ? SelectedGameSource.Pitch2 : 0f, IsYawEnable ? SelectedGameSource.Yaw2 : 0f },
                    new double[] { IsRollRateEnable ? SelectedGameSource.RollRate2 : 0f, IsPitchRateEnable ? SelectedGameSource.PitchRate2 : 0f, IsYawRateEnable ? SelectedGameSource.YawRate2 : 0f });
        }

        // Every computed frame is logged while recording, whether or not the platform below is
        // actually moved.
        if (IsRecording)
        {
            _csvLogger?.LogData(outData);
        }

        // Manual data bypasses the Working requirement. Either way the platform must be connected,
        // not self-checking and not frozen.
        if ((Working || IsManuallySetGameData) && MotionBase is { IsConnected: true, IsSelfChecking: false, IsFrozen: false })
        {
            // Frames are only applied while the platform's control word is the Run command, for
            // example after Start or after the re-issue in MotionBase_M2HReceived.
            if (MotionBase.ControlWord == eCommandWord.COMMAND_Run) 
            {
                // While DI2 is set the platform is not moved, but the monitor data below is still
                // sent.
                if (!MotionBase.DI2)
                {
                    // The first six computed values are passed to Move in array order.
                    MotionBase.Move(outData[0], outData[1], outData[2], outData[3], outData[4], outData[5]);
                }
                // The Var1x and Var2x fields always carry the source's raw values, even in manual
                // mode; only Var3x carries the computed output.
                if (MainSettings.Default.GameDataMonitor)
                {
                    UdpMonitor.Send(new MonitorData
                    {
                        Var11 = SelectedGameSource.AccSway2,
                        Var12 = SelectedGameSource.AccSurge2,
                        Var13 = SelectedGameSource.AccHeave2,
                        Var14 = SelectedGameSource.Pitch2,
                        Var15 = SelectedGameSource.Roll2,
                        Var16 = SelectedGameSource.Yaw2,
                        Var21 = SelectedGameSource.PitchRate2,
                        Var22 = SelectedGameSource.RollRate2,
                        Var23 = SelectedGameSource.YawRate2,
                        Var31 = outData[0],
                        Var32 = outData[1],
                        Var33 = outData[2],
                        Var34 = outData[3],
                        Var35 = outData[4],
                        Var36 = outData[5],
                    });
                }
            }
        }
    }

    /// <summary>
    /// 将给定值限制在[min,max]范围内
    /// </summary>
    /// <param name="input">要处理的值</param>
    /// <param name="min">范围下限</param>
    /// <param name="max">上限</param>
    /// <returns>处理后的值</returns>
    static float RangeOf(float input, float min, float max)
    {
        // The input is clamped into the range. For example, RangeOf(5, -1, 1) returns 1 and
        // RangeOf(-3, -1, 1) returns -1. A NaN input fails both comparisons and is returned
        // unchanged.
        if (input < min)
            return min;
        else if (input > max)
            return max;
        else return input;
    }

    /// <summary>
    /// M==>H通讯帧收到
    /// </summary>
    private void MotionBase_M2HReceived(object? sender, EventArgs e)
    {
        // Nothing is commanded while the platform is self-checking.
        if (!MotionBase.IsSelfChecking)
        {
            // DI2 takes priority and lowers the platform. Otherwise a working session with a
            // connected game re-issues Run whenever the status is not Running.
            if (MotionBase is { DI2: true }) MotionBase.Descend();
            else if (Working && SelectedGameSource is not null && SelectedGameSource.IsConnected && MotionBase.StatusWord != eState.STATE_Running && !MotionBase.DI2)
                MotionBase.Run();
        }
        // The selected source is ticked on every received frame, including during self-check and
        // when the frame triggered no command.
        SelectedGameSource?.Tick();
    }

    /// <summary>
    /// Only the setter changes this. The setter can also reset it to false itself when a license
    /// check fails.
    /// </summary>
    private Boolean _tryConnectToGame;
    /// <summary>
    /// 是否尝试连接到游戏
    /// </summary>
    public Boolean TryConnectToGame
    {
        get { return _tryConnectToGame; }
        set
        {
            // The equality guard also stops the nested false assignment below from recursing more
            // than once.
            if (_tryConnectToGame == value) return;
            // With no selected source, the new value is dropped and no change is raised, so the
            // property keeps its old value.
            if (SelectedGameSource is not null)
            {
                _tryConnectToGame = value;
                OnPropertyChanged(nameof(TryConnectToGame));
                if (_tryConnectToGame)
                {
                    // Connection is refused only when a license key is present and not valid; a
                    // blank key connects directly. Example: true is set and the key is invalid.
                    // The nested assignment then takes the false branch, which calls Disconnect,
                    // and afterwards the tip is shown.
                    if (!string.IsNullOrWhiteSpace(SelectedGameSource.LicenseKey) && !SelectedGameSource.IsValidLicensed)
                    {
                        TryConnectToGame = false;
                        ShowLicenseTip();
                    }
                    else
                    {
                        // Connect and Disconnect are only requested here; the connection flags
                        // change later through the source's Connected and Disconnected events.
                        SelectedGameSource?.Connect();
                    }
                }
                else
                    SelectedGameSource?.Disconnect();
            }
        }
    }

    /// <summary>
    /// 游戏库提示需要许可证
    /// </summary>
    void SelectedGameSource_LicenseMissing(object? sender, EventArgs e)
    {
        // The same tip is shown as for a failed license check in TryConnectToGame.
        ShowLicenseTip();
    }

    /// <summary>
    /// The dialog uses this window's MessageBoxManager when one is set and the default manager
    /// otherwise. Both button actions close it through the same choice.
    /// </summary>
    private void ShowLicenseTip()
    {
        if (SelectedGameSource is null) return;
        MessageBoxViewModel vm = new()
        {
            Title = CurrentPlatform.GetResource?.Invoke("LangResAuthorizationRequired") as string,
            Message = SelectedGameSource.LicenseMessage
        };
        vm.ButtonBehaviors.Add(new ButtonBehavior
        {
            ButtonContent = CurrentPlatform.GetResource?.Invoke("LangResShowLicense") as string,
            ClickAction = () =>
            {
                (MessageBoxManager ?? MessageBoxManager.Default).CloseMessageBox(vm);
                // The tip is closed before the license popup event is published.
                _ea.GetEvent<ShowLicensePopupEvent>().Publish();
            }
        });
        vm.ButtonBehaviors.Add(new ButtonBehavior()
        {
            ButtonContent = CurrentPlatform.GetResource?.Invoke("LangResOK") as string,
            IsDefault = true,
            ClickAction = () => (MessageBoxManager ?? MessageBoxManager.Default).CloseMessageBox(vm)
        });
        (MessageBoxManager ?? MessageBoxManager.Default).ShowMessageBox(vm);
    }

    /// <summary>
    /// 是否处于工作状态
    /// </summary>
    private Boolean working;

    /// <summary>
    /// The predicate keeps cueing parameters from being edited while Working is true or the source
    /// has no GameSettings. The observed properties make the button re-check when any of them
    /// change.
    /// </summary>
    private DelegateCommand? _showCueingPanelCommand;
    /// <summary>
    /// 显示运动参数设置
    /// </summary>
    public DelegateCommand ShowCueingPanelCommand
    {
        get
        {
            return _showCueingPanelCommand ?? (_showCueingPanelCommand =
                new DelegateCommand(ShowCueingPanel, () =>
                {
                    return !Working && SelectedGameSource?.GameSettings is not null;
                })
                .ObservesProperty(() => Working)
                .ObservesProperty(() => SelectedGameSource)
                .ObservesProperty(() => SelectedGameSource.GameSettings));
        }
    }

    /// <summary>
    /// One editor instance is reused for every opening and every source, and is refilled from
    /// GameSettings each time the dialog opens.
    /// </summary>
    readonly CueingViewModel _cueingViewModel = new();
    /// <summary>
    /// Resolved on the first opening and then cached, so later openings reuse the same view object.
    /// </summary>
    Object? _cueingView;
    private void ShowCueingPanel()
    {
        if (SelectedGameSource is null) return;
        Log.Information("Show game motion parameter panel: {0}", SelectedGameSource.Name);

        // Cueing is reloaded from the stored GameSettings first, so edits that were never applied
        // do not survive a close and reopen.
        LoadCueingSettings();
        _cueingView ??= _container.Resolve<Object>("CueingView");
        // The editor is refilled from the same GameSettings that were just loaded into Cueing.
        _cueingViewModel.ReloadFromGameSettings(SelectedGameSource.GameSettings);
        CurrentPlatform.SetDataContext?.Invoke(_cueingView, _cueingViewModel);
        MessageBoxViewModel vm = new()
        {
            Title = CurrentPlatform.GetResource?.Invoke("LangResCueingParameters") as string + "(" + SelectedGameSource.GameName + ")",
            Message = String.Empty,
            CustomizeContent = _cueingView,
            HorizontalScrollBarVisibility = MessageBox.Shared.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = MessageBox.Shared.ScrollBarVisibility.Auto
        };

        // The Reset button fills the editor with a fresh default settings object from the source.
        // Nothing reaches Cueing or GameSettings until Apply or Apply and save is clicked.
        vm.ButtonBehaviors.Add(new ButtonBehavior()
        {
            ButtonContent = CurrentPlatform.GetResource?.Invoke("LangResReset") as string,
            Tooltip = CurrentPlatform.GetResource?.Invoke("LangResCueingResetTip") as string,
            ClickAction = () =>
            {
                var vm = SelectedGameSource.NewDefaultGameSettings();
                _cueingViewModel.ReloadFromGameSettings(vm);
            }
        });
        // Apply changes the session only: GameSettings is updated in memory and Cueing is
        // reloaded, but nothing is written to storage.
        vm.ButtonBehaviors.Add(new ButtonBehavior()
        {
            ButtonContent = CurrentPlatform.GetResource?.Invoke("LangResApply") as string,
            Tooltip = CurrentPlatform.GetResource?.Invoke("LangResCueingApplyTip") as string,
            ClickAction = () =>
            {
                Log.Information("Apply game motion parameters: {0}", SelectedGameSource.Name);
                // 同时写入 Cueing 静态实例与 GameSettings，
                // 确保本次会话的 UI 变更在关闭对话框后不会被游戏数据流使用的 GameSettings 旧值覆盖。
                ApplyCueingSettings();
            }
        });
        // ApplyCueingSettings already writes the editor into GameSettings. SaveCueingSettings
        // copies the same values again and then persists them.
        vm.ButtonBehaviors.Add(new ButtonBehavior()
        {
            ButtonContent = CurrentPlatform.GetResource?.Invoke("LangResApplyAndSave") as string,
            Tooltip = CurrentPlatform.GetResource?.Invoke("LangResCueingApplyAndSaveTip") as string,
            ClickAction = () =>
            {
                Log.Information("Save and apply game motion parameters: {0}", SelectedGameSource.Name);
                ApplyCueingSettings();
                SaveCueingSettings();
            }
        });
        // IsCancel makes this the button that Escape-style cancellation triggers. It only closes
        // the dialog and leaves unapplied edits unused.
        vm.ButtonBehaviors.Add(new ButtonBehavior()
        {
            ButtonContent = CurrentPlatform.GetResource?.Invoke("LangResClose") as string,
            Tooltip = CurrentPlatform.GetResource?.Invoke("LangResCueingCloseTip") as string,
            IsCancel = true,
            ClickAction = () => (MessageBoxManager ?? MessageBoxManager.Default).CloseMessageBox(vm)
        });
        (MessageBoxManager ?? MessageBoxManager.Default).ShowMessageBox(vm);
    }

    /// <summary>
    /// Every value, including the mode, is copied from the selected source's GameSettings into the
    /// static Cueing class. Without GameSettings, Cueing keeps what it had.
    /// </summary>
    private void LoadCueingSettings()
    {
        if (SelectedGameSource?.GameSettings is null) return;
        Log.Information("Load motion parameters for game: {0}", SelectedGameSource.Name);
        Cueing.Mode = SelectedGameSource.GameSettings.CueingMode;
        Cueing.KSurgePitch = SelectedGameSource.GameSettings.CueingSetting.KpSurgeToPitch;
        Cueing.KSwayRoll = SelectedGameSource.GameSettings.CueingSetting.KpSwayToRoll;
        Cueing.DeadZone = SelectedGameSource.GameSettings.CueingSetting.DeadZone;
        Cueing.Clipping = SelectedGameSource.GameSettings.CueingSetting.Clipping;
        Cueing.KpHeave = SelectedGameSource.GameSettings.CueingSetting.KpHeave;
        Cueing.KpSway = SelectedGameSource.GameSettings.CueingSetting.KpSway;
        Cueing.KpSurge = SelectedGameSource.GameSettings.CueingSetting.KpSurge;
        Cueing.KpPitch = SelectedGameSource.GameSettings.CueingSetting.KpPitch;
        Cueing.KpRoll = SelectedGameSource.GameSettings.CueingSetting.KpRoll;
        Cueing.KpYaw = SelectedGameSource.GameSettings.CueingSetting.KpYaw;
        Cueing.HighPassDamping = SelectedGameSource.GameSettings.CueingSetting.HighPassDamping;
        Cueing.HighPassCutoffFrequency1 = SelectedGameSource.GameSettings.CueingSetting.HighPassCutoffFrequency;
        Cueing.HighPassCutoffFrequency2 = SelectedGameSource.GameSettings.CueingSetting.HighPassCutoffFrequency2;
        Cueing.HighPassIntegratorOrder = SelectedGameSource.GameSettings.CueingSetting.HighPassIntegratorOrder;
        Cueing.LowPassDamping = SelectedGameSource.GameSettings.CueingSetting.LowPassDamping;
        Cueing.LowPassCutoffFrequency = SelectedGameSource.GameSettings.CueingSetting.LowPassCutoffFrequency;
        Cueing.DirectAccLpCutoffFrequency = SelectedGameSource.GameSettings.CueingSetting.DirectAccLpCutoffFrequency;
        Cueing.CoefKpPitch = SelectedGameSource.GameSettings.CueingSetting.CoefKpPitch;
        Cueing.CoefKpRoll = SelectedGameSource.GameSettings.CueingSetting.CoefKpRoll;
        Cueing.MaxVel = SelectedGameSource.GameSettings.CueingSetting.MaxVel;
        Cueing.WashoutRate = SelectedGameSource.GameSettings.CueingSetting.WashoutRate;
        Cueing.AngleHighPassDamping = SelectedGameSource.GameSettings.CueingSetting.AngleHighPassDamping;
        Cueing.AngleHighPassCutoffFrequency = SelectedGameSource.GameSettings.CueingSetting.AngleHighPassCutoffFrequency;
        // Called after all parameters are set, so the high-pass filter integrator is rebuilt from
        // the new values rather than the old ones.
        Cueing.ReloadHpFilterIntegrator();
    }

    /// <summary>
    /// GameSettings is updated first and Cueing second. In both, indexes 0 to 2 of DeadZone and
    /// Clipping are the X, Y and Z accelerations, and indexes 3 to 5 are the X, Y and Z angular
    /// rates.
    /// </summary>
    private void ApplyCueingSettings()
    {
        CueingVmToGameSettings();
        Cueing.Mode = _cueingViewModel.CueingMode;
        Cueing.KSurgePitch = _cueingViewModel.KpSurgeToPitch;
        Cueing.KSwayRoll = _cueingViewModel.KpSwayToRoll;
        Cueing.DeadZone[0] = _cueingViewModel.AccXDeadZone;
        Cueing.DeadZone[1] = _cueingViewModel.AccYDeadZone;
        Cueing.DeadZone[2] = _cueingViewModel.AccZDeadZone;
        Cueing.DeadZone[3] = _cueingViewModel.AngleRateXDeadZone;
        Cueing.DeadZone[4] = _cueingViewModel.AngleRateYDeadZone;
        Cueing.DeadZone[5] = _cueingViewModel.AngleRateZDeadZone;
        Cueing.Clipping[0] = _cueingViewModel.AccXClipping;
        Cueing.Clipping[1] = _cueingViewModel.AccYClipping;
        Cueing.Clipping[2] = _cueingViewModel.AccZClipping;
        Cueing.Clipping[3] = _cueingViewModel.AngleRateXClipping;
        Cueing.Clipping[4] = _cueingViewModel.AngleRateYClipping;
        Cueing.Clipping[5] = _cueingViewModel.AngleRateZClipping;
        Cueing.KpHeave = _cueingViewModel.KpHeave;
        Cueing.KpSway = _cueingViewModel.KpSway;
        Cueing.KpSurge = _cueingViewModel.KpSurge;
        Cueing.KpPitch = _cueingViewModel.KpPitch;
        Cueing.KpRoll = _cueingViewModel.KpRoll;
        Cueing.KpYaw = _cueingViewModel.KpYaw;
        Cueing.HighPassDamping = _cueingViewModel.HighPassDamping;
        Cueing.HighPassCutoffFrequency1 = _cueingViewModel.HighPassCutoffFrequency1;
        Cueing.HighPassCutoffFrequency2 = _cueingViewModel.HighPassCutoffFrequency2;
        Cueing.HighPassIntegratorOrder = _cueingViewModel.HighPassIntegratorOrder;
        Cueing.LowPassDamping = _cueingViewModel.LowPassDamping;
        Cueing.LowPassCutoffFrequency = _cueingViewModel.LowPassCutoffFrequency;
        Cueing.DirectAccLpCutoffFrequency = _cueingViewModel.DirectAccLpCutoffFrequency;
        Cueing.CoefKpPitch = _cueingViewModel.CoefKpPitch;
        Cueing.CoefKpRoll = _cueingViewModel.CoefKpRoll;
        Cueing.MaxVel = _cueingViewModel.MaxVel;
        Cueing.WashoutRate = _cueingViewModel.WashoutRate;
        Cueing.AngleHighPassDamping = _cueingViewModel.AngleHighPassDamping;
        Cueing.AngleHighPassCutoffFrequency = _cueingViewModel.AngleHighPassCutoffFrequency;
        // As in LoadCueingSettings, the rebuild comes last so it sees every parameter assigned
        // above.
        Cueing.ReloadHpFilterIntegrator();
    }

    /// <summary>
    /// The guard returns early with no GameSettings; otherwise the editor values are copied once
    /// more before GameSettings.Save persists them.
    /// </summary>
    private void SaveCueingSettings()
    {
        if (SelectedGameSource?.GameSettings is null) return;
        CueingVmToGameSettings();
        SelectedGameSource.GameSettings.Save();
    }

    /// <summary>
    /// 将运动参数界面的值写回当前游戏设置
    /// </summary>
    private void CueingVmToGameSettings()
    {
        // With no GameSettings nothing is written back. ApplyCueingSettings still goes on to
        // update Cueing from the editor.
        if (SelectedGameSource?.GameSettings is null) return;
        // The properties below are written into the CueingSetting object held by the current
        // GameSettings, not into a copy of it.
        var setting = SelectedGameSource.GameSettings.CueingSetting;
        setting.KpSurgeToPitch = _cueingViewModel.KpSurgeToPitch;
        setting.KpSwayToRoll = _cueingViewModel.KpSwayToRoll;
        setting.DeadZone[0] = _cueingViewModel.AccXDeadZone;
        setting.DeadZone[1] = _cueingViewModel.AccYDeadZone;
        setting.DeadZone[2] = _cueingViewModel.AccZDeadZone;
        setting.DeadZone[3] = _cueingViewModel.AngleRateXDeadZone;
        setting.DeadZone[4] = _cueingViewModel.AngleRateYDeadZone;
        setting.DeadZone[5] = _cueingViewModel.AngleRateZDeadZone;
        setting.Clipping[0] = _cueingViewModel.AccXClipping;
        setting.Clipping[1] = _cueingViewModel.AccYClipping;
        setting.Clipping[2] = _cueingViewModel.AccZClipping;
        setting.Clipping[3] = _cueingViewModel.AngleRateXClipping;
        setting.Clipping[4] = _cueingViewModel.AngleRateYClipping;
        setting.Clipping[5] = _cueingViewModel.AngleRateZClipping;
        setting.KpHeave = _cueingViewModel.KpHeave;
        setting.KpSway = _cueingViewModel.KpSway;
        setting.KpSurge = _cueingViewModel.KpSurge;
        setting.KpPitch = _cueingViewModel.KpPitch;
        setting.KpRoll = _cueingViewModel.KpRoll;
        setting.KpYaw = _cueingViewModel.KpYaw;
        setting.HighPassIntegratorOrder = _cueingViewModel.HighPassIntegratorOrder;
        setting.HighPassDamping = _cueingViewModel.HighPassDamping;
        setting.HighPassCutoffFrequency = _cueingViewModel.HighPassCutoffFrequency1;
        setting.HighPassCutoffFrequency2 = _cueingViewModel.HighPassCutoffFrequency2;
        setting.LowPassDamping = _cueingViewModel.LowPassDamping;
        setting.LowPassCutoffFrequency = _cueingViewModel.LowPassCutoffFrequency;
        setting.DirectAccLpCutoffFrequency = _cueingViewModel.DirectAccLpCutoffFrequency;
        setting.CoefKpPitch = _cueingViewModel.CoefKpPitch;
        setting.CoefKpRoll = _cueingViewModel.CoefKpRoll;
        setting.MaxVel = _cueingViewModel.MaxVel;
        setting.WashoutRate = _cueingViewModel.WashoutRate;
        setting.AngleHighPassDamping = _cueingViewModel.AngleHighPassDamping;
        setting.AngleHighPassCutoffFrequency = _cueingViewModel.AngleHighPassCutoffFrequency;
    }

    /// <summary>
    /// 是否正在运行
    /// </summary>
    public Boolean Working
    {
        get { return working; }
        // The private setter means only Start, Stop and a platform freeze change this value.
        private set
        {
            if (working == value) return;
            working = value;
            // StartCommand and ShowCueingPanelCommand observe Working, and StopCommand's
            // ObservesCanExecute reacts to the Working notification raised below.
            OnPropertyChanged(nameof(ShowCueingPanelCommand));
            OnPropertyChanged(nameof(StartCommand));
            OnPropertyChanged(nameof(Working));
        }
    }

    private DelegateCommand? _startCommand;
    /// <summary>
    /// 开始
    /// </summary>
    public DelegateCommand StartCommand
    {
        get
        {
            return _startCommand ?? (_startCommand =
                new DelegateCommand(Start, () =>
                {
                    // The property pattern also rejects a null MotionBase. The observed properties
                    // make the Start button re-check whenever any of these inputs change.
                    return !Working && MotionBase is { IsConnected: true, IsSelfChecking: false, IsFrozen: false } && IsGameSourceConnected;
                })
                .ObservesProperty(() => Working)
                .ObservesProperty(() => MotionBase.IsConnected)
                .ObservesProperty(() => IsGameSourceConnected)
                .ObservesProperty(() => MotionBase.IsSelfChecking)
                .ObservesProperty(() => MotionBase.IsFrozen));
        }
    }

    /// <summary>
    /// 开始计算运动
    /// </summary>
    public void Start()
    {
        // Working is set before Run, so the first frame that sees the Run control word is already
        // allowed to move the platform.
        Working = true;
        MotionBase.Run();
    }

    private DelegateCommand? _stopCommand;
    /// <summary>
    /// 停止
    /// </summary>
    public DelegateCommand StopCommand
    {
        get
        {
            // Stop can execute exactly when Working is true.
            return _stopCommand ?? (_stopCommand = 
                new DelegateCommand(Stop)
                .ObservesCanExecute(() => Working));
        }
    }

    /// <summary>
    /// 停止计算运动
    /// </summary>
    public void Stop()
    {
        // Stopping only clears Working. It does not descend the platform, but M2HReceived stops
        // re-issuing Run and SendData stops calling Move unless manual data is on.
        Working = false;
    }

    private DelegateCommand? _helpCommand;
    /// <summary>
    /// 帮助命令，显示游戏专用帮助文档
    /// </summary>
    public DelegateCommand HelpCommand
    {
        get
        {
            // Help is offered only for a selected source with a non-blank UserManual.
            return _helpCommand ?? (_helpCommand = new DelegateCommand(Help,
                () =>
                {
                    return SelectedGameSource is not null
                        && !String.IsNullOrWhiteSpace(SelectedGameSource.UserManual);
                })
                .ObservesProperty(() => SelectedGameSource));
        }
    }

    /// <summary>
    /// 显示游戏专用帮助文档
    /// </summary>
    private void Help()
    {
        // The CanExecute condition is checked again, so a direct call with no manual does nothing.
        if (SelectedGameSource is null || String.IsNullOrWhiteSpace(SelectedGameSource.UserManual)) return;
        try
        {
            // The manual is looked for in a "User Manual" folder under the application's base
            // directory. Shell execution opens it with the viewer registered for its file type.
            var helpPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "User Manual", SelectedGameSource.UserManual);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = helpPath,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            // Failures such as a missing file go to the shared exception handler under the tag
            // "HelpCommand" instead of escaping the command.
            ExceptionHandler.Default.HandleException(ex, "HelpCommand").Forget();
        }
    }

    /// <summary>
    /// 清理
    /// </summary>
    public void Dispose()
    {
        // Every source in the static GameSources collection is disposed, whether selected or not.
        // After that the CSV logger is released, if one is open.
        foreach (GameSourceBase gameDataSource in GameSources)
        {
            gameDataSource.Dispose();
        }
        _csvLogger?.Dispose();
    }
}
