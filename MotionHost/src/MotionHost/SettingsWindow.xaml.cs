/*
 * Settings window that owns its own message box and toast managers and hands them to whichever
 * SettingsWindowViewModel becomes its DataContext. The constructor wires the managers into the
 * window's MessageBoxHost and ToastHost. Each DataContext change cleans up the previous view model
 * before attaching and activating the new one. Closing the window cleans up the current view
 * model.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using MessageBox.Shared;
using MessageBox.WPF;
using MotionHost.ViewModels;
using MotionHost.ViewModels.Toasts;

namespace MotionHost
{
    /// <summary>
    /// SettingsWindow.xaml 的交互逻辑
    /// </summary>
    public partial class SettingsWindow : MetroWindow
    {
        private readonly MessageBoxManager _messageBoxManager = new();
        private readonly MessageBoxViewer _messageBoxViewer = new();
        private readonly ToastManager _toastManager = new();

        private SettingsWindowViewModel? _vm;

        public SettingsWindow()
        {
            InitializeComponent();
            MessageBoxHost.Content = _messageBoxViewer;
            _messageBoxViewer.Attach(_messageBoxManager);
            ToastHost.Manager = _toastManager;

            DataContextChanged += OnDataContextChanged;
            Closed += OnClosed;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Cleaning up first keeps a replaced view model from staying active next to the new
            // one.
            DetachViewModel();

            _vm = DataContext as SettingsWindowViewModel;
            if (_vm is null) return;

            // Both managers are set before Activate, so they are already in place when Activate
            // runs.
            _vm.MessageBoxManager = _messageBoxManager;
            _vm.ToastManager      = _toastManager;
            _vm.Activate();
        }

        private void OnClosed(object? sender, EventArgs e)
        {
            DetachViewModel();
        }

        private void DetachViewModel()
        {
            // The field is null after an earlier detach or a DataContext of another type, so a
            // later call, such as close after a reset, does nothing.
            if (_vm is null) return;
            _vm.Cleanup();
            _vm = null;
        }
    }
}
