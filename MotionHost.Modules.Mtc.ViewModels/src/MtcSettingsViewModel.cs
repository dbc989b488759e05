using System;
using System.Collections.Generic;
using System.Linq;
using MotionHost.Core;
using Prism.Commands;
using Serilog;

namespace MotionHost.Modules.Mtc.ViewModels
{
    public class MtcSettingsViewModel : ViewModelBase
    {
        private const int RefreshIndicatorMs = 1500;

        private readonly MidiService _service;
        private System.Threading.Timer _refreshIndicatorTimer;
        private bool _tempIsEnabled;
        private string _tempSelectedDevice;
        private bool _isRefreshing;
        private DelegateCommand _refreshDevicesCommand;

        public MtcSettingsViewModel(MidiService service)
        {
            _service = service;
            // Temp values are taken once when this view model is built; since it is a singleton,
            // later service changes are not reflected here.
            TempIsEnabled = service.IsEnabled;
            TempSelectedDevice = service.SelectedDeviceName;
            _service.PropertyChanged += OnServicePropertyChanged;
        }

        /// <summary>Staged IsEnabled — written to the service when Apply() is called.</summary>
        public bool TempIsEnabled
        {
            get => _tempIsEnabled;
            set { if (_tempIsEnabled == value) return; _tempIsEnabled = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Staged input device. AvailableDevices always carries this value (even if the device disappeared),
        /// so the combobox never gets SelectedItem=null and re-pops itself open — this was the root cause of
        /// "dropdown closes itself and pops open again after clicking refresh".
        /// </summary>
        public string TempSelectedDevice
        {
            get => _tempSelectedDevice;
            set
            {
                if (_tempSelectedDevice == value) return;
                _tempSelectedDevice = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(AvailableDevices));
            }
        }

        /// <summary>
        /// Union of "devices currently present" + "TempSelectedDevice" — this way an item the user selected
        /// before it disappeared (unplugged) is still in the list, and the combobox SelectedItem stays valid.
        /// </summary>
        public IReadOnlyList<string> AvailableDevices
        {
            get
            {
                var present = _service.AvailableDeviceNames;
                var sel = TempSelectedDevice;
                // Returns the service list itself, so the stale entry is added only when the
                // selection is missing from it. Example: present [A], selected B gives [A, B].
                if (string.IsNullOrEmpty(sel) || present.Contains(sel)) return present;
                return new List<string>(present) { sel };
            }
        }

        public bool IsRefreshing
        {
            get => _isRefreshing;
            private set { if (_isRefreshing == value) return; _isRefreshing = value; OnPropertyChanged(); }
        }

        public DelegateCommand RefreshDevicesCommand
        {
            get => _refreshDevicesCommand ?? (_refreshDevicesCommand = new DelegateCommand(ExecuteRefresh));
        }

        /// <summary>Called by SettingsDialog OK path — commits temp values only, not on every change.</summary>
        public bool Apply()
        {
            _service.IsEnabled = TempIsEnabled;
            // The service setters only stage the values; the service's Apply then saves and
            // reopens.
            _service.SelectedDeviceName = TempSelectedDevice;
            _service.Apply();
            return true;
        }

        private void ExecuteRefresh()
        {
            // Refreshes the list at once, rather than waiting up to a second for the watchdog.
            _service.RefreshDevices();
            IsRefreshing = true;
            OnPropertyChanged(nameof(IsRefreshing));
            // A repeated click restarts the 1.5s indicator instead of letting an earlier timer
            // clear it early.
            _refreshIndicatorTimer?.Dispose();
            _refreshIndicatorTimer = new System.Threading.Timer(_ =>
            {
                var d = MotionHost.ViewModels.CrossPlatform.CurrentPlatform.UIDispatcherInvoke;
                // The timer fires on a pool thread, so the clear is marshalled to the UI when a
                // dispatcher exists.
                if (d != null) d(ClearRefreshIndicator); else ClearRefreshIndicator();
            }, null, TimeSpan.FromMilliseconds(RefreshIndicatorMs), System.Threading.Timeout.InfiniteTimeSpan);
        }

        private void ClearRefreshIndicator()
        {
            IsRefreshing = false;
            OnPropertyChanged(nameof(IsRefreshing));
        }

        private void OnServicePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MidiService.AvailableDeviceNames))
                OnPropertyChanged(nameof(AvailableDevices));
        }
    }
}
