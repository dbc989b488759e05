/*
 * Wraps whichever game source is currently running, so the rest of the host can treat it as one
 * source. A timer polls the process list every two seconds while not connected and picks the first
 * candidate from Initialize whose ProcessName is running. The RunningGameSource setter does the
 * switch: it detaches and disconnects the old source, raises change notifications for every
 * forwarded property, attaches to the new one and connects it if Connect was called earlier. After
 * that, the event handlers mirror the chosen source's connection state and motion values onto this
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Timers;
using MotionHost.ViewModels;
using MotionHost.ViewModels.Settings.GameSourceSettings;
using Serilog;

namespace MotionHost.Modules.GameData.ViewModels;

public class GameSourceAuto : GameSourceBase
{
    /// <summary>
    /// Created lazily on the first read of Default. Because the constructor starts the timer, that
    /// first read also starts the process polling.
    /// </summary>
    private static GameSourceAuto _default = null;
    public static GameSourceAuto Default
    {
        get
        {
            return _default ?? (_default = new GameSourceAuto());
        }
    }
    /// <summary>
    /// Returns null while no game is detected; callers must handle that.
    /// </summary>
    public override GameSettings GameSettings
    {
        get
        {
            return RunningGameSource?.GameSettings;
        }
    }

    public override string ProcessName { get; } = "";

    /// <summary>
    /// Candidate sources, in priority order, filled only by Initialize. Until Initialize runs, the
    /// list is empty and no game can be detected.
    /// </summary>
    private readonly ObservableCollection<GameSourceBase> GameSources = [];
    /// <summary>
    /// Polling interval of 2000 ms; the handler stops and restarts the timer around each scan.
    /// </summary>
    private readonly System.Timers.Timer _timer = new(2000);

    /// <summary>
    /// Sets the initial name with no game yet and starts polling at once.
    /// </summary>
    private GameSourceAuto() : base(null) // 允许null
    {
        UpdateName();
        _timer.Elapsed += Timer_Elapsed;
        _timer.Start();
    }

    /// <summary>
    /// Builds the display name from the localized resource "LangResAuto". When a source is running,
    /// its name is appended in parentheses, so a running source named "X" yields the resource text
    /// followed by "(X)".
    /// </summary>
    public void UpdateName()
    {
        if (_runningGameSource is not null)
        {
            Name = ((Func<string, object>)CrossPlatform.CurrentPlatform.GetResource)?.Invoke("LangResAuto") + "(" + _runningGameSource.Name + ")";
        }
        else
        {
            Name = (string)((Func<string, object>)CrossPlatform.CurrentPlatform.GetResource)?.Invoke("LangResAuto");
        }
    }

    public override string GameName
    {
        get
        {
            if (RunningGameSource is null) { return string.Empty; }
            return RunningGameSource.Name;
        }
    }

    /// <summary>
    /// Replaces the whole candidate list. This instance is skipped if passed in, so the wrapper can
    /// never pick itself as the running source.
    /// </summary>
    public void Initialize(IEnumerable<GameSourceBase> sources)
    {
        GameSources.Clear();
        foreach (var item in sources)
        {
            if (item == this) { continue; }
            GameSources.Add(item);
        }
    }

    /// <summary>
    /// Stops the timer for the duration of the scan, so scans never overlap even when enumerating
    /// processes takes longer than the interval.
    /// </summary>
    private void Timer_Elapsed(object? sender, ElapsedEventArgs e)
    {
        _timer.Stop();
        try
        {
            // Scans only while not connected. A connected source is kept even if its process
            // exits, until a disconnect clears IsConnected.
            if (!IsConnected)
            {
                var processNames = GetRunningProcessNames();
                foreach (var gameSource in GameSources)
                {
                    // The first match in list order wins. If no candidate's process is running,
                    // the running source is cleared.
                    if (processNames.Contains(gameSource.ProcessName))
                    {
                        RunningGameSource = gameSource;
                        // The finally block still runs on this return, so polling continues after
                        // a match.
                        return;
                    }
                }
                RunningGameSource = null;
            }
        }
        catch (Exception ex)
        {
            // A failed scan is only logged; the next tick retries.
            Log.Warning(ex, "GameSourceAuto process check failed");
        }
        finally
        {
            _timer.Start();
        }
    }

    /// <summary>
    /// Collects every running process name into a case-insensitive set, so "gta5" and "GTA5" match
    /// alike. Every Process object is disposed in the finally block, even if reading a name throws.
    /// </summary>
    private static HashSet<string> GetRunningProcessNames()
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var processes = Process.GetProcesses();
        try
        {
            foreach (var p in processes)
            {
                names.Add(p.ProcessName);
            }
        }
        finally
        {
            foreach (var p in processes)
            {
                p.Dispose();
            }
        }
        return names;
    }

    GameSourceBase _runningGameSource = null;
    /// <summary>
    /// All switching between games happens in this setter, which the timer thread calls on each
    /// scan.
    /// </summary>
    private GameSourceBase RunningGameSource
    {
        get
        {
            return _runningGameSource;
        }
        set
        {
            // Repeated scans that find the same game every two seconds are no-ops here, so the
            // current source is not disconnected and reconnected.
            if (Equals(_runningGameSource, value)) { return; }
            if (_runningGameSource is not null && value is not null)
            {
                Log.Information("GameSourceAuto RunningGameSource Changed. {0} -> {1}", _runningGameSource.Name, value.Name);
            }
            else if (_runningGameSource is not null)
            {
                Log.Information("GameSourceAuto RunningGameSource Changed. {0} -> NULL", _runningGameSource.Name);
            }
            else if (value is not null)
            {
                Log.Information("GameSourceAuto RunningGameSource Changed. NULL -> {0}", value.Name);
            }

            // Handlers are removed before Disconnect, so any Stop or Disconnected events the old
            // source raises while shutting down are not forwarded by this wrapper.
            if (_runningGameSource is not null)
            {
                _runningGameSource.Connected -= RunningGameSource_Connected;
                _runningGameSource.Disconnected -= RunningGameSource_Disconnected;
                _runningGameSource.Start -= RunningGameSource_Start;
                _runningGameSource.Stop -= RunningGameSource_Stop;
                _runningGameSource.DataReceived -= RunningGameSource_DataReceived;
                _runningGameSource.SendData -= RunningGameSource_SendData;
                _runningGameSource.Disconnect();
            }

            _runningGameSource = value;
            // Raised only after the field is assigned, because these getters read
            // RunningGameSource and listeners must see the new values.
            OnPropertyChanged(nameof(GameSettings));
            OnPropertyChanged(nameof(GameName));
            OnPropertyChanged(nameof(LicenseKey));
            OnPropertyChanged(nameof(IsValidLicensed));
            OnPropertyChanged(nameof(IsLicensed));
            OnPropertyChanged(nameof(ExpirationDate));
            OnPropertyChanged(nameof(RunningGameSource));
            UpdateName();

            if (_runningGameSource is not null)
            {
                _runningGameSource.Connected += RunningGameSource_Connected;
                _runningGameSource.Disconnected += RunningGameSource_Disconnected;
                _runningGameSource.Start += RunningGameSource_Start;
                _runningGameSource.Stop += RunningGameSource_Stop;
                _runningGameSource.DataReceived += RunningGameSource_DataReceived;
                _runningGameSource.SendData += RunningGameSource_SendData;
                // IsWorking is true once Connect has been called and no Disconnect has followed,
                // so a game detected later connects automatically.
                if (IsWorking)
                {
                    // A non-empty license key that is not valid blocks connecting and raises
                    // LicenseMissing instead. An empty key connects without any license check.
                    if (!string.IsNullOrWhiteSpace(LicenseKey) && !IsValidLicensed)
                    {
                        RaiseLicenseMissing();
                    }
                    else
                    {
                        RunningGameSource?.Connect();
                    }
                }
                // Raised for every newly set non-null source, whether or not it was connected.
                RaiseLoadCueing();
            }
        }
    }



    /// <summary>
    /// Clears IsConnecting, which also re-enables the guard in Connect.
    /// </summary>
    private void RunningGameSource_Connected(object? sender, EventArgs e)
    {
        Log.Information("GameSourceAuto RunningGameSource_Connected");
        IsConnecting = false;
        IsConnected = true;
        RaiseConnected();
    }

    private void RunningGameSource_Disconnected(object? sender, EventArgs e)
    {
        Log.Information("GameSourceAuto RunningGameSource_Disconnected");
        IsConnecting = false;
        IsConnected = false;
        RaiseDisconnected();
    }

    private void RunningGameSource_Start(object? sender, EventArgs e)
    {
        Log.Information("GameSourceAuto RunningGameSource_Start");
        RaiseStart();
    }

    private void RunningGameSource_Stop(object? sender, EventArgs e)
    {
        Log.Information("GameSourceAuto RunningGameSource_Stop");
        RaiseStop();
    }

    /// <summary>
    /// Copies the nine raw motion values from the running source before re-raising, so subscribers
    /// read them from this instance.
    /// </summary>
    private void RunningGameSource_DataReceived(object? sender, EventArgs e)
    {
        if (_runningGameSource is not null)
        {
            Pitch = _runningGameSource.Pitch;
            Roll = _runningGameSource.Roll;
            Yaw = _runningGameSource.Yaw;
            PitchRate = _runningGameSource.PitchRate;
            RollRate = _runningGameSource.RollRate;
            YawRate = _runningGameSource.YawRate;
            AccSway = _runningGameSource.AccSway;
            AccSurge = _runningGameSource.AccSurge;
            AccHeave = _runningGameSource.AccHeave;
        }
        RaiseDataReceived();
    }

    /// <summary>
    /// Mirrors the smoothed second set of values. Tick calls the running source's Tick, which
    /// raises SendData, which lands here and is re-raised.
    /// </summary>
    private void RunningGameSource_SendData(object? sender, EventArgs e)
    {
        if (_runningGameSource is not null)
        {
            Pitch2 = _runningGameSource.Pitch2;
            Roll2 = _runningGameSource.Roll2;
            Yaw2 = _runningGameSource.Yaw2;
            PitchRate2 = _runningGameSource.PitchRate2;
            RollRate2 = _runningGameSource.RollRate2;
            YawRate2 = _runningGameSource.YawRate2;
            AccSway2 = _runningGameSource.AccSway2;
            AccSurge2 = _runningGameSource.AccSurge2;
            AccHeave2 = _runningGameSource.AccHeave2;
        }
        RaiseSendData();
    }

    /// <summary>
    /// IsWorking is set before the guard, so even a repeated call marks the wrapper as wanting a
    /// connection. If no game is running yet, IsConnecting stays true until a source connects; the
    /// setter will connect that source.
    /// </summary>
    public override void Connect()
    {
        Log.Information("GameSourceAuto Connect");
        IsWorking = true;
        if (IsConnecting) { return; }
        IsConnecting = true;
        RunningGameSource?.Connect();
    }

    /// <summary>
    /// Clears all three flags, so the timer resumes scanning and a later detection will not
    /// auto-connect.
    /// </summary>
    public override void Disconnect()
    {
        Log.Information("GameSourceAuto Disconnect");
        IsWorking = false;
        IsConnecting = false;
        IsConnected = false;
        RunningGameSource?.Disconnect();
    }

    /// <summary>
    /// Throws when no game is detected, because there is no source to supply defaults.
    /// </summary>
    public override GameSettings NewDefaultGameSettings()
    {
        if (RunningGameSource is null) { throw new NullReferenceException(nameof(RunningGameSource)); }
        return RunningGameSource.NewDefaultGameSettings();
    }

    /// <summary>
    /// Does nothing while no game is detected.
    /// </summary>
    public override void Tick()
    {
        RunningGameSource?.Tick();
    }

    public override void NavigatedTo()
    {

    }

    public override void NavigatedFrom()
    {

    }

    /// <summary>
    /// Forwards to the running source. With none, it yields "" here, false for both licensed checks
    /// and null for the expiration date.
    /// </summary>
    public override string LicenseKey
    {
        get
        {
            if (RunningGameSource is not null)
            {
                return RunningGameSource.LicenseKey;
            }
            return "";
        }
    }

    public override bool IsValidLicensed
    {
        get
        {
            if (RunningGameSource is not null)
            {
                return RunningGameSource.IsValidLicensed;
            }
            return false;
        }
    }

    public override bool IsLicensed
    {
        get
        {
            if (RunningGameSource is not null)
            {
                return RunningGameSource.IsLicensed;
            }
            return false;
        }
    }
    public override DateTime? ExpirationDate
    {
        get
        {
            return RunningGameSource?.ExpirationDate;
        }
    }
}
