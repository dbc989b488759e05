/*
 * Holds a device endpoint found by a network search, together with the address and network
 * interface that found it, and raises property-change notifications. The constructor passes every
 * argument through the setters, then builds Title once. Title is therefore a stored string written
 * only by the constructor and its own setter, while the address and port setters raise a Title
 * notification next to their own. ToolTip and ToString are computed from the controller type and
 * throw InvalidOperationException for a type outside the four listed. Equality and hashing use
 * only the two address and port pairs.
 */
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;

namespace MotionHost.Core;

public sealed class SearchedReceiptDeviceConnectionInfo : IEquatable<SearchedReceiptDeviceConnectionInfo>,
                                                          IDeviceConnectionInfo, INotifyPropertyChanged
{
    private int coordinate;
    private int dynType;
    private string finderIP;
    private NetworkInterface finderNetworkInterface;
    private string hostIPAddress;
    private int hostPort;
    private string motionBaseIP;
    private int motionBasePort;
    private MotionControllerTypes motionControllerType;
    private int tftpPort;
    private string titleStr;

    /// <summary>
    /// Optional arguments default to TFTP port 69, a non-dynamic session, and zero for coordinate
    /// and device type.
    /// </summary>
    public SearchedReceiptDeviceConnectionInfo(string finderIP, NetworkInterface finderNetworkInterface,
                                               string hostIP, int hostPort, string motionBaseIP, int motionBasePort,
                                               int tftpPort = 69, bool dynamicSession = false,
                                               int coordinate = 0, int deviceType = 0)
    {
        // These go through the setters, so each raises PropertyChanged, but no handler can be
        // attached before construction ends.
        FinderIP = finderIP;
        FinderNetworkInterface = finderNetworkInterface;

        HostIP = hostIP;
        HostPort = hostPort;
        MotionBaseIP = motionBaseIP;
        MotionBasePort = motionBasePort;
        TFTPPort = tftpPort;
        // DynamicSession is a get-only auto-property, so this constructor assignment replaces its
        // false initializer.
        DynamicSession = dynamicSession;
        Coordinate = coordinate;
        DeviceType = deviceType;

        // A dynamic session leaves the host out of the title, e.g. base port 6000 gives
        // Host:Dynamically  MotionIP:<base>:6000. Otherwise the host address and port are shown
        // too.
        if (dynamicSession)
        {
            Title = $"Host:Dynamically  MotionIP:{MotionBaseIP}:{MotionBasePort}";
        }
        else
        {
            Title = $"Host:{HostIP}:{HostPort}  MotionIP:{MotionBaseIP}:{MotionBasePort}";
        }
    }

    public int Coordinate
    {
        get => coordinate;
        set
        {
            if (coordinate == value) return;
            coordinate = value;

            OnPropertyChanged();
        }
    }
    public string FinderIP
    {
        get => finderIP;
        set
        {
            if (string.Equals(finderIP, value, StringComparison.Ordinal)) return;
            finderIP = value;
            OnPropertyChanged();
        }
    }

    public NetworkInterface FinderNetworkInterface
    {
        get => finderNetworkInterface;
        set
        {
            // Uses the static object.Equals, which treats two nulls as equal and otherwise defers
            // to the stored interface's Equals.
            if (Equals(finderNetworkInterface, value)) return;
            finderNetworkInterface = value;
            OnPropertyChanged();
        }
    }

    public string HostIP
    {
        get => hostIPAddress;
        set
        {
            if (string.Equals(hostIPAddress, value, StringComparison.Ordinal)) return;
            hostIPAddress = value;
            OnPropertyChanged(nameof(Title)); // 标题会变化
            OnPropertyChanged();
        }
    }

    public int HostPort
    {
        get => hostPort;
        set
        {
            if (hostPort == value) return;
            hostPort = value;
            OnPropertyChanged(nameof(Title)); // 标题会变化
            OnPropertyChanged();
        }
    }

    public string MotionBaseIP
    {
        get => motionBaseIP;
        set
        {
            if (string.Equals(motionBaseIP, value, StringComparison.Ordinal)) return;
            motionBaseIP = value;

            OnPropertyChanged(nameof(Title)); // 标题会变化
            OnPropertyChanged();
        }
    }

    public int MotionBasePort
    {
        get => motionBasePort;
        set
        {
            if (motionBasePort == value) return;
            motionBasePort = value;
            OnPropertyChanged(nameof(Title)); // 标题会变化
            OnPropertyChanged();
        }
    }

    public MotionControllerTypes MotionControllerType
    {
        get => motionControllerType;
        set
        {
            if (motionControllerType == value) return;
            motionControllerType = value;

            OnPropertyChanged(nameof(Title)); // 标题会显示设备类型
            OnPropertyChanged(nameof(ToolTip)); // 提示会显示设备类型
            OnPropertyChanged();
        }
    }

    public int DeviceType
    {
        get => dynType;
        set
        {
            if (dynType == value) return;
            dynType = value;
            OnPropertyChanged();
        }
    }

    public int TFTPPort
    {
        get => tftpPort;
        set
        {
            if (tftpPort == value) return;
            tftpPort = value;

            OnPropertyChanged(nameof(ToolTip)); // 提示会显示TFTP端口
            OnPropertyChanged();
        }
    }

    public bool DynamicSession { get; } = false;

    /// <summary>
    /// Searched entries always report false here, whereas manually added ones report true.
    /// </summary>
    public bool CanRemove => false;

    public string Title
    {
        get => titleStr;
        set
        {
            // Callers may replace the title after construction; setting identical text raises
            // nothing.
            if (string.Equals(titleStr, value, StringComparison.Ordinal)) return;
            titleStr = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Built on each read, e.g. TFTP port 69 with STM32 gives TFTPPort:69(STM32).
    /// </summary>
    public string ToolTip
        => MotionControllerType switch
        {
            MotionControllerTypes.STM32 => $"TFTPPort:{TFTPPort}(STM32)",
            MotionControllerTypes.Emulator => $"TFTPPort:{TFTPPort}(Emulator)",
            MotionControllerTypes.TwinCat => $"TFTPPort:{TFTPPort}(TwinCat)",
            MotionControllerTypes.CODESYS => $"TFTPPort:{TFTPPort}(CODESYS)",
            _ => throw new InvalidOperationException()
        };

    /// <summary>
    /// 用于列表展示
    /// </summary>
    public override string ToString()
        => MotionControllerType switch
        {
            MotionControllerTypes.STM32 =>
                $"Host:{HostIP}:{HostPort}  MotionIP:{MotionBaseIP}:{MotionBasePort}  TFTPPort:{TFTPPort}(STM32)",
            MotionControllerTypes.Emulator =>
                $"Host:{HostIP}:{HostPort}  MotionIP:{MotionBaseIP}:{MotionBasePort}  TFTPPort:{TFTPPort}(Emulator)",
            MotionControllerTypes.TwinCat =>
                $"Host:{HostIP}:{HostPort}  MotionIP:{MotionBaseIP}:{MotionBasePort}  TFTPPort:{TFTPPort}(TwinCat)",
            MotionControllerTypes.CODESYS =>
                $"Host:{HostIP}:{HostPort}  MotionIP:{MotionBaseIP}:{MotionBasePort}  TFTPPort:{TFTPPort}(CODESYS)",
            _ => throw new InvalidOperationException()
        };

    public bool Equals(SearchedReceiptDeviceConnectionInfo? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        // TFTP port, controller type, finder fields and session data are ignored, so two finds of
        // the same endpoints compare equal; string == compares ordinally.
        return HostIP == other.HostIP && HostPort == other.HostPort &&
               MotionBaseIP == other.MotionBaseIP && MotionBasePort == other.MotionBasePort;
    }

    public override bool Equals(object? obj)
    {
        if (obj is null) return false;
        if (ReferenceEquals(this, obj)) return true;

        // An exact runtime type check; because the class is sealed, a match guarantees the cast
        // succeeds.
        return obj.GetType() == GetType() &&
               Equals((SearchedReceiptDeviceConnectionInfo)obj);
    }

    /// <summary>
    /// Uses the same four values as Equals, so equal instances get equal hashes.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(HostIP, HostPort, MotionBaseIP, MotionBasePort);

    public event PropertyChangedEventHandler? PropertyChanged;

    public void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Returns false and raises nothing on equal values; otherwise stores the value and
        // notifies under the caller's member name.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
