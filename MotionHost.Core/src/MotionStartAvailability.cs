/*
 * Keeps one start control's enabled state and blocked-reason text in step with a MotionBase. It
 * recomputes the reason at construction, on relevant controller property changes and on language
 * changes. IsAvailable is true exactly when the reason is null.
 */
namespace MotionHost.Core;

/// <summary>
/// 单个启动控件（按钮或菜单项）的启动可用性绑定投影：
/// 监听 MotionBase 的状态变化与 ResourcesProvider 的语言变化，
/// 通过 <see cref="MotionBase.GetStartBlockedReason(MotionStartTarget)"/> 重算阻塞原因。
/// </summary>
public sealed class MotionStartAvailability : ViewModelBase
{
    /// <summary>提供启动阻塞原因的控制器。</summary>
    private readonly MotionBase _motionBase;
    /// <summary>该控件对应的启动目标。</summary>
    private readonly MotionStartTarget _target;

    private string? _reason;

    public MotionStartAvailability(MotionBase motionBase, MotionStartTarget target)
    {
        _motionBase = motionBase;
        _target = target;

        // 控制器状态变化与语言变化都会改变可用性或文案。
        _motionBase.PropertyChanged += MotionBase_PropertyChanged;
        ResourcesProvider.LanguageChanged += Refresh;
        // Refresh runs after both subscriptions, so Reason holds a computed value before any
        // binding reads it.
        Refresh();
    }

    /// <summary>当前阻塞原因（已按语言解析）；<c>null</c> 表示可启动。</summary>
    public string? Reason
    {
        get => _reason;
        private set
        {
            // With ordinal equality, a language refresh that yields the same text raises nothing.
            // A changed text raises both notifications even when availability did not flip.
            if (string.Equals(_reason, value, StringComparison.Ordinal))
            {
                return;
            }

            _reason = value;
            OnPropertyChanged(nameof(IsAvailable));
            OnPropertyChanged(nameof(Reason));
        }
    }

    /// <summary><c>IsEnabled</c> 的静态绑定源；等价于 <see cref="Reason"/> 为 <c>null</c>。</summary>
    public bool IsAvailable => Reason == null;

    private void MotionBase_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only the listed MotionBase properties trigger a recompute, and every other property
        // change is ignored. A new input to GetStartBlockedReason has to be added to this list to
        // take effect.
        switch (e.PropertyName)
        {
            case nameof(MotionBase.StatusWord):
            case nameof(MotionBase.IsStatusWordValid):
            case nameof(MotionBase.MotionBlockReason):
            case nameof(MotionBase.IsConnected):
            case nameof(MotionBase.IsSelfChecking):
            case nameof(MotionBase.IsMotionBlocked):
            case nameof(MotionBase.SupportsServoToggle):
            case nameof(MotionBase.MotionControllerType):
                Refresh();
                break;
        }
    }

    /// <summary>重算原因消息（按语言解析）。</summary>
    public void Refresh()
    {
        Reason = _motionBase.GetStartBlockedReason(_target);
    }
}
