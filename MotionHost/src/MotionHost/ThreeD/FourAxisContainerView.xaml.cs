/*
 * Draws a four-axis model in a 3D view from live motion-base data. The constructor sets the
 * model's structure geometry and subscribes to motion-base events, and the DataContext supplies
 * the view model that says whether the model is shown. When the motion base reconnects as an IPC
 * device, the structure is set again with the same constants. On each M2H message, the pose is
 * taken from the first six DOF actual values. The buttons reset the camera, reload the model or
 * refresh its pose.
 */
using System;
using Prism.Ioc;

namespace MotionHost.ThreeD;

public partial class FourAxisContainerView
{
    private MotionHost.ViewModels.ThreeD.FourAxisContainerViewModel _fourAxisContainerViewModel = null!;
    /// <summary>
    /// Resolved from the Prism container when the view is built, so the container must be ready
    /// before this view is created.
    /// </summary>
    private readonly MotionHost.Core.MotionBase _motionBase = ContainerLocator.Container.Resolve<MotionHost.Core.MotionBase>();

    public FourAxisContainerView()
    {
        InitializeComponent();
        FourAxisView.InitStructure(1185, 650, 584, 150, 34, 40, 24.5f);
        _motionBase.PropertyChanged += MotionBase_PropertyChanged;
        _motionBase.M2HReceived += Default_M2HReceived;
        DataContextChanged += ThreeDView_DataContextChanged;
    }

    private void ThreeDView_DataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is MotionHost.ViewModels.ThreeD.FourAxisContainerViewModel viewModel)
            _fourAxisContainerViewModel = viewModel;
    }

    private void MotionBase_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Reacts only when IsConnected changes and is now true on an IPC device; other property
        // changes and disconnects are ignored.
        if (e.PropertyName != nameof(_motionBase.IsConnected) ||
            !_motionBase.IsConnected ||
            _motionBase.DeviceType != MotionHost.Core.DeviceTypes.IPC)
            return;
        FourAxisView.InitStructure(1185, 650, 584, 150, 34, 40, 24.5f);
    }

    private void Default_M2HReceived(object? sender, EventArgs e)
    {
        // The pattern is also false while no view model has arrived through DataContext. In that
        // case, or when the model is hidden or the status is STATE_Fault, the last pose stays on
        // screen.
        if (_fourAxisContainerViewModel is
            { IsModelVisible: true } &&
            _motionBase.StatusWord != MotionHost.Core.Enums.eState.STATE_Fault)
            FourAxisView.SetPose(
                _motionBase.DOFs[0].ActualValue,
                _motionBase.DOFs[1].ActualValue,
                _motionBase.DOFs[2].ActualValue,
                _motionBase.DOFs[3].ActualValue,
                _motionBase.DOFs[4].ActualValue,
                _motionBase.DOFs[5].ActualValue,
                0);
    }

    private void ButtonBase_OnClick(object sender, System.Windows.RoutedEventArgs e)
    {
        FourAxisView.ResetCameraWithAnimation();
    }

    private void ButtonBaseReload_OnClick(object sender, System.Windows.RoutedEventArgs e)
    {
        FourAxisView.Reload();
    }

    private void ButtonRefreshPose_OnClick(object sender, System.Windows.RoutedEventArgs e)
    {
        FourAxisView.RefreshPose();
    }
}
