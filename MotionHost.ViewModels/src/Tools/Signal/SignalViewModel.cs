/*
 * Plays a CSV pose file on the motion base when digital input 1 of an external IO server turns on.
 * Enabling the tool opens a TCP connection to the ExternalIOSettings host and port. A receive loop
 * then decodes 11-byte frames into DI1 to DI4, while a one-second timer clears IsConnected when
 * data stops. A rising DI1 starts playback, and each M2HReceived from the motion base sends the
 * next CSV row through FollowUp until the file ends. The enable flag and chosen file are loaded
 * from and saved to SignalSettings by the read and write commands.
 */
using System.Collections.ObjectModel;
using System.Net.Sockets;
using System.Threading.Tasks;
using MessageBox.Shared;
using MotionHost.Core;
using MotionHost.Script;
using MotionHost.ViewModels.Settings;
using Prism.Commands;

namespace MotionHost.ViewModels.Tools.Signal;

public class SignalViewModel : ViewModelBase
{
    /// <summary>
    /// A new client is created on each enable, and it is closed, disposed and cleared on disable.
    /// </summary>
    TcpClient? _tcpClient;
    private bool _isEnable;
    private CsvReader? _csvReader;

    public MotionBase MotionBase { get; }
    /// <summary>
    /// This watchdog is restarted on every read. It auto-resets, so when no data arrives, Elapsed
    /// fires about once a second.
    /// </summary>
    private readonly System.Timers.Timer _timer = new(1000);

    public ObservableCollection<FileListItem> FilesList { get; } = [];

    public SignalViewModel(MotionBase motionBase)
    {
        MotionBase = motionBase;
        MotionBase.M2HReceived += MotionBase_M2HReceived;
        // A forced stop from the motion base ends playback.
        MotionBase.MotionOutputMustStop += (_, _) => IsPlaying = false;

        _timer.Elapsed += Timer_Elapsed;

        try
        {
            SignalSettings.Default.Load();
        }
        catch (Exception)
        {
            // A load error shows a localized message with the {fileName} placeholder filled in.
            // Construction then continues with Read.
            MessageBoxManager.Default.ShowOkMessage((CrossPlatform.CurrentPlatform.GetResource("LangResJsonFileFormatError") as string)!.Replace("{fileName}", SignalSettings.Default.StorageFileName), (CrossPlatform.CurrentPlatform.GetResource("LangResJsonFileCorrupted") as string)!.Replace("{fileName}", SignalSettings.Default.StorageFileName));
        }

        // Read applies the stored enable flag, which can start connecting during construction.
        Read();
    }

    public bool IsEnable
    {
        get => _isEnable;
        set
        {
            if (_isEnable == value)
            {
                return;
            }
            _isEnable = value;
            OnPropertyChanged(nameof(CanSelectFile));
            OnPropertyChanged(nameof(WriteCommand));
            OnPropertyChanged(nameof(IsEnable));
            if (value)
            {
                // Not awaited, so the setter returns at once while the connection is made in the
                // background.
                _ = StartTryingConnectAsync();
            }
            else
            {
                // The timer is not stopped here, so IsConnected turns false at its next tick.
                _tcpClient?.Close();
                _tcpClient?.Dispose();
                _tcpClient = null;
            }
        }
    }

    async Task StartTryingConnectAsync()
    {
        _tcpClient = new TcpClient();

        await _tcpClient.ConnectAsync(ExternalIOSettings.Default.ServerHost, ExternalIOSettings.Default.ServerPort);
        // The timer starts only after the connect succeeds. If the server then sends nothing,
        // IsConnected stays false.
        _ = ReceiveDataAsync(_tcpClient);

        _timer.Start();
    }

    private bool _isConnected;

    public bool IsConnected
    {
        get => _isConnected;
        private set
        {
            if (_isConnected == value)
            {
                return;
            }
            _isConnected = value;
            OnPropertyChanged(nameof(IsConnected));
        }
    }

    private void Timer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        IsConnected = false;
    }

    /// <summary>
    /// Loops until the client reports it is disconnected or a read returns 0 bytes, which means the
    /// peer closed the stream.
    /// </summary>
    async Task ReceiveDataAsync(TcpClient client)
    {
        await using var stream = client.GetStream();
        var buffer = new byte[128];
        while (client.Connected)
        {
            int bytesRead = await stream.ReadAsync(buffer);
            // Every completed read, even one of 0 bytes, marks the link live and restarts the
            // watchdog before the close check.
            IsConnected = true;
            _timer.Stop();
            _timer.Start();
            if (bytesRead == 0)
            {
                break;
            }
            // Only reads of exactly 11 bytes are decoded, and bytes 5 to 9 must match a fixed
            // pattern. A frame split across reads or merged with another is ignored.
            if (bytesRead == 11)
            {
                if (buffer[5] == 5 && buffer[6] == 1 && buffer[7] == 4 && buffer[8] == 2 && buffer[9] == 0)
                {
                    // Bits 0 to 3 of byte 10 are passed to BitHelper.IsBitSet for DI1 to DI4 in
                    // turn.
                    DI1 = BitHelper.IsBitSet(buffer[10], 0);
                    DI2 = BitHelper.IsBitSet(buffer[10], 1);
                    DI3 = BitHelper.IsBitSet(buffer[10], 2);
                    DI4 = BitHelper.IsBitSet(buffer[10], 3);
                }
            }
        }
    }

    private bool _di1;
    private bool _di2;
    private bool _di3;
    private bool _di4;
    public bool DI1
    {
        get => _di1;
        set
        {
            if (_di1 == value)
            {
                return;
            }
            _di1 = value;
            OnPropertyChanged(nameof(DI1));
            // The equality guard makes this run only on a change to true. Starting playback also
            // needs the tool enabled, a playable file and no playback already running.
            if (IsEnable && value && CanPlayFile && !IsPlaying)
            {
                Play();
            }
        }
    }

    public bool DI2
    {
        get => _di2;
        set
        {
            if (_di2 == value)
            {
                return;
            }
            _di2 = value;
            OnPropertyChanged(nameof(DI2));
        }
    }

    public bool DI3
    {
        get => _di3;
        set
        {
            if (_di3 == value)
            {
                return;
            }
            _di3 = value;
            OnPropertyChanged(nameof(DI3));
        }
    }

    public bool DI4
    {
        get => _di4;
        set
        {
            if (_di4 == value)
            {
                return;
            }
            _di4 = value;
            OnPropertyChanged(nameof(DI4));
        }
    }

    #region Files

    public bool CanSelectFile => IsEnable && !IsPlaying;

    private FileListItem? _selectedFile;
    public FileListItem? SelectedFile
    {
        get => _selectedFile;
        set
        {
            if (Equals(_selectedFile, value))
            {
                return;
            }
            _selectedFile = value;
            OnPropertyChanged(nameof(WriteCommand));
            OnPropertyChanged(nameof(SelectedFile));
            // The file is reread on a new selection, or when the selection is cleared while a
            // reader exists, so the old reader is dropped.
            if (_selectedFile is not null || _csvReader is not null)
            {
                ReadCsvFile();
            }
        }
    }

    /// <summary>
    /// Syncs FilesList with the pose script folder, creating the folder if it is missing. Entries
    /// whose file is gone are removed and new files are appended, leaving existing items in place.
    /// </summary>
    public void ReloadFiles()
    {
        DirectoryInfo newDirInfo = new(ScriptDirectories.Pose);
        if (!newDirInfo.Exists)
        {
            newDirInfo.Create();
        }

        var latestFileList = newDirInfo.EnumerateFiles().ToList();
        //remove deleted file
        for (int i = FilesList.Count - 1; i >= 0; i--)
        {
            // Walks backwards so that RemoveAt does not shift items not yet visited. Name matching
            // here is case-sensitive.
            if (latestFileList.Exists(v => v.Name == FilesList[i].FileName) is not true)
            {
                FilesList.RemoveAt(i);
            }
        }

        //add new file
        foreach (var fileInfo in latestFileList)
        {
            // This check is case-insensitive, so a file that differs only in case from an existing
            // entry is not added again.
            if (FilesList.Any(v => v.FileName.Equals(fileInfo.Name, StringComparison.OrdinalIgnoreCase)) is not true)
            {
                FilesList.Add(new()
                {
                    FileName = fileInfo.Name,
                    FullName = fileInfo.FullName
                });
            }
        }
    }

    /// <summary>
    /// Needs an opened reader and a connected motion base, so losing the file or the link blocks a
    /// new start.
    /// </summary>
    public bool CanPlayFile => _csvReader is { IsOpened: true } && MotionBase.IsConnected;

    #endregion

    #region Csv

    public int CsvLength => _csvReader?.Length ?? 0;
    /// <summary>
    /// Each row counts as 10 ms, so index 6000 shows 00:01:00.000.
    /// </summary>
    public string Time => TimeSpan.FromMilliseconds(CsvIndex * 10).ToString(@"hh\:mm\:ss\.fff");
    /// <summary>
    /// For example, length 9000 and index 6000 leave 3000 rows, shown as 00:00:30.000.
    /// </summary>
    public string RemainingTime => TimeSpan.FromMilliseconds((CsvLength - CsvIndex) * 10).ToString(@"hh\:mm\:ss\.fff");
    public string LengthTime => TimeSpan.FromMilliseconds(CsvLength * 10).ToString(@"hh\:mm\:ss\.fff");

    public int CsvIndex
    {
        // There is no backing field: the index lives in the reader, and the getter returns 0 when
        // there is no reader.
        get => _csvReader?.Index ?? 0;
        set
        {
            if (CsvIndex == value)
            {
                return;
            }
            if (_csvReader is not null)
            {
                _csvReader.Index = value;
            }
            OnPropertyChanged(nameof(Time));
            OnPropertyChanged(nameof(RemainingTime));
            OnPropertyChanged(nameof(CsvIndex));
        }
    }

    /// <summary>
    /// Detaches the old reader's handlers before dropping it, so its events stop reaching this view
    /// model. It then opens a new reader only if the selected file exists.
    /// </summary>
    public void ReadCsvFile()
    {
        if (_csvReader is not null)
        {
            _csvReader.IndexChanged -= CsvReader_IndexChanged;
            _csvReader.LengthChanged -= CsvReader_LengthChanged;
            _csvReader.IsOpenedChanged -= CsvReader_IsOpenedChanged;
            _csvReader = null;
            OnPropertyChanged(nameof(CanPlayFile));
            OnPropertyChanged(nameof(CsvLength));
            OnPropertyChanged(nameof(LengthTime));
        }
        Serilog.Log.Information("ReadCsvFile  SelectedFile.FullName:{File}   Exists:{Exists}", SelectedFile?.FullName, File.Exists(SelectedFile?.FullName));
        // If the file has vanished, no reader is kept, so CanPlayFile stays false.
        if (SelectedFile is not null && File.Exists(SelectedFile.FullName))
        {
            // Handlers are attached before Open, so any opened or length change raised during Open
            // reaches CanPlayFile and the length display.
            _csvReader = new();
            _csvReader.IndexChanged += CsvReader_IndexChanged;
            _csvReader.LengthChanged += CsvReader_LengthChanged;
            _csvReader.IsOpenedChanged += CsvReader_IsOpenedChanged;
            _csvReader.Open(SelectedFile.FullName);
        }
    }

    private void CsvReader_IsOpenedChanged(object? sender, EventArgs e)
    {
        Serilog.Log.Information("CsvReader_IsOpenedChanged   CanPlayFile:{Can}   IsOpened:{Opened}", CanPlayFile, _csvReader?.IsOpened);
        OnPropertyChanged(nameof(CanPlayFile));
    }

    private void CsvReader_LengthChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(CsvLength));
        OnPropertyChanged(nameof(LengthTime));
    }

    private void CsvReader_IndexChanged(object? sender, EventArgs e)
    {
        Serilog.Log.Information(nameof(CsvReader_IndexChanged));
        if (_csvReader is null)
        {
            return;
        }
        // CsvIndex is notified only on every third row, which is about every 30 ms at 10 ms per
        // row, while the time texts update on each row.
        if (_csvReader.Index % 3 == 0)
        {
            OnPropertyChanged(nameof(CsvIndex));
        }
        OnPropertyChanged(nameof(Time));
        OnPropertyChanged(nameof(RemainingTime));
    }

    #endregion

    #region Play

    private bool _loop;
    private bool _isPlaying;
    private uint _commandId;

    public bool Loop
    {
        get => _loop;
        set
        {
            if (_loop == value)
            {
                return;
            }
            _loop = value;
            OnPropertyChanged(nameof(Loop));
        }
    }

    public bool IsPlaying
    {
        get => _isPlaying;
        private set
        {
            if (_isPlaying == value)
            {
                return;
            }
            _isPlaying = value;
            OnPropertyChanged(nameof(CanSelectFile));
            OnPropertyChanged(nameof(IsPlaying));
        }
    }

    /// <summary>
    /// Only arms playback by resetting the command id to 0; the first row goes out on the next
    /// M2HReceived.
    /// </summary>
    void Play()
    {
        _commandId = 0;
        IsPlaying = true;
    }

    /// <summary>
    /// Advances playback by one row per message from the motion base, after checking that the tool
    /// is enabled, a file is playable and playback is on.
    /// </summary>
    void MotionBase_M2HReceived(object? sender, EventArgs e)
    {
        if (!IsEnable)
        {
            return;
        }
        if (!CanPlayFile)
        {
            return;
        }
        if (!IsPlaying)
        {
            return;
        }
        // If IsLastCommandMine returns false for the id of the last row sent, playback stops
        // instead of sending the next row.
        if (!MotionBase.IsLastCommandMine(_commandId))
        {
            IsPlaying = false;
            return;
        }

        // ReadNextLine returns null at the end of the file. Each row must hold at least six
        // values.
        var values = _csvReader!.ReadNextLine();
        if (values is not null)
        {
            //csv As Meter, control Command As Centimetre
            _commandId = MotionBase.FollowUp(values[0] * 100f, values[1] * 100f, values[2] * 100f, values[3] * 100f, values[4] * 100f, values[5] * 100f);
            return;
        }

        // The reader rewinds even without Loop, so the next trigger starts from row 0. With Loop
        // on, the next message sends row 0.
        _csvReader.Index = 0;
        if (!Loop)
        {
            IsPlaying = false;
        }
    }

    #endregion

    #region Settings

    DelegateCommand? _readCommand;
    /// <summary>
    /// Created once, on first access.
    /// </summary>
    public DelegateCommand ReadCommand => _readCommand ??= new(Read);

    /// <summary>
    /// Sets IsEnable first, which may start a connection, then rebuilds the file list. It then
    /// selects the saved name by exact match, or null if that file is absent.
    /// </summary>
    void Read()
    {
        IsEnable=SignalSettings.Default.IsEnable;
        ReloadFiles();
        SelectedFile = FilesList.FirstOrDefault(v => v.FileName == SignalSettings.Default.FileName);
    }

    DelegateCommand? _writeCommand;
    public DelegateCommand WriteCommand => _writeCommand ??= new(Write);

    /// <summary>
    /// Stores the current enable flag and the selected file name (an empty name when nothing is
    /// selected), then saves the file.
    /// </summary>
    void Write()
    {
        SignalSettings.Default.IsEnable = IsEnable;
        SignalSettings.Default.FileName = SelectedFile?.FileName ?? "";
        SignalSettings.Default.Save();
    }

    #endregion
}
