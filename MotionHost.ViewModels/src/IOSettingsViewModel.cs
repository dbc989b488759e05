/*
 * Builds and saves the editable settings for eight digital inputs. Read refreshes the pose script
 * list held by the file-play view model and the stroke-percent script list. It then replaces
 * IOSettingViewModels with eight rows, DI1 to DI8, each seeded from the matching InputSetting in
 * IOSettings.Default and sharing both script sources. Apply copies the rows back into the stored
 * settings by position and saves them. Default resets the stored settings, saves them, and reads
 * again so the rows show the reset values. The constructor runs Read once, so the rows exist
 * before any command fires.
 */
using MotionHost.Core;
using MotionHost.ViewModels.MovementCommands;
using MotionHost.ViewModels.Settings;
using Prism.Commands;
using System.Linq;
using System.Collections.ObjectModel;

namespace MotionHost.ViewModels
{
    public class IOSettingsViewModel : ViewModelBase
    {
        private readonly FilePlayViewModel _filePlayViewModel;

        public IOSettingsViewModel(FilePlayViewModel filePlayViewModel)
        {
            // The field must be assigned before Read runs, because Read calls into the file-play
            // view model and passes it to every row.
            this._filePlayViewModel = filePlayViewModel;
            Read();
        }
        private ObservableCollection<InputSignalsViewModel> mp = new();

        /// <summary>
        /// IO设置
        /// </summary>
        public ObservableCollection<InputSignalsViewModel> IOSettingViewModels
        {
            get => mp;
            private set
            {
                // The whole collection is replaced rather than edited in place, so bindings pick
                // up a new set of rows. The equality check skips the notifications when the same
                // instance is assigned again.
                if (Equals(mp, value)) return;
                mp = value;
                OnPropertyChanged(nameof(WriteCommand));
                OnPropertyChanged(nameof(IOSettingViewModels));
            }
        }

        /// <summary>
        /// Read refills this single list in place, and every row receives the same instance. All
        /// rows therefore offer the same stroke-percent script choices.
        /// </summary>
        public ObservableCollection<FileListItem> StrokePercentScriptFilesList { get; } = new();

        private DelegateCommand _readCommand;

        // 程序启动时也会读一次 / Also read at startup
        public DelegateCommand ReadCommand => _readCommand ??= new DelegateCommand(Read);

        /// <summary>
        /// Both script lists are reloaded before the rows are built, so each row is created against
        /// the current files. Every call builds new row objects, which discards any unsaved edits
        /// held by the old rows.
        /// </summary>
        public void Read()
        {
            _filePlayViewModel.ReloadPoseScriptFilesList();
            ScriptFileScanner.Reload(StrokePercentScriptFilesList, ScriptDirectories.StrokePercent);
            // Row order must match the order of EnumerableInputs, because Apply pairs each row
            // with a setting by index.
            IOSettingViewModels = new ObservableCollection<InputSignalsViewModel>()
            {
                new("DI1", IOSettings.Default.InputSetting1.IsOn, IOSettings.Default.InputSetting1.Signal, IOSettings.Default.InputSetting1.ScriptFileName, IOSettings.Default.InputSetting1.StrokeScriptFileName, _filePlayViewModel, StrokePercentScriptFilesList, IOSettings.Default.InputSetting1.CancelAction),
                new("DI2", IOSettings.Default.InputSetting2.IsOn, IOSettings.Default.InputSetting2.Signal, IOSettings.Default.InputSetting2.ScriptFileName, IOSettings.Default.InputSetting2.StrokeScriptFileName, _filePlayViewModel, StrokePercentScriptFilesList, IOSettings.Default.InputSetting2.CancelAction),
                new("DI3", IOSettings.Default.InputSetting3.IsOn, IOSettings.Default.InputSetting3.Signal, IOSettings.Default.InputSetting3.ScriptFileName, IOSettings.Default.InputSetting3.StrokeScriptFileName, _filePlayViewModel, StrokePercentScriptFilesList, IOSettings.Default.InputSetting3.CancelAction),
                new("DI4", IOSettings.Default.InputSetting4.IsOn, IOSettings.Default.InputSetting4.Signal, IOSettings.Default.InputSetting4.ScriptFileName, IOSettings.Default.InputSetting4.StrokeScriptFileName, _filePlayViewModel, StrokePercentScriptFilesList, IOSettings.Default.InputSetting4.CancelAction),
                new("DI5", IOSettings.Default.InputSetting5.IsOn, IOSettings.Default.InputSetting5.Signal, IOSettings.Default.InputSetting5.ScriptFileName, IOSettings.Default.InputSetting5.StrokeScriptFileName, _filePlayViewModel, StrokePercentScriptFilesList, IOSettings.Default.InputSetting5.CancelAction),
                new("DI6", IOSettings.Default.InputSetting6.IsOn, IOSettings.Default.InputSetting6.Signal, IOSettings.Default.InputSetting6.ScriptFileName, IOSettings.Default.InputSetting6.StrokeScriptFileName, _filePlayViewModel, StrokePercentScriptFilesList, IOSettings.Default.InputSetting6.CancelAction),
                new("DI7", IOSettings.Default.InputSetting7.IsOn, IOSettings.Default.InputSetting7.Signal, IOSettings.Default.InputSetting7.ScriptFileName, IOSettings.Default.InputSetting7.StrokeScriptFileName, _filePlayViewModel, StrokePercentScriptFilesList, IOSettings.Default.InputSetting7.CancelAction),
                new("DI8", IOSettings.Default.InputSetting8.IsOn, IOSettings.Default.InputSetting8.Signal, IOSettings.Default.InputSetting8.ScriptFileName, IOSettings.Default.InputSetting8.StrokeScriptFileName, _filePlayViewModel, StrokePercentScriptFilesList, IOSettings.Default.InputSetting8.CancelAction)
            };
        }

        private DelegateCommand _defaultCommand;
        public DelegateCommand DefaultCommand => _defaultCommand ??= new DelegateCommand(Default);

        /// <summary>
        /// Resetting alone would leave the rows showing old values. Saving makes the reset values
        /// persistent, and Read rebuilds the rows from them.
        /// </summary>
        private void Default()
        {
            IOSettings.Reset();
            IOSettings.Default.Save();
            Read();
        }

        private DelegateCommand _writeCommand;

        public DelegateCommand WriteCommand => _writeCommand ??= new DelegateCommand(Apply);

        /// <summary>
        /// Row i, where DI1 is index 0, is written into the i-th input yielded by EnumerableInputs.
        /// The loop runs over the settings count, so the row collection must hold at least that
        /// many items. Nothing is persisted until Save runs after the loop.
        /// </summary>
        public void Apply()
        {
            var setting = IOSettings.Default;
            var vms = IOSettingViewModels;
            var settings = setting.EnumerableInputs().ToArray();
            for (int i = 0; i < settings.Length; i++)
            {
                settings[i].IsOn = vms[i].IsOn;
                settings[i].Signal = vms[i].Signal;
                settings[i].ScriptFileName = vms[i].ScriptFileName;
                settings[i].StrokeScriptFileName = vms[i].StrokeScriptFileName;
                settings[i].CancelAction = vms[i].CancelAction;
            }

            setting.Save();
        }
    }
}
