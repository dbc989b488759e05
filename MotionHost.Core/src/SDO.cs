/*
 * Decodes a received SDO reply and keeps its data value and a reply-code index for binding. It
 * then passes a spaced hex rendering of the reply to MessageReceived subscribers. CanWrite starts
 * false and becomes true on the first reply carrying one of the three recognised codes.
 */
using System.Text.RegularExpressions;
using ValteNo.CommonModule;

namespace MotionHost.Core;

public class SDO : ViewModelBase
{
    private ushort _ccdIndex = 1;
    private uint _dataOut;
    private bool _canWrite;

    public uint DataOut
    {
        get => _dataOut;
        set
        {
            if (_dataOut == value) return;
            _dataOut = value;
            OnPropertyChanged();
        }
    }

    public ushort CcdIndex
    {
        get => _ccdIndex;
        set
        {
            if (_ccdIndex == value) return;
            _ccdIndex = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// 是否可以向控制器下发/提交写 SDO
    /// 连接前不可以.
    /// </summary>
    public bool CanWrite
    {
        get => _canWrite;
        internal set
        {
            if (_canWrite == value) return;
            _canWrite = value;
            OnPropertyChanged();
        }
    }

    public event EventHandler<SDOMessage>? MessageReceived;

    public void DataReceived(ReadOnlyMemory<byte> e)
    {
        var m = e.BytesToStructV2<DataStruct.SDOMessageStruct>();
        DataOut = m.Data;

        // The fields are printed as 2, 4, 2 and 8 hex digits when each fits its width. The regex
        // then puts a space before every pair that follows two hex digits, e.g. code 0x4B, index
        // 0x6040, sub-index 0 and data 0xF give 4B 60 40 00 00 00 00 0F.
        var msg = $"{m.Ccd:X2}{m.Index:X4}{m.SubIndex:X2}{m.Data:X8}";
        var msg2 = Regex.Replace(msg, "(?<=[0-9A-F]{2})[0-9A-F]{2}", " $0");

        switch (m.Ccd)
        {
            case 0x4F:
                CcdIndex = 0;
                CanWrite = true;
                break;
            case 0x4B:
                CcdIndex = 1;
                CanWrite = true;
                break;
            case 0x43:
                CcdIndex = 2;
                CanWrite = true;
                break;
            // This code throws after DataOut is already updated and before MessageReceived, so
            // subscribers get no message; codes not listed leave CcdIndex and CanWrite unchanged.
            case 0x80:
                throw new ApplicationException("Operation failed!");
        }

        MessageReceived?.Invoke(this, new SDOMessage { Index = m.NodeID, Msg = msg2 });
    }
}
