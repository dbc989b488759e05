using System.Windows.Controls;
using Prism.Events;
using Prism.Navigation.Regions;

namespace MotionHost.ThreeD;

/// <summary>
/// 根据数据模型中记录的设备类型，动态的将视图区域切换为六自由度平台视图或四轴平台视图
/// </summary>
public partial class ThreeDView : UserControl, IRegionAware
{
    private readonly IRegionManager _regionManager;
    private readonly IEventAggregator _ea;
    private IRegionNavigationJournal _journal;
    private int _deviceType;

    public ThreeDView(IRegionManager regionManager, IEventAggregator ea)
    {
        _regionManager = regionManager;
        _ea = ea;
        InitializeComponent();

        // 用 PubSubEvent 视图订阅此事件
        _ea.GetEvent<MotionHost.ViewModels.ThreeD.DeviceTypeChangedEvent>().Subscribe(OnDeviceTypeChanged);
    }

    /// <summary>
    /// ThreeDView 会接到 DeviceTypeChanged，根据 deviceType：
    ///     0、1 → 调用 IRegionManager.RequestNavigate(NavigateAddresses.ThreeDViewContentRegion, NavigateAddresses.SixDof3DContainerView)
    ///     4 → 调用 IRegionManager.RequestNavigate(NavigateAddresses.ThreeDViewContentRegion, NavigateAddresses.FourAxisContainerView)
    /// 这样 Region 里就会显示对应的 3D 子视图
    /// </summary>
    /// <param name="deviceType"></param>
    private void OnDeviceTypeChanged(int deviceType)
    {
        // If UIDispatcherInvoke is null, the ?. skips the call and no navigation happens.
        MotionHost.ViewModels.CrossPlatform.CurrentPlatform.UIDispatcherInvoke?.Invoke(() =>    // `UIDispatcherInvoke` 保证在 WPF UI 线程里执行内部代码，这对 prism 导航通常是必须的
        {
            // Device types other than 0, 1 and 4 leave the current sub-view in place.
            switch (deviceType)
            {
                case 0:
                case 1:
                    _deviceType = deviceType;
                    _regionManager.RequestNavigate(
                        MotionHost.ViewModels.NavigateAddresses.ThreeDViewContentRegion,
                        MotionHost.ViewModels.NavigateAddresses.SixDof3DContainerView);
                    break;
                case 4:
                    _deviceType = deviceType;
                    _regionManager.RequestNavigate(
                        MotionHost.ViewModels.NavigateAddresses.ThreeDViewContentRegion,
                        MotionHost.ViewModels.NavigateAddresses.FourAxisContainerView);
                    break;
            }
        });
    }



    public bool IsNavigationTarget(NavigationContext navigationContext) => true;

    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        _journal = navigationContext.NavigationService.Journal;
        // Each time this view is navigated to, the region shows the sub-view for the last device type
        // (six-axis until a device type is received).
        _regionManager.RequestNavigate(MotionHost.ViewModels.NavigateAddresses.ThreeDViewContentRegion,
            _deviceType == 4
                ? MotionHost.ViewModels.NavigateAddresses.FourAxisContainerView
                : MotionHost.ViewModels.NavigateAddresses.SixDof3DContainerView);
    }

    public void OnNavigatedFrom(NavigationContext navigationContext) { }
}
