/*
 * Holds one SDO reply for the response list: its index, its data text and an error flag that
 * SDOViewModel sets when the data differs from the previous reply. Setters notify only on real
 * changes, and ToString gives "Index : Data", e.g. "5 : ok".
 */
using MotionHost.Core;

namespace MotionHost.ViewModels;

public class SdoResponse : ViewModelBase
{
    private int _index;
    private string _data = "";
    private bool _isError;

    public int Index
    {
        get => _index;
        set
        {
            if (_index == value)
            {
                return;
            }
            _index = value;
            OnPropertyChanged();
        }
    }

    public string Data
    {
        get => _data;
        set
        {
            if (string.Equals(_data, value, StringComparison.Ordinal))
            {
                return;
            }
            _data = value;
            OnPropertyChanged();
        }
    }

    public bool isError
    {
        get => _isError;
        set
        {
            if (_isError == value)
            {
                return;
            }
            _isError = value;
            OnPropertyChanged();
        }
    }

    public override string ToString()
    {
        return $"{Index} : {Data}";
    }
}
