/*
 * Holds the editable connection settings for one manually added device (host and motion IP
 * addresses, host, motion and TFTP ports) and the list of devices added so far. AddDevice checks
 * both addresses and the host port range, shows a localized WarningMessage on the first failure,
 * and rejects an entry equal to one already listed. If all checks pass, it appends the entry. Both
 * adding and removing then rewrite the whole list to a JSON file under the user's application-data
 * folder, so the file always mirrors the collection after each change.
 */
using System.Collections.ObjectModel;
using MotionHost.Core;
using Prism.Commands;
using ValteNo.CommonModule.Json;
using static System.Net.IPAddress;

namespace MotionHost.ViewModels;

public class AddDeviceViewModel : ViewModelBase
{
    private string hostIPAddress = "192.168.1.200";
    private int hostPort = 10010;
    private string motionIPAddress = "192.168.1.150";
    private int motionPort = 10000;
    private int tFTPPort = 10069;
    private string warningMessage = "";
    private ObservableCollection<ManuallyAddedDeviceConnectionInfo> manuallyAddedDevices = [];

    public string HostIPAddress
    {
        get => hostIPAddress;
        set
        {
            // Ordinal comparison: an unchanged value raises no notifications. A change notifies
            // AddDeviceCommand's property name before the field's own name.
            if (string.Equals(hostIPAddress, value, StringComparison.Ordinal)) return;
            hostIPAddress = value;
            OnPropertyChanged(nameof(AddDeviceCommand));
            OnPropertyChanged(nameof(HostIPAddress));
        }
    }
    public int HostPort
    {
        get => hostPort;
        set
        {
            if (hostPort == value) return; ;
            hostPort = value;
            OnPropertyChanged(nameof(AddDeviceCommand));
            OnPropertyChanged(nameof(HostPort));
        }
    }
    public string MotionIPAddress
    {
        get => motionIPAddress;
        set
        {
            if (string.Equals(motionIPAddress, value, StringComparison.Ordinal)) return;
            motionIPAddress = value;
            OnPropertyChanged(nameof(AddDeviceCommand));
            OnPropertyChanged(nameof(MotionIPAddress));
        }
    }
    public int MotionPort
    {
        get => motionPort;
        set
        {
            if (motionPort == value) return; ;
            motionPort = value;
            OnPropertyChanged(nameof(AddDeviceCommand));
            OnPropertyChanged(nameof(MotionPort));
        }
    }
    public int TFTPPort
    {
        get => tFTPPort;
        set
        {
            if (tFTPPort == value) return; ;
            tFTPPort = value;
            OnPropertyChanged(nameof(AddDeviceCommand));
            OnPropertyChanged(nameof(TFTPPort));
        }
    }
    public string WarningMessage
    {
        get => warningMessage;
        set
        {
            if (string.Equals(warningMessage, value, StringComparison.Ordinal)) return;
            warningMessage = value;
            OnPropertyChanged(nameof(WarningMessage));
        }
    }
    public ObservableCollection<ManuallyAddedDeviceConnectionInfo> ManuallyAddedDevices
    {
        get => manuallyAddedDevices;
        set
        {
            // ObservableCollection does not override Equals, so this only skips assigning the same
            // instance; a different collection with equal contents still replaces it.
            if (Equals(manuallyAddedDevices, value))
                return;
            manuallyAddedDevices = value;
            OnPropertyChanged(nameof(AddDeviceCommand));
            OnPropertyChanged(nameof(RemoveDeviceCommand));
            OnPropertyChanged(nameof(ManuallyAddedDevices));
        }
    }

    DelegateCommand? _addDeviceCommand = null;
    /// <summary>
    /// Created on first access and cached, so every binding gets the same command instance.
    /// </summary>
    public DelegateCommand AddDeviceCommand =>
        _addDeviceCommand ?? (_addDeviceCommand = new DelegateCommand(AddDevice));
    /// <summary>
    /// 添加手动新建的设备
    /// </summary>
    private void AddDevice()
    {
        // Cleared first so a warning from an earlier failed attempt does not linger after a
        // successful add.
        WarningMessage = "";
        // IPAddress.TryParse via the static import; the parsed address is discarded, only whether
        // the text parses matters. Text like "host" fails here.
        if (!TryParse(HostIPAddress, out _))
        {
            // The resource is cast with 'as', so a missing or non-string resource leaves
            // WarningMessage null.
            WarningMessage = CrossPlatform.CurrentPlatform.GetResource("LangResInvalidHostIPAddress") as string;
            return;
        }
        if (!TryParse(MotionIPAddress, out _))
        {
            WarningMessage = CrossPlatform.CurrentPlatform.GetResource("LangResInvalidMotionIPAddress") as string;
            return;
        }
        // Inclusive range 1024–49151: 10010 passes, 80 or 50000 set the warning and stop the add.
        if (HostPort<1024||HostPort>49151)
        {
            WarningMessage = CrossPlatform.CurrentPlatform.GetResource("LangResInvalidHostPort") as string;
            return;
        }
        ManuallyAddedDeviceConnectionInfo manuallyAddedDeviceConnectionInfo = new(HostIPAddress, HostPort, MotionIPAddress, MotionPort, TFTPPort);
        // Duplicates are judged by ManuallyAddedDeviceConnectionInfo.Equals, so what counts as a
        // duplicate depends on that type's equality.
        if (ManuallyAddedDevices.Any(v => v.Equals(manuallyAddedDeviceConnectionInfo)))
        {
            WarningMessage = CrossPlatform.CurrentPlatform.GetResource("LangResThereIsAlreadyADuplicate") as string;
            return;
        }
        ManuallyAddedDevices.Add(manuallyAddedDeviceConnectionInfo);
        // Saved after every successful add, writing the full collection rather than only the new
        // entry.
        SaveManuallyAddedDevices();
    }

    DelegateCommand<ManuallyAddedDeviceConnectionInfo>? _removeDeviceCommand = null;
    public DelegateCommand<ManuallyAddedDeviceConnectionInfo> RemoveDeviceCommand =>
        _removeDeviceCommand ?? (_removeDeviceCommand = new DelegateCommand<ManuallyAddedDeviceConnectionInfo>(RemoveDevice));
    /// <summary>
    /// 移除手动添加的设备
    /// </summary>
    /// <param name="manuallyAddedDeviceConnectionInfo"></param>
    private void RemoveDevice(ManuallyAddedDeviceConnectionInfo manuallyAddedDeviceConnectionInfo)
    {
        // If the item is not in the collection, Remove changes nothing, yet the list is still
        // saved.
        ManuallyAddedDevices.Remove(manuallyAddedDeviceConnectionInfo);
        SaveManuallyAddedDevices();
    }

    private void SaveManuallyAddedDevices()
    {
        // Fixed path: application-data folder, then a vendor subfolder, then nameof(MotionHost),
        // which yields "MotionHost".
        var file = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Torlalin",
            nameof(MotionHost),
            "ManuallyAddedDevices.json");
        ManuallyAddedDevices.ToJsonFile(file);
    }
}
