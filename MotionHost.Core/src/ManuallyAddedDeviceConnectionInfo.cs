/*
 * Holds one user-entered device endpoint (host address and port, motion base address and port,
 * TFTP port, controller type and two integer settings) and raises property-change notifications
 * for binding. A setter returns early on an equal value. Otherwise it stores the value, raises a
 * change for each display property that reads it (Title, ToolTip), then raises one for its own
 * name. Title and ToolTip are rebuilt on each read and throw InvalidOperationException for a
 * controller type outside the four listed. Equality and hashing use the two address and port pairs
 * plus the TFTP port.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace MotionHost.Core;

/// <summary>
/// 已手动添加的设备：用于连接和标题显示
/// </summary>
public sealed class ManuallyAddedDeviceConnectionInfo(
    string hostIP, int hostPort, string motionBaseIP, int motionBasePort, int tftpPort = 69)
    : IDeviceConnectionInfo, INotifyPropertyChanged, IEquatable<ManuallyAddedDeviceConnectionInfo>
{
    /// <summary>
    /// The fields start from the primary constructor arguments; the TFTP port falls back to 69 when
    /// the caller omits it.
    /// </summary>
    private string hostIP = hostIP;
    private int hostPort = hostPort;
    private string motionBaseIP = motionBaseIP;
    private int motionBasePort = motionBasePort;
    /// <summary>
    /// No constructor argument sets this, so it holds the enum's default value until the setter
    /// runs.
    /// </summary>
    private MotionControllerTypes motionControllerType;
    private int tftpPort = tftpPort;
    private int coordinate;
    private int dynType;

    public string HostIP
    {
        get => hostIP;
        set
        {
            // Ordinal comparison, so addresses that differ only in letter case count as a change
            // and raise notifications.
            if (string.Equals(hostIP, value, StringComparison.Ordinal)) return;
            hostIP = value;
            OnPropertyChanged(nameof(Title)); // 标题会显示主机IP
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
            OnPropertyChanged(nameof(Title)); // 标题会显示主机端口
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
            OnPropertyChanged(nameof(Title)); // 标题会显示运动基座IP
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
            OnPropertyChanged(nameof(Title)); // 标题会显示运动基座端口
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Manually added entries can always be removed; JsonIgnore keeps this flag out of serialized
    /// data.
    /// </summary>
    [JsonIgnore] public bool CanRemove => true;

    /// <summary>
    /// 动态指定会话使用的主机端口，与HostPort无关
    /// </summary>
    public bool DynamicSession { get; } = false;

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

    public int TFTPPort
    {
        get => tftpPort;
        set
        {
            if (tftpPort == value) return;
            tftpPort = value;

            // The TFTP port appears only in ToolTip, so Title is not notified here.
            OnPropertyChanged(nameof(ToolTip)); // 提示会显示TFTP端口
            OnPropertyChanged();
        }
    }

    public int Coordinate
    {
        get => coordinate;
        set
        {
            // Coordinate and DeviceType feed no display text, so only their own name is raised.
            if (coordinate == value) return;
            coordinate = value;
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

    /// <summary>
    /// All four listed types give the same text, e.g. host port 5000 and base port 6000 give
    /// Host:&lt;host&gt;:5000  MotionIP:&lt;base&gt;:6000.
    /// </summary>
    [JsonIgnore]
    public string Title
        => MotionControllerType switch
        {
            MotionControllerTypes.STM32 =>
                $"Host:{HostIP}:{HostPort}  MotionIP:{MotionBaseIP}:{MotionBasePort}",
            MotionControllerTypes.Emulator =>
                $"Host:{HostIP}:{HostPort}  MotionIP:{MotionBaseIP}:{MotionBasePort}",
            MotionControllerTypes.TwinCat =>
                $"Host:{HostIP}:{HostPort}  MotionIP:{MotionBaseIP}:{MotionBasePort}",
            MotionControllerTypes.CODESYS =>
                $"Host:{HostIP}:{HostPort}  MotionIP:{MotionBaseIP}:{MotionBasePort}",
            _ => throw new InvalidOperationException()
        };

    /// <summary>
    /// Built on each read, e.g. TFTP port 69 with TwinCat gives TFTPPort:69(TwinCat).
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
    /// Controller type, Coordinate and DeviceType are left out, so entries that differ only in
    /// those compare equal; string == compares ordinally.
    /// </summary>
    public bool Equals(ManuallyAddedDeviceConnectionInfo? other) =>
        other is not null && HostIP == other.HostIP && HostPort == other.HostPort &&
        MotionBaseIP == other.MotionBaseIP && MotionBasePort == other.MotionBasePort &&
        TFTPPort == other.TFTPPort;

    /// <summary>
    /// An object of another type becomes null through as, and the typed overload answers false for
    /// null.
    /// </summary>
    public override bool Equals(object? obj) => Equals(obj as ManuallyAddedDeviceConnectionInfo);

    /// <summary>
    /// Combines exactly the five values that Equals compares, so equal instances get equal hashes.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(HostIP, HostPort, MotionBaseIP, MotionBasePort, TFTPPort);

    public override string ToString() =>
        $"Host:{HostIP}:{HostPort}  MotionIP:{MotionBaseIP}:{MotionBasePort}  TFTPPort:{TFTPPort}";

    public event PropertyChangedEventHandler? PropertyChanged;

    public void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Returns false and raises nothing when EqualityComparer<T>.Default finds the values
        // equal; otherwise stores the value and notifies under the caller's member name.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
