/*
 * Abstract view-model base for a game data source. Subclasses implement the lifecycle (Connect,
 * Disconnect, the navigation hooks and Tick), while this class loads the settings object in its
 * constructor and exposes telemetry values, connection flags and licence state as change-notifying
 * properties. Subclasses move state through the protected setters and the Raise helpers, which
 * fire the matching events to outside subscribers. The licence properties search
 * LicenseStatus.Default by LicenseKey on every read, so nothing is cached. This class raises a
 * change notification for LicenseMessage only when Name changes, so a licence change on its own
 * announces nothing from here.
 */
using System.Linq;
using MotionHost.Core;
using MotionHost.ViewModels;
using MotionHost.ViewModels.Settings;
using MotionHost.ViewModels.Settings.GameSourceSettings;
using System;
using MessageBox.Shared;

namespace MotionHost.Modules.GameData.ViewModels;

/// <summary>
/// Common state for all game sources. Every property setter raises PropertyChanged only when the
/// value actually changes.
/// </summary>
public abstract class GameSourceBase : ViewModelBase, IDisposable
{
    /// <summary>
    /// Defaults to an empty string; subclasses override it only when they have text to show.
    /// </summary>
    public virtual string UserManual { get; } = string.Empty;
    public abstract string ProcessName { get; }
    public abstract GameSettings NewDefaultGameSettings();
    public abstract void Connect();
    public abstract void Disconnect();
    public abstract void NavigatedTo();
    public abstract void NavigatedFrom();
    /// <summary>
    /// Picks the module licence entry in IsLicensed and ExpirationDate; a blank or whitespace value
    /// makes LicenseMessage return an empty string.
    /// </summary>
    public abstract string LicenseKey { get; }
    /// <summary>
    /// Abstract with no caller in this class; each subclass decides what a single step does.
    /// </summary>
    public abstract void Tick();
    /// <summary>
    /// Starts empty rather than null, so Name and GameName read as an empty string until a subclass
    /// assigns a value.
    /// </summary>
    string name = string.Empty;

    /// <summary>
    /// gameSettings may be null. If Load throws, the user is told the file is corrupt, and the
    /// settings object is still kept in whatever state Load left it.
    /// </summary>
    protected GameSourceBase(GameSettings gameSettings)
    {
        // A null argument skips Load entirely and leaves GameSettings null, so readers of
        // GameSettings must allow for null.
        if (gameSettings is not null)
        {
            try
            {
                // Any exception type is caught, so a failed load never escapes the constructor and
                // the subclass constructor still runs.
                gameSettings.Load();
            }
            catch (Exception)
            {
                // Both resource strings carry a {fileName} placeholder, replaced with the settings
                // storage file name.
                MessageBoxManagerExt.ShowOkMessage(MessageBoxManager.Default,
                    (((Func<string, object>)CrossPlatform.CurrentPlatform.GetResource).Invoke("LangResJsonFileFormatError") as string)
                    .Replace("{fileName}", gameSettings.StorageFileName),
                    (((Func<string, object>)CrossPlatform.CurrentPlatform.GetResource).Invoke("LangResJsonFileCorrupted") as string)
                    .Replace("{fileName}", gameSettings.StorageFileName)
                );
            }
        }
        // GameSettings has no setter, so this is its only assignment; an override of the virtual
        // getter can still return some other object.
        GameSettings = gameSettings;
    }

    public string Name
    {
        get
        {
            return name;
        }
        protected set
        {
            // GameName and LicenseMessage are derived from Name, so they are refreshed along with
            // it.
            if (string.Equals(name, value, StringComparison.Ordinal)) { return; }
            // The comparison above is ordinal, so a case-only edit such as "abc" to "ABC" still
            // counts as a change and raises all three notifications.
            name = value;
            OnPropertyChanged(nameof(GameName));
            OnPropertyChanged(nameof(LicenseMessage));
            OnPropertyChanged(nameof(Name));
        }
    }

    /// <summary>
    /// The Name setter raises the change notification for GameName, so an override that derives
    /// GameName from anything other than Name gets no notification when that other value changes.
    /// </summary>
    public virtual string GameName
    {
        get
        {
            return Name;
        }
    }

    public virtual GameSettings GameSettings
    {
        get;
    }

    /// <summary>
    /// Each Raise helper calls its handlers synchronously on the caller's thread and does nothing
    /// when no handler is attached.
    /// </summary>
    public event EventHandler? Connected;
    protected void RaiseConnected()
    {
        Connected?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? Disconnected;
    protected void RaiseDisconnected()
    {
        Disconnected?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? Start;
    protected void RaiseStart()
    {
        Start?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? Stop;
    protected void RaiseStop()
    {
        Stop?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? DataReceived;
    protected void RaiseDataReceived()
    {
        // Counted before the handlers run, so handlers see the count including this packet.
        ++ReceiveCount;
        // ReceiveCount is incremented through its private setter, so its PropertyChanged fires
        // before the DataReceived handlers run.
        DataReceived?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? SendData;
    protected void RaiseSendData()
    {
        SendData?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? LoadCueing;
    protected void RaiseLoadCueing()
    {
        LoadCueing?.Invoke(this, EventArgs.Empty);
    }

    bool isRecording = false;
    /// <summary>
    /// Public setter that only stores the flag and notifies; the StartForRecording and
    /// StopForRecording events are raised separately, through the helpers below.
    /// </summary>
    public bool IsRecording
    {
        get
        {
            return isRecording;
        }
        set
        {
            if (isRecording == value) { return; }
            isRecording = value;
            OnPropertyChanged(nameof(IsRecording));
        }
    }
    public event EventHandler? StartForRecording;
    protected void RaiseStartForRecording()
    {
        StartForRecording?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? StopForRecording;
    protected void RaiseStopForRecording()
    {
        StopForRecording?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Changed only by RaiseDataReceived, one step per call, and never reset in this class.
    /// </summary>
    long receiveCount = 0;
    public long ReceiveCount
    {
        get
        {
            return receiveCount;
        }
        private set
        {
            if (receiveCount == value) { return; }
            receiveCount = value;
            OnPropertyChanged(nameof(ReceiveCount));
        }
    }

    /// <summary>
    /// The received motion values (angles, angular rates and the three acceleration axes) share one
    /// pattern: a public setter that compares with ==, stores the value and raises a notification
    /// under its own property name.
    /// </summary>
    float pitch;
    public float Pitch
    {
        get
        {
            return pitch;
        }
        set
        {
            // Float equality: a NaN never equals itself, so setting NaN raises PropertyChanged on
            // every assignment.
            if (pitch == value) { return; }
            pitch = value;
            OnPropertyChanged(nameof(Pitch));
        }
    }

    float roll;
    public float Roll
    {
        get
        {
            return roll;
        }
        set
        {
            if (roll == value) { return; }
            roll = value;
            OnPropertyChanged(nameof(Roll));
        }
    }

    float yaw;
    public float Yaw
    {
        get
        {
            return yaw;
        }
        set
        {
            if (yaw == value) { return; }
            yaw = value;
            OnPropertyChanged(nameof(Yaw));
        }
    }

    float pitchRate;
    public float PitchRate
    {
        get
        {
            return pitchRate;
        }
        set
        {
            if (pitchRate == value) { return; }
            pitchRate = value;
            OnPropertyChanged(nameof(PitchRate));
        }
    }

    float rollRate;
    public float RollRate
    {
        get
        {
            return rollRate;
        }
        set
        {
            if (rollRate == value) { return; }
            rollRate = value;
            OnPropertyChanged(nameof(RollRate));
        }
    }

    float yawRate;
    public float YawRate
    {
        get
        {
            return yawRate;
        }
        set
        {
            if (yawRate == value) { return; }
            yawRate = value;
            OnPropertyChanged(nameof(YawRate));
        }
    }

    float accSway;
    public float AccSway
    {
        get
        {
            return accSway;
        }
        set
        {
            if (accSway == value) { return; }
            accSway = value;
            OnPropertyChanged(nameof(AccSway));
        }
    }

    float accSurge;
    public float AccSurge
    {
        get
        {
            return accSurge;
        }
        set
        {
            if (accSurge == value) { return; }
            accSurge = value;
            OnPropertyChanged(nameof(AccSurge));
        }
    }

    float accHeave;
    public float AccHeave
    {
        get
        {
            return accHeave;
        }
        set
        {
            if (accHeave == value) { return; }
            accHeave = value;
            OnPropertyChanged(nameof(AccHeave));
        }
    }

    /// <summary>
    /// Public setter like the motion values, so outside code as well as subclasses can change it.
    /// </summary>
    bool isRaceOn;
    public bool IsRaceOn
    {
        get
        {
            return isRaceOn;
        }
        set
        {
            if (isRaceOn == value) { return; }
            isRaceOn = value;
            OnPropertyChanged(nameof(IsRaceOn));
        }
    }

    /// <summary>
    /// The "2" set holds the values produced on Tick for sending, kept separate from the raw
    /// received values above.
    /// </summary>
    float pitch2;
    public float Pitch2
    {
        get
        {
            return pitch2;
        }
        set
        {
            if (pitch2 == value) { return; }
            pitch2 = value;
            OnPropertyChanged(nameof(Pitch2));
        }
    }

    float roll2;
    public float Roll2
    {
        get
        {
            return roll2;
        }
        set
        {
            if (roll2 == value) { return; }
            roll2 = value;
            OnPropertyChanged(nameof(Roll2));
        }
    }

    float yaw2;
    public float Yaw2
    {
        get
        {
            return yaw2;
        }
        set
        {
            if (yaw2 == value) { return; }
            yaw2 = value;
            OnPropertyChanged(nameof(Yaw2));
        }
    }

    float pitchRate2;
    public float PitchRate2
    {
        get
        {
            return pitchRate2;
        }
        set
        {
            if (pitchRate2 == value) { return; }
            pitchRate2 = value;
            OnPropertyChanged(nameof(PitchRate2));
        }
    }

    float rollRate2;
    public float RollRate2
    {
        get
        {
            return rollRate2;
        }
        set
        {
            if (rollRate2 == value) { return; }
            rollRate2 = value;
            OnPropertyChanged(nameof(RollRate2));
        }
    }

    float yawRate2;
    public float YawRate2
    {
        get
        {
            return yawRate2;
        }
        set
        {
            if (yawRate2 == value) { return; }
            yawRate2 = value;
            OnPropertyChanged(nameof(YawRate2));
        }
    }

    float accSway2;
    public float AccSway2
    {
        get
        {
            return accSway2;
        }
        set
        {
            if (accSway2 == value) { return; }
            accSway2 = value;
            OnPropertyChanged(nameof(AccSway2));
        }
    }

    float accSurge2;
    public float AccSurge2
    {
        get
        {
            return accSurge2;
        }
        set
        {
            if (accSurge2 == value) { return; }
            accSurge2 = value;
            OnPropertyChanged(nameof(AccSurge2));
        }
    }

    float accHeave2;
    public float AccHeave2
    {
        get
        {
            return accHeave2;
        }
        set
        {
            if (accHeave2 == value) { return; }
            accHeave2 = value;
            OnPropertyChanged(nameof(AccHeave2));
        }
    }

    /// <summary>
    /// Only subclasses can set the working and connection flags; outside code can only read them
    /// and listen for their changes.
    /// </summary>
    bool isWorking = false;
    public bool IsWorking
    {
        get
        {
            return isWorking;
        }
        protected set
        {
            if (isWorking == value) { return; }
            isWorking = value;
            OnPropertyChanged(nameof(IsWorking));
        }
    }

    bool isConnecting = false;
    /// <summary>
    /// Virtual getter: an override replaces what readers see, but the protected setter still
    /// compares and notifies against this backing field.
    /// </summary>
    public virtual bool IsConnecting
    {
        get
        {
            return isConnecting;
        }
        protected set
        {
            if (isConnecting == value) { return; }
            isConnecting = value;
            OnPropertyChanged(nameof(IsConnecting));
        }
    }

    bool isConnected = false;
    /// <summary>
    /// Nothing here links this flag to the Connected or Disconnected events, so a subclass must set
    /// the flag and raise the event itself.
    /// </summary>
    public virtual bool IsConnected
    {
        get
        {
            return isConnected;
        }
        protected set
        {
            if (isConnected == value) { return; }
            isConnected = value;
            OnPropertyChanged(nameof(IsConnected));
        }
    }

    /// <summary>
    /// The base version holds nothing to release; subclasses that own resources override it.
    /// </summary>
    public virtual void Dispose()
    {
    }

    /// <summary>
    /// Built on the virtual IsLicensed and ExpirationDate, so overriding either one changes this
    /// result too.
    /// </summary>
    public virtual bool IsValidLicensed
    {
        get
        {
            // Valid means licensed and either no expiry or not yet past it. The comparison is
            // inclusive and uses local time.
            if (IsLicensed)
            {
                if (ExpirationDate is not null)
                {
                    // DateTime comparison looks only at ticks and ignores Kind, so a UTC expiry is
                    // compared as if it were local time.
                    return DateTime.Now <= ExpirationDate;
                }
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Every read scans ModuleLicenses again, so a change to LicenseStatus.Default shows on the
    /// next read.
    /// </summary>
    public virtual bool IsLicensed
    {
        get
        {
            if (LicenseStatus.Default is not null)
            {
                // Uses the first module entry whose Key equals LicenseKey. With no
                // LicenseStatus.Default or no match, the source counts as unlicensed.
                var v = LicenseStatus.Default.ModuleLicenses.FirstOrDefault(v => v.Key == LicenseKey);
                if (v is not null)
                {
                    return v.IsLicensed;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Returns null both when no entry matches and when the entry has no expiry, so readers cannot
    /// tell these cases apart; LicenseMessage checks IsLicensed first to settle this.
    /// </summary>
    public virtual DateTime? ExpirationDate
    {
        get
        {
            if (LicenseStatus.Default is not null)
            {
                var v = LicenseStatus.Default.ModuleLicenses.FirstOrDefault(v => v.Key == LicenseKey);
                if (v is not null)
                {
                    return v.ExpirationDate;
                }
            }
            return null;
        }
    }

    public event EventHandler? LicenseMissing;
    /// <summary>
    /// Public, unlike the other Raise helpers, so outside code can raise this event as well.
    /// </summary>
    public void RaiseLicenseMissing()
    {
        LicenseMissing?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Example: with a non-blank key and a matching entry that is licensed but whose expiry is
    /// already past, the first two tests pass and the expiry test returns the expired text. With
    /// the same key and no matching entry, IsLicensed is false and the need-licence text is
    /// returned instead.
    /// </summary>
    public string LicenseMessage
    {
        get
        {
            // An empty key means the source needs no licence, so there is no message. "Not
            // licensed" is checked before "expired".
            if (string.IsNullOrWhiteSpace(LicenseKey))
            {
                return "";
            }
            if (!IsLicensed)
            {
                // The resource string takes Name as its {0} argument.
                return string.Format(((Func<string, object>)CrossPlatform.CurrentPlatform.GetResource)?.Invoke("LangResNeedLicense") as string,
                    Name);
            }
            if (ExpirationDate is not null)
            {
                // Strictly later than the expiry, the exact complement of the inclusive test in
                // IsValidLicensed.
                if (DateTime.Now > ExpirationDate)
                {
                    return string.Format(((Func<string, object>)CrossPlatform.CurrentPlatform.GetResource)?.Invoke("LangResLicenseHasExpired") as string,
                    Name);
                }
            }
            // Reached when the source is licensed and has either no expiry or one not yet passed,
            // the same cases in which IsValidLicensed is true.
            return "";
        }
    }
}
/// <summary>
/// Rejected starts false and has a public setter, so any code holding the instance, such as an
/// event handler, can set it.
/// </summary>
public class RecordingEventArgs : EventArgs
{
    public bool Rejected { get; set; } = false;
}
