/*
 * Holds editable copies of the seat settings so edits do not reach the client until Apply. The
 * copies are seeded from the saved settings and from the client's current enable state. Apply
 * copies every temporary value into the shared settings object and saves it. It then asks the
 * client to rebind and finally sets the client's enable flag.
 */
using System;
using MotionHost.Core;
using MotionHost.ViewModels.Settings;
using Prism.Commands;

namespace MotionHost.Modules.CinemaSeat.ViewModels;

public class CinemaSeatSettingsViewModel : ViewModelBase
{
    private readonly CinemaSeatClient _client;

    public CinemaSeatSettingsViewModel(CinemaSeatClient client)
    {
        _client = client;
        // The enable flag is taken from the client's live state, while the other values come from
        // these saved settings.
        CinemaSeatSettings settings = CinemaSeatSettings.Default;

        // 初始化暂存值
        TempIsEnabled = client.IsEnable;
        TempLocalPort = settings.LocalPort;
        TempPlcIp = settings.PlcIp;
        TempPlcPort = settings.PlcPort;
        TempFilterBySource = settings.FilterBySource;
        TempOfflineTimeout = settings.OfflineTimeoutMs;
    }

    private bool _tempIsEnabled;
    public bool TempIsEnabled
    {
        get => _tempIsEnabled;
        set
        {
            if (_tempIsEnabled == value) return;
            _tempIsEnabled = value;
            OnPropertyChanged(nameof(TempIsEnabled));
        }
    }

    private int _tempLocalPort;
    public int TempLocalPort
    {
        get => _tempLocalPort;
        set
        {
            if (_tempLocalPort == value) return;
            _tempLocalPort = value;
            OnPropertyChanged(nameof(TempLocalPort));
        }
    }

    private string _tempPlcIp = string.Empty;
    public string TempPlcIp
    {
        get => _tempPlcIp;
        set
        {
            if (string.Equals(_tempPlcIp, value, StringComparison.Ordinal)) return;
            _tempPlcIp = value;
            OnPropertyChanged(nameof(TempPlcIp));
        }
    }

    private int _tempPlcPort;
    public int TempPlcPort
    {
        get => _tempPlcPort;
        set
        {
            if (_tempPlcPort == value) return;
            _tempPlcPort = value;
            OnPropertyChanged(nameof(TempPlcPort));
        }
    }

    private bool _tempFilterBySource;
    public bool TempFilterBySource
    {
        get => _tempFilterBySource;
        set
        {
            if (_tempFilterBySource == value) return;
            _tempFilterBySource = value;
            OnPropertyChanged(nameof(TempFilterBySource));
        }
    }

    private int _tempOfflineTimeout;
    public int TempOfflineTimeout
    {
        get => _tempOfflineTimeout;
        set
        {
            if (_tempOfflineTimeout == value) return;
            _tempOfflineTimeout = value;
            OnPropertyChanged(nameof(TempOfflineTimeout));
        }
    }

    /// <summary>应用并保存设置，返回是否成功（由 Settings UI 调用）。</summary>
    public bool Apply()
    {
        CinemaSeatSettings settings = CinemaSeatSettings.Default;
        settings.IsEnabled = TempIsEnabled;
        settings.LocalPort = TempLocalPort;
        settings.PlcIp = TempPlcIp;
        settings.PlcPort = TempPlcPort;
        settings.FilterBySource = TempFilterBySource;
        settings.OfflineTimeoutMs = TempOfflineTimeout;
        // Settings are written and saved first because the client's ApplyEndpoint reads them from
        // CinemaSeatSettings.Default.
        settings.Save();

        // Order matters: Apply rebinds only when the client is already enabled, and the next line
        // then switches it to match the dialog. With the client off and the dialog on, Apply
        // returns early and IsEnable = true binds with the new values. With the client on and the
        // dialog off, Apply rebinds and then IsEnable = false releases the port.
        _client.Apply();
        _client.IsEnable = TempIsEnabled;
        return true;
    }
}
