/*
 * Drives a form that reads and writes one SDO entry on the motion base, addressed by node ID,
 * index string and sub-index. Read clears the response list and asks MotionBase to read, and each
 * reply arrives through Sdo.MessageReceived, is appended on the UI thread and sets HasRead.
 * Writing is enabled only after such a reply. Changing the node ID, index, sub-index or CCD index,
 * or performing a write, clears HasRead again, so each write needs a fresh read first.
 */
using MessageBox.Shared;
using MotionHost.Core;
using Prism.Commands;
using System.Collections.ObjectModel;

namespace MotionHost.ViewModels;

public class SDOViewModel : ViewModelBase
{
    private MessageBoxManager? _messageBoxManager;
    private ushort _nodeID;
    /// <summary>
    /// Form defaults: CCD index 1 and index "603F"; node ID and sub-index start at 0.
    /// </summary>
    private ushort _ccdIndex = 1;
    private string _index = "603F";
    private ushort _subIndex;
    private uint _dataIn;
    private uint _dataOut;
    private string? _dataSdoRespon;

    public MotionBase MotionBase { get; }

    public MessageBoxManager? MessageBoxManager
    {
        get => _messageBoxManager;
        set
        {
            if (Equals(_messageBoxManager, value))
            {
                return;
            }
            _messageBoxManager = value;
            // Raises a change for the ReadCommand property itself so bindings re-read it; the
            // command's enabled state follows MotionBase.IsConnected.
            OnPropertyChanged(nameof(ReadCommand));
            OnPropertyChanged();
        }
    }

    public SDO Sdo => MotionBase.SDO;

    public ushort NodeID
    {
        get => _nodeID;
        set
        {
            if (_nodeID == value)
            {
                return;
            }
            _nodeID = value;
            OnPropertyChanged(nameof(ReadCommand));
            OnPropertyChanged();
            // A new address invalidates the earlier read, which disables WriteCommand until a new
            // reply arrives.
            HasRead = false;
        }
    }

    public ushort CcdIndex
    {
        get => _ccdIndex;
        set
        {
            if (_ccdIndex == value)
            {
                return;
            }
            _ccdIndex = value;
            OnPropertyChanged();
            HasRead = false;
        }
    }

    public string Index
    {
        get => _index;
        set
        {
            if (string.Equals(_index, value, StringComparison.Ordinal))
            {
                return;
            }
            _index = value;
            OnPropertyChanged(nameof(ReadCommand));
            OnPropertyChanged();
            HasRead = false;
        }
    }

    public string SubIndexStr
    {
        // Shows SubIndex in lowercase hex without a prefix, e.g. 26 shows as "1a". Setting "1A" or
        // " 1a " parses back to 26 through SubIndex, which raises the related notifications.
        get => SubIndex.ToString("x");
        set
        {
            if (string.Equals(SubIndexStr, value, StringComparison.Ordinal))
            {
                return;
            }
            try
            {
                SubIndex = Convert.ToUInt16(value.Trim(), 16);
            }
            catch (FormatException)
            {
                // Invalid hex is rethrown as a FormatException carrying the localized message, and
                // SubIndex keeps its old value.
                throw new FormatException(CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResInvalidHexadecimalContent") as string);
            }
            OnPropertyChanged();
        }
    }

    public ushort SubIndex
    {
        get => _subIndex;
        set
        {
            if (_subIndex == value)
            {
                return;
            }
            _subIndex = value;
            OnPropertyChanged(nameof(SubIndexStr));
            OnPropertyChanged(nameof(ReadCommand));
            OnPropertyChanged();
            HasRead = false;
        }
    }

    public uint DataIn
    {
        get => _dataIn;
        set
        {
            if (_dataIn == value)
            {
                return;
            }
            _dataIn = value;
            OnPropertyChanged();
        }
    }

    public uint DataOut
    {
        get => _dataOut;
        set
        {
            if (_dataOut == value)
            {
                return;
            }
            _dataOut = value;
            OnPropertyChanged();
        }
    }

    public string? DataSdoRespon
    {
        get => _dataSdoRespon;
        set
        {
            if (string.Equals(_dataSdoRespon, value, StringComparison.Ordinal))
            {
                return;
            }
            _dataSdoRespon = value;
            OnPropertyChanged();
        }
    }

    public ObservableCollection<SdoResponse> SdoResponses { get; } = new ObservableCollection<SdoResponse>();

    public SDOViewModel(MotionBase motionBase)
    {
        MotionBase = motionBase;
        Sdo.MessageReceived += Sdo_MessageReceived;
    }

    private DelegateCommand? _readCommand;
    public DelegateCommand ReadCommand => _readCommand ?? (_readCommand = new DelegateCommand(Read, () => MotionBase.IsConnected).ObservesProperty(() => MotionBase.IsConnected));

    private void Read()
    {
        try
        {
            SdoResponses.Clear();
            // Any exception from starting the read is reported in a message box, which appears
            // only if MessageBoxManager has been set.
            MotionBase.ReadSdo(NodeID, SubIndex, Index);
        }
        catch (Exception)
        {
            var model = new MessageBoxViewModel
            {
                Title = "SDO",
                Message = "Failed to read config."
            };
            model.ButtonBehaviors.Add(new ButtonBehavior
            {
                ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResOK") as string,
                IsDefault = true,
                ClickAction = () =>
                {
                    MessageBoxManager?.CloseMessageBox(model);
                }
            });

            MessageBoxManager?.ShowMessageBox(model);
        }
    }

    private bool _hasRead;
    public bool HasRead
    {
        get => _hasRead;
        private set
        {
            if (_hasRead == value)
            {
                return;
            }
            _hasRead = value;
            OnPropertyChanged(nameof(WriteCommand));
            OnPropertyChanged();
        }
    }

    private void Sdo_MessageReceived(object? sender, SDOMessage e)
    {
        var response = new SdoResponse
        {
            Index = e.Index,
            Data = e.Msg
        };

        // The existing replies are rescanned before the new one is added. The first reply's error
        // flag is cleared, then the first later reply whose Data differs from the one before it is
        // flagged and the scan stops. E.g. data A, A, B, B flags only the third. The incoming
        // reply is only compared on the next message.
        if (SdoResponses.Any())
        {
            SdoResponses[0].isError = false;
            for (var i = 1; i < SdoResponses.Count; i++)
            {
                if (SdoResponses[i].Data != SdoResponses[i - 1].Data)
                {
                    SdoResponses[i].isError = true;
                    break;
                }
            }
        }

        CrossPlatform.CurrentPlatform.UIDispatcherInvoke?.Invoke(() =>
        {
            // CcdIndex and DataOut are copied from the Sdo object's current values, not from the
            // message.
            CcdIndex = Sdo.CcdIndex;
            DataOut = Sdo.DataOut;
            SdoResponses.Add(response);
            HasRead = true;
        });
    }

    private AsyncDelegateCommand? _writeCommand;
    /// <summary>
    /// Enabled only when connected, when Sdo.CanWrite is true, and when a reply has arrived since
    /// the last address change or write. All three are observed so the button state refreshes.
    /// </summary>
    public AsyncDelegateCommand WriteCommand => _writeCommand ?? (_writeCommand = new AsyncDelegateCommand(WriteAsync, () => MotionBase.IsConnected && Sdo?.CanWrite == true && HasRead)
        .ObservesProperty(() => Sdo.CanWrite).ObservesProperty(() => HasRead).ObservesProperty(() => MotionBase.IsConnected));

    private async Task WriteAsync()
    {
        // Clears earlier replies before sending DataIn, then resets HasRead so the next write
        // needs another read.
        SdoResponses.Clear();
        MotionBase.WriteSdo(NodeID, SubIndex, Index, CcdIndex, DataIn);
        HasRead = false;
    }
}
