/*
 * Holds the motion base, its DOF and actuator child view models, and a set of panel visibility
 * flags that are restored from MainSettings.Default when the object is built. After that, each
 * setter writes its value back to the settings and saves right away. The DOF and actuator flags
 * also set IsActive on their child view models, so hiding a panel deactivates the matching child.
 * The turntable client is exposed as its shared Default instance. IsActuatorSpeedVisible is read
 * straight from the settings and never raises a change notification, so bindings see the value as
 * it was when they read it.
 */
using MotionHost.Core;
using Prism.Ioc;

namespace MotionHost.ViewModels;

public class StatusViewModel : ViewModelBase
{
    private readonly IContainerProvider _container;
    private MotionBase wt;
    private bool _isDofViewsVisible;
    private bool _isActuatorViewsVisible;
    private bool _isOnboardIOViewVisible;
    private bool _isTurntableViewVisible;
    private bool _isExternalIOViewVisible;
    private bool _isMtcViewVisible;
    private bool _isPrintViewVisible;

    public MotionBase MotionBase
    {
        get => wt;
        private set
        {
            // The static Equals handles a null on either side, and assigning the same instance
            // raises no notification.
            if (Equals(wt, value)) return;
            wt = value;
            OnPropertyChanged();
        }
    }
    /// <summary>
    /// Both child view models are get-only and are assigned once in the constructor from the same
    /// motion base.
    /// </summary>
    public DOFsViewModel DOFsViewModel { get; }
    public ActuatorsViewModel ActuatorsViewModel { get; }

    /// <summary>动态显示/隐藏 DOF 监控面板，持久化到设置</summary>
    public bool IsDOFViewsVisible
    {
        get => _isDofViewsVisible;
        set
        {
            // Returning early on an unchanged value avoids a needless settings write, a disk save
            // and an extra notification.
            if (value == _isDofViewsVisible) return;
            _isDofViewsVisible = value;
            OnPropertyChanged();
            // This keeps the child's active state equal to the panel flag, so the two can't drift
            // apart after a toggle.
            DOFsViewModel.IsActive = value;
            ViewModels.Settings.MainSettings.Default.IsDOFViewsVisible = IsDOFViewsVisible;
            // Each visibility setter saves on its own, so toggling several panels triggers one
            // save per change.
            ViewModels.Settings.MainSettings.Default.Save();
        }
    }

    /// <summary>动态显示/隐藏 执行器 监控面板，持久化到设置</summary>
    public bool IsActuatorViewsVisible
    {
        get => _isActuatorViewsVisible;
        set
        {
            if (value == _isActuatorViewsVisible) return;
            _isActuatorViewsVisible = value;
            OnPropertyChanged();
            ActuatorsViewModel.IsActive = value;
            ViewModels.Settings.MainSettings.Default.IsActuatorViewsVisible = IsActuatorViewsVisible;
            ViewModels.Settings.MainSettings.Default.Save();
        }
    }

    /// <summary>动态显示/隐藏 OnboardIO 视图，持久化到设置</summary>
    public bool IsOnboardIOViewVisible
    {
        get => _isOnboardIOViewVisible;
        set
        {
            if (value == _isOnboardIOViewVisible) return;
            _isOnboardIOViewVisible = value;
            OnPropertyChanged();
            ViewModels.Settings.MainSettings.Default.IsOnboardIOViewVisible = IsOnboardIOViewVisible;
            ViewModels.Settings.MainSettings.Default.Save();
        }
    }

    /// <summary>转台客户端</summary>
    public Devices.TurntableClient TurntableClient => Devices.TurntableClient.Default;

    /// <summary>动态显示/隐藏 Turntable 视图，持久化到设置</summary>
    public bool IsTurntableViewVisible
    {
        get => _isTurntableViewVisible;
        set
        {
            if (value == _isTurntableViewVisible) return;
            _isTurntableViewVisible = value;
            OnPropertyChanged();
            ViewModels.Settings.MainSettings.Default.IsTurntableViewVisible = IsTurntableViewVisible;
            ViewModels.Settings.MainSettings.Default.Save();
        }
    }

    /// <summary>动态显示/隐藏 MTC 视图，持久化到设置</summary>
    public bool IsMtcViewVisible
    {
        get => _isMtcViewVisible;
        set
        {
            if (value == _isMtcViewVisible) return;
            _isMtcViewVisible = value;
            OnPropertyChanged();
            ViewModels.Settings.MainSettings.Default.IsMtcViewVisible = IsMtcViewVisible;
            ViewModels.Settings.MainSettings.Default.Save();
        }
    }

    /// <summary>外部IO客户端</summary>
    public Devices.ExternalIODevice.ExternalIOClient ExternalIOClient => Devices.ExternalIODevice.ExternalIOClient.Default;

    /// <summary>动态显示/隐藏 外部IO 视图，持久化到设置</summary>
    public bool IsExternalIOViewVisible
    {
        get => _isExternalIOViewVisible;
        set
        {
            if (value == _isExternalIOViewVisible) return;
            _isExternalIOViewVisible = value;
            OnPropertyChanged();
            ViewModels.Settings.MainSettings.Default.IsExternalIOViewVisible = IsExternalIOViewVisible;
            ViewModels.Settings.MainSettings.Default.Save();
        }
    }

    /// <summary>
    /// Nothing here raises PropertyChanged for this value, so a later change to the setting shows
    /// up only when a binding re-reads it.
    /// </summary>
    public bool IsActuatorSpeedVisible => ViewModels.Settings.MainSettings.Default.IsActuatorSpeedVisible;

    /// <summary>动态显示/隐藏 Print 视图，持久化到设置</summary>
    public bool IsPrintViewVisible
    {
        get => _isPrintViewVisible;
        set
        {
            if (value == _isPrintViewVisible) return;
            _isPrintViewVisible = value;
            OnPropertyChanged();
            ViewModels.Settings.MainSettings.Default.IsPrintViewVisible = IsPrintViewVisible;
            ViewModels.Settings.MainSettings.Default.Save();
        }
    }

    /// <summary>
    /// These are built with parameterless constructors and do not depend on the motion base passed
    /// to the constructor.
    /// </summary>
    public ExternalIOStatusViewModel ExternalIOStatusViewModel { get; } = new();
    public TurntableStatusViewModel TurntableStatusViewModel { get; } = new();

    public StatusViewModel(MotionBase motionBase, IContainerProvider container)
    {
        MotionBase = motionBase;
        _container = container;

        // The children must exist before the restore below, because it sets IsActive on them.
        DOFsViewModel = new DOFsViewModel(motionBase);
        ActuatorsViewModel = new ActuatorsViewModel(motionBase);

        // 从设置恢复视图显示状态
        _isDofViewsVisible = ViewModels.Settings.MainSettings.Default.IsDOFViewsVisible;
        // The backing fields are written directly, not through the setters, so startup does not
        // save the settings it has just read.
        DOFsViewModel.IsActive = _isDofViewsVisible;
        // Because the setter was bypassed, the notification is raised by hand so bound views pick
        // up the restored value.
        OnPropertyChanged(nameof(IsDOFViewsVisible));

        _isActuatorViewsVisible = ViewModels.Settings.MainSettings.Default.IsActuatorViewsVisible;
        ActuatorsViewModel.IsActive = _isActuatorViewsVisible;
        OnPropertyChanged(nameof(IsActuatorViewsVisible));

        _isOnboardIOViewVisible = ViewModels.Settings.MainSettings.Default.IsOnboardIOViewVisible;
        OnPropertyChanged(nameof(IsOnboardIOViewVisible));

        _isTurntableViewVisible = ViewModels.Settings.MainSettings.Default.IsTurntableViewVisible;
        OnPropertyChanged(nameof(IsTurntableViewVisible));

        _isExternalIOViewVisible = ViewModels.Settings.MainSettings.Default.IsExternalIOViewVisible;
        OnPropertyChanged(nameof(IsExternalIOViewVisible));

        _isMtcViewVisible = ViewModels.Settings.MainSettings.Default.IsMtcViewVisible;
        OnPropertyChanged(nameof(IsMtcViewVisible));

        _isPrintViewVisible = ViewModels.Settings.MainSettings.Default.IsPrintViewVisible;
        OnPropertyChanged(nameof(IsPrintViewVisible));
    }
}
