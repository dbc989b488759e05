/*
 * Edits the external IO settings. The constructor copies the saved enabled flag, server host and
 * port, and the four input (X) and four output (Y) signal settings from the shared
 * Settings.ExternalIOSettings.Default into Temp properties and per-signal view models. The user
 * edits these copies, and nothing reaches the saved settings until Apply runs. Apply validates
 * host and port, writes every value back, saves, and then pushes the endpoint and enabled state to
 * the shared ExternalIOClient.Default.
 */
using MotionHost.Core;
using System;
using System.Collections.ObjectModel;
using MotionHost.Devices.ExternalIODevice;
using MotionHost.ViewModels.MotionSettings;
using MotionHost.ViewModels.MovementCommands;
using MotionHost.ViewModels.Settings;
using Serilog;

namespace MotionHost.ViewModels
{
    /// <summary>
    /// One instance holds one editing session; a new instance rereads the saved settings, so
    /// unapplied edits from an earlier instance are not carried over.
    /// </summary>
    public class ExternalIOSettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// The input view models receive filePlayViewModel and the stroke-percent file list, so
        /// both must be ready before those view models are built below.
        /// </summary>
        public ExternalIOSettingsViewModel(FilePlayViewModel filePlayViewModel)
        {
            // These assignments replace the field initializer defaults for host and port with the
            // saved values before any binding reads them.
            TempIsEnabled = Settings.ExternalIOSettings.Default.IsEnabled;
            TempServerHost = Settings.ExternalIOSettings.Default.ServerHost;
            TempServerPort = Settings.ExternalIOSettings.Default.ServerPort;
            // The pose script list is reloaded on the shared filePlayViewModel before the input
            // view models that receive it are created.
            filePlayViewModel.ReloadPoseScriptFilesList();
            // 输入端口仅允许选择行程脚本（用于按进度定位）
            ScriptFileScanner.Reload(StrokePercentScriptFilesList, ScriptDirectories.StrokePercent);
            // The order X1..X4 and Y1..Y4 is fixed; Apply reads these lists by index 0 to 3.
            IOXSettingViewModels = new ObservableCollection<InputSignalsViewModel>()
            {
                new InputSignalsViewModel(nameof(ExternalIOSettings.Default.X1).ToUpper(), Settings.ExternalIOSettings.Default.X1.IsOn, Settings.ExternalIOSettings.Default.X1.Signal, Settings.ExternalIOSettings.Default.X1.ScriptFileName, Settings.ExternalIOSettings.Default.X1.StrokeScriptFileName, filePlayViewModel, StrokePercentScriptFilesList, Settings.ExternalIOSettings.Default.X1.CancelAction),
                new InputSignalsViewModel(nameof(ExternalIOSettings.Default.X2).ToUpper(), Settings.ExternalIOSettings.Default.X2.IsOn, Settings.ExternalIOSettings.Default.X2.Signal, Settings.ExternalIOSettings.Default.X2.ScriptFileName, Settings.ExternalIOSettings.Default.X2.StrokeScriptFileName, filePlayViewModel, StrokePercentScriptFilesList, Settings.ExternalIOSettings.Default.X2.CancelAction),
                new InputSignalsViewModel(nameof(ExternalIOSettings.Default.X3).ToUpper(), Settings.ExternalIOSettings.Default.X3.IsOn, Settings.ExternalIOSettings.Default.X3.Signal, Settings.ExternalIOSettings.Default.X3.ScriptFileName, Settings.ExternalIOSettings.Default.X3.StrokeScriptFileName, filePlayViewModel, StrokePercentScriptFilesList, Settings.ExternalIOSettings.Default.X3.CancelAction),
                new InputSignalsViewModel(nameof(ExternalIOSettings.Default.X4).ToUpper(), Settings.ExternalIOSettings.Default.X4.IsOn, Settings.ExternalIOSettings.Default.X4.Signal, Settings.ExternalIOSettings.Default.X4.ScriptFileName, Settings.ExternalIOSettings.Default.X4.StrokeScriptFileName, filePlayViewModel, StrokePercentScriptFilesList, Settings.ExternalIOSettings.Default.X4.CancelAction),
            };
            // Output signals take only a name, on/off state and signal; unlike inputs, they carry
            // no script file or cancel action.
            IOYSettingViewModels = new ObservableCollection<OutputSignalsViewModel>()
            {
                new OutputSignalsViewModel(nameof(ExternalIOSettings.Default.Y1).ToUpper(), Settings.ExternalIOSettings.Default.Y1.IsOn, Settings.ExternalIOSettings.Default.Y1.Signal),
                new OutputSignalsViewModel(nameof(ExternalIOSettings.Default.Y2).ToUpper(), Settings.ExternalIOSettings.Default.Y2.IsOn, Settings.ExternalIOSettings.Default.Y2.Signal),
                new OutputSignalsViewModel(nameof(ExternalIOSettings.Default.Y3).ToUpper(), Settings.ExternalIOSettings.Default.Y3.IsOn, Settings.ExternalIOSettings.Default.Y3.Signal),
                new OutputSignalsViewModel(nameof(ExternalIOSettings.Default.Y4).ToUpper(), Settings.ExternalIOSettings.Default.Y4.IsOn, Settings.ExternalIOSettings.Default.Y4.Signal),
            };
        }

        /// <summary>
        /// Throws InvalidOperationException with a localized message, or an English fallback when
        /// no resource is found; in DeviceSettingsViewModel, ApplyOne catches it, logs it and adds
        /// this page's name to the failure list. Example: port 70000 throws before anything is
        /// written, while 8234 passes on to the save step.
        /// </summary>
        public void Apply()
        {
            // Validate everything before touching the connection: a bad IP/port must
            // not save the export-signal/input settings or reconfigure the live client before we
            // bail with an error.
            if (!JsonIpFieldViewModel.IsValidIPv4(TempServerHost))
                throw new InvalidOperationException(
                    CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResInvalidIpAddress") as string
                    ?? "Invalid IP address");
            // Valid ports are 1 to 65535; 0 and negatives are rejected along with out-of-range
            // values.
            if (TempServerPort <= 0 || TempServerPort > 65535)
                throw new InvalidOperationException(
                    CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResInvalidExternalIOPort") as string
                    ?? "Invalid port");

            //保存信号输出
            var externalIOSettings = Settings.ExternalIOSettings.Default;
            // Values are written straight into the shared Default instance, so any other reader of
            // it sees them as soon as each line runs, before Save is called.
            externalIOSettings.X1.IsOn = IOXSettingViewModels[0].IsOn;
            externalIOSettings.X2.IsOn = IOXSettingViewModels[1].IsOn;
            externalIOSettings.X3.IsOn = IOXSettingViewModels[2].IsOn;
            externalIOSettings.X4.IsOn = IOXSettingViewModels[3].IsOn;
            externalIOSettings.X1.Signal = IOXSettingViewModels[0].Signal;
            externalIOSettings.X2.Signal = IOXSettingViewModels[1].Signal;
            externalIOSettings.X3.Signal = IOXSettingViewModels[2].Signal;
            externalIOSettings.X4.Signal = IOXSettingViewModels[3].Signal;
            externalIOSettings.X1.ScriptFileName = IOXSettingViewModels[0].ScriptFileName;
            externalIOSettings.X2.ScriptFileName = IOXSettingViewModels[1].ScriptFileName;
            externalIOSettings.X3.ScriptFileName = IOXSettingViewModels[2].ScriptFileName;
            externalIOSettings.X4.ScriptFileName = IOXSettingViewModels[3].ScriptFileName;
            externalIOSettings.X1.StrokeScriptFileName = IOXSettingViewModels[0].StrokeScriptFileName;
            externalIOSettings.X2.StrokeScriptFileName = IOXSettingViewModels[1].StrokeScriptFileName;
            externalIOSettings.X3.StrokeScriptFileName = IOXSettingViewModels[2].StrokeScriptFileName;
            externalIOSettings.X4.StrokeScriptFileName = IOXSettingViewModels[3].StrokeScriptFileName;
            externalIOSettings.X1.CancelAction = IOXSettingViewModels[0].CancelAction;
            externalIOSettings.X2.CancelAction = IOXSettingViewModels[1].CancelAction;
            externalIOSettings.X3.CancelAction = IOXSettingViewModels[2].CancelAction;
            externalIOSettings.X4.CancelAction = IOXSettingViewModels[3].CancelAction;
            externalIOSettings.Y1.IsOn = IOYSettingViewModels[0].IsOn;
            externalIOSettings.Y2.IsOn = IOYSettingViewModels[1].IsOn;
            externalIOSettings.Y3.IsOn = IOYSettingViewModels[2].IsOn;
            externalIOSettings.Y4.IsOn = IOYSettingViewModels[3].IsOn;
            externalIOSettings.Y1.Signal = IOYSettingViewModels[0].Signal;
            externalIOSettings.Y2.Signal = IOYSettingViewModels[1].Signal;
            externalIOSettings.Y3.Signal = IOYSettingViewModels[2].Signal;
            externalIOSettings.Y4.Signal = IOYSettingViewModels[3].Signal;
            // The enabled flag and endpoint are written after the signal settings, and the client
            // below reads host and port back from this saved object.
            externalIOSettings.IsEnabled = TempIsEnabled;
            externalIOSettings.ServerHost = TempServerHost;
            externalIOSettings.ServerPort = TempServerPort;
            // Save happens before the client is touched, so a reconnect failure never loses the
            // saved settings.
            externalIOSettings.Save();
            
            // Only the client update is guarded; a validation error or an exception from Save
            // still propagates to the caller.
            try
            {
                // Disable first to force a reconnect with the new host/port even when only the
                // endpoint moved.
                var client = ExternalIOClient.Default;
                client.IsEnable = false;
                client.ServerHost = externalIOSettings.ServerHost;
                client.ServerPort = externalIOSettings.ServerPort;
                // Re-enabling last means the client starts up only with the new host and port
                // already in place.
                client.IsEnable = TempIsEnabled;
            }
            catch (Exception ex)
            {
                // Settings are already saved; a reconnect failure is only logged.
                Log.Warning(ex, "ExternalIOClient connect failed");
            }
        }

        /// <summary>
        /// The setter is private and only the constructor assigns it; Equals on a collection
        /// compares references, so only a different instance raises PropertyChanged.
        /// </summary>
        public ObservableCollection<InputSignalsViewModel> IOXSettingViewModels
        {
            get => _iOXSettingViewModels;
            private set
            {
                if (Equals(_iOXSettingViewModels, value)) return;
                _iOXSettingViewModels = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Same pattern as the inputs: the private setter is only used by the constructor, and its
        /// index order must match the Y1 to Y4 writes in Apply.
        /// </summary>
        public ObservableCollection<OutputSignalsViewModel> IOYSettingViewModels
        {
            get => _iOYSettingViewModels;
            private set
            {
                if (Equals(_iOYSettingViewModels, value))
                    return;
                _iOYSettingViewModels = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Applied twice in Apply: stored as the saved IsEnabled and passed to the client, where
        /// false leaves it disabled after the endpoint change.
        /// </summary>
        private bool _tempIsEnabled;
        public bool TempIsEnabled
        {
            get => _tempIsEnabled;
            set
            {
                if (_tempIsEnabled == value)
                    return;
                _tempIsEnabled = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Default used until the constructor loads the saved host.
        /// </summary>
        private string _tempServerHost = "192.168.1.8";
        /// <summary>
        /// The setter does no validation, so an invalid host is kept and shown until Apply rejects
        /// it; the ordinal comparison treats any character difference, including case, as a change.
        /// </summary>
        public string TempServerHost
        {
            get => _tempServerHost;
            set
            {
                if (string.Equals(_tempServerHost, value, StringComparison.Ordinal))
                    return;
                _tempServerHost = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Default used until the constructor loads the saved port.
        /// </summary>
        private int _tempServerPort = 8234;
        /// <summary>
        /// Any int is accepted here; the 1 to 65535 range is enforced only in Apply, so a value
        /// like 0 stays bound until Apply throws.
        /// </summary>
        public int TempServerPort
        {
            get => _tempServerPort;
            set
            {
                if (_tempServerPort == value)
                    return;
                _tempServerPort = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The empty initial collections keep both getters from returning null before the
        /// constructor assigns the filled lists.
        /// </summary>
        private ObservableCollection<InputSignalsViewModel> _iOXSettingViewModels= new();
        private ObservableCollection<OutputSignalsViewModel> _iOYSettingViewModels= new();

        /// <summary>
        /// This single instance is filled once in the constructor and handed to all four input view
        /// models, so they share one list of stroke-percent scripts.
        /// </summary>
        public ObservableCollection<FileListItem> StrokePercentScriptFilesList { get; }
            = new ObservableCollection<FileListItem>();
    }
}
