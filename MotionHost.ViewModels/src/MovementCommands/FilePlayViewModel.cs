/*
 * Keeps a list of pose script files from the pose script folder, loads the chosen one into the
 * script player, and sends autonomous playback commands to the motion base. Picking a file from
 * the list or from the file dialog reads it with ScriptReader first. Stroke-percent scripts are
 * refused with a message, and any other script is opened in ScriptPlayer. Picked files are first
 * copied into the pose folder under a name that is not yet taken. A handler on ScriptPlayer's
 * SourceFileName changes keeps the list selection in step without opening the file again.
 */
using MessageBox.Shared;
using MotionHost.ViewModels.CrossPlatform;
using MotionHost.Core;
using MotionHost.Core.Enums;
using MotionHost.Devices;
using MotionHost.Devices.ExternalIODevice;
using MotionHost.Script;
using MotionHost.ViewModels.Tools;
using Prism.Commands;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace MotionHost.ViewModels.MovementCommands;

public class FilePlayViewModel : ViewModelBase
{
    /// <summary>
    /// Backing field that SyncPoseScriptSelection writes directly, so a selection coming from the
    /// player does not pass through the setter and reopen the file.
    /// </summary>
    private FileListItem? _selectedPoseScriptFile;
    private DelegateCommand? _previewScriptFileCommand;
    private DelegateCommand<FileListItem?>? _openScriptFolderCommand;
    /// <summary>
    /// Created and set up once in the constructor and reused by every PickPosScriptFile call:
    /// single selection, .csv or .dpsf, starting in Documents.
    /// </summary>
    private readonly IOpenFileDialog _openFileDialog;

    public MotionBase MotionBase { get; }
    /// <summary>
    /// Read from TurntableClient.Default on each access, while ExternalIOClient is taken from its
    /// Default once, when the view model is built.
    /// </summary>
    public TurntableClient TurntableClient => TurntableClient.Default;
    public ScriptPlayer ScriptPlayer { get; }
    public ExternalIOClient ExternalIOClient { get; } = ExternalIOClient.Default;
    public SignalScriptReader SignalScriptReader { get; } = new SignalScriptReader();
    public ObservableCollection<FileListItem> PoseScriptFilesList { get; } = new ObservableCollection<FileListItem>();

    public FilePlayViewModel(MotionBase motionBase, ScriptPlayer scriptPlayer)
    {
        MotionBase = motionBase;
        ScriptPlayer = scriptPlayer;
        StartAvailability = new MotionStartAvailability(motionBase, MotionStartTarget.ScriptPlayback);

        // The view model cannot be built without a dialog: construction throws if the platform has
        // no factory or the factory returns null.
        _openFileDialog = CrossPlatform.CurrentPlatform.CreateOpenFileDialog?.Invoke()
            ?? throw new ApplicationException("");
        {
            _openFileDialog.Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResSelectPoseScriptFile") as string ?? "";
            _openFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // If the resource is missing, the null concatenates as empty text and the filter keeps
            // only the pattern part.
            _openFileDialog.Filter =
                (CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResPoseScriptFiles") as string) +
                " (*.csv,*.dpsf)|*.csv;*.dpsf";
            _openFileDialog.Multiselect = false;
        }

        ((ViewModelBase)ScriptPlayer).PropertyChanged += ScriptPlayer_PropertyChanged;
    }

    public FileListItem? SelectedPoseScriptFile
    {
        get { return _selectedPoseScriptFile; }
        // No equality check, so assigning the same item again reads and opens its file again;
        // assigning null only clears the selection and leaves the player's script as it is.
        set
        {
            _selectedPoseScriptFile = value;
            OnPropertyChanged(nameof(PreviewPoseScriptFileCommand));
            OnPropertyChanged(nameof(SelectedPoseScriptFile));

            if (_selectedPoseScriptFile != null)
            {
                var ms = ScriptReader.Read(_selectedPoseScriptFile.FullName);
                if(ms.MotionMode == MotionModes.StrokePercent) {
                    ShowStrokePercentNotSupported();
                } else {
                    ScriptPlayer.OpenScript(ms, _selectedPoseScriptFile.FullName);
                }
                

            }
        }
    }

    /// <summary>
    /// Brings the list in line with the folder, creating the folder if needed; entries that remain
    /// keep their position, and new files go to the end.
    /// </summary>
    public void ReloadPoseScriptFilesList()
    {
        var di = new DirectoryInfo(ScriptDirectories.Pose);
        if (!di.Exists)
            di.Create();

        var fileInfos = di
            .EnumerateFiles()
            .Where(v =>
                string.Equals(v.Extension, ".csv", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(v.Extension, ".dpsf", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Walks backward so RemoveAt does not shift indexes the loop has yet to visit.
        for (int i = PoseScriptFilesList.Count - 1; i >= 0; i--)
        {
            if (!fileInfos.Exists(v => v.Name == PoseScriptFilesList[i].FileName))
                PoseScriptFilesList.RemoveAt(i);
        }

        foreach (var fileInfo in fileInfos)
        {
            // Matches on name ignoring case, so an existing "Walk.CSV" entry blocks adding
            // "walk.csv".
            if (!PoseScriptFilesList.Any(v => v.FileName.Equals(fileInfo.Name, StringComparison.OrdinalIgnoreCase)))
            {
                PoseScriptFilesList.Add(new FileListItem
                {
                    FileName = fileInfo.Name,
                    FullName = fileInfo.FullName,
                });
            }
        }
    }

    private void ScriptPlayer_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ScriptPlayer.SourceFileName))
        {
            SyncPoseScriptSelection();
        }
    }

    /// <summary>
    /// Finds the entry by full path ignoring case and appends one when the file was opened from
    /// outside the folder list, for example from a path elsewhere on disk.
    /// </summary>
    private void SyncPoseScriptSelection()
    {
        var fullName = ScriptPlayer.SourceFileName;
        if (fullName == null)
            return;

        var item = PoseScriptFilesList.FirstOrDefault(v =>
            string.Equals(v.FullName, fullName, StringComparison.OrdinalIgnoreCase));
        if (item == null)
        {
            item = new FileListItem()
            {
                FileName = Path.GetFileName(fullName),
                FullName = fullName,
            };
            PoseScriptFilesList.Add(item);
        }

        // Returning here when the item is already selected avoids raising a second change for a
        // selection the setter just made.
        if (item == _selectedPoseScriptFile)
            return;

        _selectedPoseScriptFile = item;
        OnPropertyChanged(nameof(SelectedPoseScriptFile));
    }

    /// <summary>
    /// Enabled only while the player holds a script; ObservesProperty re-checks this whenever
    /// ScriptPlayer.Script changes.
    /// </summary>
    public DelegateCommand PreviewPoseScriptFileCommand =>
        _previewScriptFileCommand ??= new DelegateCommand(PreviewScriptFile, 
            () => ScriptPlayer.Script != null)
            .ObservesProperty(() => ScriptPlayer.Script);

    private void PreviewScriptFile()
    {
        if (ScriptPlayer.Script == null)
            return;

        // The viewer shows the player's loaded script rather than re-reading the file; the title
        // may be null when nothing is selected.
        var viewer = new ScriptViewerViewModel();
        viewer.LoadScript(ScriptPlayer.Script);

        CrossPlatform.CurrentPlatform.ShowScriptViewer?.Invoke(viewer, SelectedPoseScriptFile?.FileName);
    }

    public DelegateCommand<FileListItem?> OpenScriptFolderCommand =>
        _openScriptFolderCommand ??= new DelegateCommand<FileListItem?>(OpenScriptFolder);
    /// <summary>
    /// A null item opens the pose folder itself, created first so Explorer has something to open;
    /// otherwise Explorer opens with the file selected.
    /// </summary>
    private void OpenScriptFolder(FileListItem? fileListItem)
    {
        if (fileListItem != null)
        {
            System.Diagnostics.Process.Start(
                "explorer.exe", "/select,\"" + fileListItem.FullName + "\"");
        }
        else
        {
            Directory.CreateDirectory(ScriptDirectories.Pose);
            System.Diagnostics.Process.Start("explorer.exe", ScriptDirectories.Pose);
        }
    }

    private DelegateCommand? _pickPosScriptFileCommand;
    public DelegateCommand PickPosScriptCommand
        => _pickPosScriptFileCommand ??= new DelegateCommand(PickPosScriptFile);
    private void PickPosScriptFile()
    {
        // Only a confirmed dialog continues; the type check comes before copying so a refused
        // script never lands in the pose folder.
        if (_openFileDialog.ShowDialog())
        {
            // 스크립트 타입 체크
            var ms = ScriptReader.Read(_openFileDialog.FileName);
            if (ms.MotionMode == MotionModes.StrokePercent) {
                ShowStrokePercentNotSupported();
                return;
            }

            // 파일 백업
            var fileName = Path.GetFileName(_openFileDialog.FileName);
            var directory = ScriptDirectories.Pose;
            if (!System.IO.Directory.Exists(directory))
                System.IO.Directory.CreateDirectory(directory);

            var backupFilePath = Path.Combine(directory, fileName);
            var index = 1;
            // Each retry builds on the last tried name: if "a.csv" and "a(1).csv" both exist, the
            // names tried are "a(1).csv" and then "a(1)(2).csv".
            while (File.Exists(backupFilePath))
            {
                backupFilePath = Path.Combine(directory, $"{Path.GetFileNameWithoutExtension(fileName)}({index}){Path.GetExtension(fileName)}");
                fileName = Path.GetFileName(backupFilePath);
                index++;
            }
            // Copies without overwrite; the loop above has ensured that the target name is free.
            File.Copy(_openFileDialog.FileName, backupFilePath);

            // list에 넣기
            var fileListItem = new FileListItem { FileName = fileName, FullName = backupFilePath };
            // Assigning through the property, rather than the field, reads and opens the copied
            // script and updates the preview command.
            PoseScriptFilesList.Insert(0, fileListItem);  // list에 넣기
            SelectedPoseScriptFile = fileListItem;        // 선택된 리스트 아이템 설정
        }
    }

    /// <summary>
    /// Shows an OK message with the localized text, or with an empty string when the resource is
    /// missing.
    /// </summary>
    private static void ShowStrokePercentNotSupported()
    {
        MessageBoxManagerExt.ShowOkMessage(MessageBoxManager.Default,
            CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResStrokePercentScriptNotSupported") as string ?? "", null);
    }

    private ushort _fileIndex;
    /// <summary>
    /// Zero-based index that only raises changes when the value really differs.
    /// </summary>
    public ushort FileIndex
    {
        get { return _fileIndex; }
        set
        {
            if (_fileIndex == value)
                return;
            _fileIndex = value;
            OnPropertyChanged(nameof(AutonomousPlaybackStartCommand));
            OnPropertyChanged(nameof(FileIndex));
        }
    }

    public MotionStartAvailability StartAvailability { get; }

    private DelegateCommand? _autonomousPlaybackStartCommand;
    /// <summary>
    /// Enabled when connected, when StartAvailability allows script playback, and when either the
    /// status word is neutral or the substate is idle, paused or finished; the observed properties
    /// re-check it on each change.
    /// </summary>
    public DelegateCommand AutonomousPlaybackStartCommand => _autonomousPlaybackStartCommand ??= new DelegateCommand(AutonomousPlaybackStart,
        () =>
        {
            return
                MotionBase.IsConnected &&
                StartAvailability.IsAvailable &&
                ( MotionBase.StatusWord == eState.STATE_Neutral ||
                  MotionBase.MotionState switch
                  {
                      eSubState.IDLE or
                      eSubState.PLAYBACK_PAUSED or
                      eSubState.PLAYBACK_FINISHED or
                      eSubState.PLAYBACK_FINISHED => true,
                      _ => false,
                  } ) ;
        }).
        ObservesProperty(() => MotionBase.IsConnected).
        ObservesProperty(() => MotionBase.StatusWord).
        ObservesProperty(() => MotionBase.MotionState).
        ObservesProperty(() => StartAvailability.IsAvailable);
    private void AutonomousPlaybackStart()
    {
        // The device expects one-based numbers, so index 0 sends 1; in the default unchecked
        // context, index 65535 wraps to 0.
        MotionBase.AutonomousPlaybackStart((ushort)(FileIndex + 1));
    }
    private DelegateCommand? _autonomousPlaybackPauseCommand;
    /// <summary>
    /// Enabled only while connected and the substate is PLAYBACK_PLAYING.
    /// </summary>
    public DelegateCommand AutonomousPlaybackPauseCommand => _autonomousPlaybackPauseCommand ??=
        new DelegateCommand(AutonomousPlaybackPause,
            () =>
            {
                return
                    MotionBase.IsConnected &&
                    MotionBase.MotionState is
                        eSubState.PLAYBACK_PLAYING or
                        eSubState.PLAYBACK_PLAYING or
                        eSubState.PLAYBACK_PLAYING;
            }).
            ObservesProperty(() => MotionBase.IsConnected).
            ObservesProperty(() => MotionBase.MotionState);
    private void AutonomousPlaybackPause()
    {
        MotionBase.AutonomousPlaybackPause();
    }
    private DelegateCommand? _autonomousPlaybackStopCommand;
    /// <summary>
    /// The enabled state comes entirely from MotionBase.CanStopAutonomousPlayback and refreshes
    /// when that property changes.
    /// </summary>
    public DelegateCommand AutonomousPlaybackStopCommand => _autonomousPlaybackStopCommand ??=
        new DelegateCommand(AutonomousPlaybackStop,
            () =>
            {
                return MotionBase.CanStopAutonomousPlayback;
            }).
            ObservesProperty(() => MotionBase.CanStopAutonomousPlayback);
    private void AutonomousPlaybackStop()
    {
        MotionBase.AutonomousPlaybackStop();
    }
}
