/*
 * Lets the user edit turntable connection settings in temporary fields and commit them only in
 * Apply. The constructor reads TurntableSettings.Default and builds a selector that lists only
 * turntable devices, with an offline fallback built from the stored endpoints. It then copies the
 * stored values into the manual fields. It preselects the stored device now, and tries again
 * whenever the device list changes while nothing is selected. Each manual field re-raises
 * ManualValidationMessage, which checks IPv4 addresses and port ranges and returns a localized
 * message or null. Apply validates in manual mode, saves the settings, then pushes the endpoints
 * into the shared TurntableClient.
 */
using MotionHost.Core;
using Prism.Ioc;
using System.Net;
using System.Net.Sockets;

namespace MotionHost.ViewModels;

public class TurntableSettingsViewModel : ViewModelBase
{
    private bool temp_IsEnabled;
    private bool temp_IsManual;

    public TurntableSettingsViewModel(IContainerProvider container)
    {
        var ts = Settings.TurntableSettings.Default;
        var seed = OfflineDeviceConnectionInfo.TryCreate(ts.HostIP, ts.HostPort, ts.MotionBaseIP, ts.MotionBasePort, DeviceTypes.Turntable);
        DeviceSelector = new DeviceSelectorViewModel(
            container,
            v => v.DeviceType == DeviceTypes.Turntable,
            canManuallyAdd: false,
            offlineFallbackDevice: seed);

        TempIsEnabled = ts.IsEnabled;
        TempIsManual = ts.IsManual;

        // Manual fields are overwritten only when a remote endpoint is stored (non-blank IP,
        // non-zero port); otherwise the field initializer defaults stay.
        if (!string.IsNullOrWhiteSpace(ts.MotionBaseIP) && ts.MotionBasePort != 0)
        {
            ManualHostIP = ts.HostIP;
            ManualHostPort = ts.HostPort;
            ManualMotionBaseIP = ts.MotionBaseIP;
            ManualMotionBasePort = ts.MotionBasePort;
        }

        int stPort = ts.TftpPort;
        // A stored TFTP port outside 1 to 65535, such as 0 or 70000, is replaced with 10069.
        ManualTftpPort = stPort is >= 1 and <= 65535 ? ts.TftpPort : 10069;

        TrySelectPersistedDevice();
        // The handler is attached after the first attempt, so a list filled later still gets the
        // stored device selected.
        DeviceSelector.DeviceConnectionInfoList.CollectionChanged += OnDeviceListChanged;
    }

    public DeviceSelectorViewModel DeviceSelector { get; }

    public bool TempIsEnabled
    {
        get => temp_IsEnabled;
        set
        {
            if (temp_IsEnabled == value)
                return;
            temp_IsEnabled = value;
            OnPropertyChanged();
        }
    }

    public bool TempIsManual
    {
        get => temp_IsManual;
        set
        {
            if (temp_IsManual == value)
                return;
            temp_IsManual = value;
            OnPropertyChanged();
        }
    }

    public string ManualHostIP
    {
        get => manualHostIP;
        set
        {
            if (string.Equals(manualHostIP, value, StringComparison.Ordinal))
                return;
            manualHostIP = value;
            // The message is computed on each read, so notifying it before the property itself
            // still yields the current result.
            OnPropertyChanged(nameof(ManualValidationMessage));
            OnPropertyChanged();
        }
    }

    public int ManualHostPort
    {
        get => manualHostPort;
        set
        {
            if (manualHostPort == value)
                return;
            manualHostPort = value;
            OnPropertyChanged(nameof(ManualValidationMessage));
            OnPropertyChanged();
        }
    }

    public string ManualMotionBaseIP
    {
        get => manualMotionBaseIP;
        set
        {
            if (string.Equals(manualMotionBaseIP, value, StringComparison.Ordinal))
                return;
            manualMotionBaseIP = value;
            OnPropertyChanged(nameof(ManualValidationMessage));
            OnPropertyChanged();
        }
    }

    public int ManualMotionBasePort
    {
        get => manualMotionBasePort;
        set
        {
            if (manualMotionBasePort == value)
                return;
            manualMotionBasePort = value;
            OnPropertyChanged(nameof(ManualValidationMessage));
            OnPropertyChanged();
        }
    }

    public int ManualTftpPort
    {
        get => manualTFTPPort;
        set
        {
            if (manualTFTPPort == value)
                return;
            manualTFTPPort = value;
            OnPropertyChanged(nameof(ManualValidationMessage));
            OnPropertyChanged();
        }
    }

    public string? ManualValidationMessage
    {
        get
        {
            string? message = ValidateManualEndpoint(ManualHostIP, ManualHostPort, ManualMotionBaseIP, ManualMotionBasePort, ManualTftpPort);
            // If GetResource is null or returns something other than a string, the raw resource
            // key is returned as the message.
            return message is null ? null : CrossPlatform.CurrentPlatform.GetResource?.Invoke(message) as string ?? message;
        }
    }

    /// <summary>
    /// The checks run in order and the first failure wins; for example, two valid addresses with
    /// hostPort 0 return "LangResInvalidPort".
    /// </summary>
    internal static string? ValidateManualEndpoint(string? hostIP, int hostPort, string? motionBaseIP, int motionBasePort, int tftpPort = 10069)
    {
        if (!IsIPv4(hostIP))
            return "LangResInvalidHostIPAddress";
        if (!IsIPv4(motionBaseIP))
            return "LangResInvalidTurntableIPAddress";
        // Both ports share one check and one key, so the message does not say which port is out of
        // range.
        if (hostPort is < 1 or > 65535 || motionBasePort is < 1 or > 65535)
            return "LangResInvalidPort";
        if (tftpPort is < 1 or > 65535)
            return "LangResInvalidTftpPort";
        return null;
    }

    private static bool IsIPv4(string? ip)
    {
        ip = ip?.Trim();
        // Requiring four dot-separated parts rejects short forms that IPAddress.TryParse accepts,
        // such as "10.1". The family check rejects IPv6, and a null input yields false because the
        // null length is not equal to 4.
        return ip?.Split('.').Length == 4
            && IPAddress.TryParse(ip, out IPAddress? address)
            && address.AddressFamily == AddressFamily.InterNetwork;
    }

    private string manualHostIP = "192.168.1.200";
    private int manualHostPort = 10011;
    private string manualMotionBaseIP = "192.168.1.151";
    private int manualMotionBasePort = 10000;
    private int manualTFTPPort = 10069;

    private void OnDeviceListChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Selection is restored only when nothing is selected, so list changes never replace a
        // choice the user has made.
        if (DeviceSelector.SelectedDeviceConnectionInfo is null)
            TrySelectPersistedDevice();
    }

    private void TrySelectPersistedDevice()
    {
        var s = Settings.TurntableSettings.Default;
        if (string.IsNullOrWhiteSpace(s.MotionBaseIP) || s.MotionBasePort == 0) return;
        // All four endpoint fields must match exactly, using ordinal and case-sensitive string
        // equality with no trimming.
        var match = DeviceSelector.DeviceConnectionInfoList.FirstOrDefault(d =>
            d.MotionBaseIP == s.MotionBaseIP &&
            d.MotionBasePort == s.MotionBasePort &&
            d.HostIP == s.HostIP &&
            d.HostPort == s.HostPort);
        if (match is not null)
            DeviceSelector.SelectedDeviceConnectionInfo = match;
    }

    public void Apply()
    {
        var ts = Settings.TurntableSettings.Default;
        var client = Devices.TurntableClient.Default;
        var selected = DeviceSelector.SelectedDeviceConnectionInfo;
        // Validation comes before any write, so a failure throws the localized message and leaves
        // the settings unchanged; callers must catch it.
        if (TempIsManual)
        {
            string? validationMessage = ManualValidationMessage;
            if (validationMessage is not null)
                throw new InvalidOperationException(validationMessage);
        }

        ts.IsEnabled = TempIsEnabled;
        ts.IsManual = TempIsManual;
        if (TempIsManual)
        {
            ts.HostIP = ManualHostIP.Trim();
            ts.HostPort = ManualHostPort;
            ts.MotionBaseIP = ManualMotionBaseIP.Trim();
            ts.MotionBasePort = ManualMotionBasePort;
            ts.TftpPort = ManualTftpPort;
        }
        else if (selected is not null)
        {
            ts.HostIP = selected.HostIP;
            ts.HostPort = selected.HostPort;
            ts.MotionBaseIP = selected.MotionBaseIP;
            ts.MotionBasePort = selected.MotionBasePort;
        }
        // This guard keeps the saved value and the client's TFTP port in range even when a stored
        // value was invalid.
        if (ts.TftpPort is < 1 or > 65535)
            ts.TftpPort = 10069;
        ts.Save();

        // The endpoints are set while IsEnable is false, and the chosen enable flag is applied
        // last, after all five values are in place.
        client.IsEnable = false;
        client.LocalIP = ts.HostIP;
        client.LocalPort = ts.HostPort;
        client.RemoteIP = ts.MotionBaseIP;
        client.RemotePort = ts.MotionBasePort;
        client.TftpPort = ts.TftpPort;
        client.IsEnable = TempIsEnabled;
    }

    private static void ShowError(string title, string message)
    {
        var vm = new MessageBox.Shared.MessageBoxViewModel
        {
            Title = title,
            Message = message
        };
        vm.ButtonBehaviors.Add(new MessageBox.Shared.ButtonBehavior
        {
            ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResOK") as string,
            IsDefault = true,
            ClickAction = () => MessageBox.Shared.MessageBoxManager.Default.CloseMessageBox(vm)
        });
        MessageBox.Shared.MessageBoxManager.Default.ShowMessageBox(vm);
    }
}
