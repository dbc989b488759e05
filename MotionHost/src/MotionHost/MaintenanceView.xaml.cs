/*
 * A maintenance screen owns its own message box and toast managers and lends them to its
 * MaintenanceViewModel so the view model's dialogs and toasts appear inside this view. It attaches
 * them when the DataContext is set and on Loaded, and hands back the defaults on a DataContext
 * change or Unloaded. Jogging is stopped whenever the view unloads or its host window is
 * deactivated, so motion does not continue once the user has left the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MotionHost.Controls;
using MotionHost.ViewModels;
using MotionHost.ViewModels.Toasts;
using MessageBox.Shared;
using MessageBox.WPF;

namespace MotionHost;

public partial class MaintenanceView : UserControl
{
    /// <summary>
    /// Kept so the Deactivated handler can be removed from the same window it was added to.
    /// </summary>
    private Window _hostWindow;
    private readonly MessageBoxManager _messageBoxManager = new();
    private readonly MessageBoxViewer _messageBoxViewer = new();
    private readonly ToastManager _toastManager = new();
    private MaintenanceViewModel _vm;

    /// <summary>
    /// Constructor
    /// </summary>
    public MaintenanceView()
    {
        InitializeComponent();
        // The viewer is shown in the view's MessageBoxHost and fed by this view's manager, which
        // is what the view model receives.
        MessageBoxHost.Content = _messageBoxViewer;
        _messageBoxViewer.Attach(_messageBoxManager);
        ToastHost.Manager = _toastManager;
        DataContextChanged += MaintenanceView_OnDataContextChanged;
    }

    private void MaintenanceView_OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Release runs before the swap so the outgoing view model gets the defaults back.
        ReleaseViewModelOutlets();
        _vm = DataContext as MaintenanceViewModel;
        AttachViewModelOutlets();
    }

    private void AttachViewModelOutlets()
    {
        if (_vm is null)
        {
            return;
        }

        _vm.MessageBoxManager = _messageBoxManager;
        _vm.ToastManager = _toastManager;
    }

    private void ReleaseViewModelOutlets()
    {
        if (_vm is null)
        {
            return;
        }

        // Reset only if the view model still holds this view's instance, so a manager set by
        // someone else is left alone.
        if (ReferenceEquals(_vm.MessageBoxManager, _messageBoxManager))
        {
            _vm.MessageBoxManager = MessageBoxManager.Default;
        }

        if (ReferenceEquals(_vm.ToastManager, _toastManager))
        {
            _vm.ToastManager = ToastManager.Default;
        }
    }

    private void MaintenanceView_OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire more than once; unsubscribing first keeps exactly one handler on the
        // current window.
        if (_hostWindow is not null)
        {
            _hostWindow.Deactivated -= HostWindow_OnDeactivated;
        }
        _hostWindow = Window.GetWindow(this);
        if (_hostWindow is not null)
        {
            _hostWindow.Deactivated += HostWindow_OnDeactivated;
        }

        // Re-attaches after a previous Unloaded released the managers while the DataContext stayed
        // the same.
        AttachViewModelOutlets();
    }

    private void MaintenanceView_OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_hostWindow is not null)
        {
            _hostWindow.Deactivated -= HostWindow_OnDeactivated;
            _hostWindow = null;
        }
        // The jog is stopped before the managers are released, while the view model is still
        // connected.
        AbortJog();
        ReleaseViewModelOutlets();
    }

    private void HostWindow_OnDeactivated(object sender, EventArgs e)
    {
        // Losing window activation stops any jog in progress, because the button release may never
        // reach this window.
        AbortJog();
    }

    public void AbortJog()
    {
        _vm?.AbortJog();
    }
}
