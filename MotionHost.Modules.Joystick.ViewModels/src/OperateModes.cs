namespace MotionHost.Modules.Joystick.ViewModels;

/// <summary>操作模式枚举。</summary>
public enum OperateModes
{
    /// <summary>运行模式。</summary>
    Run,

    /// <summary>下降模式。</summary>
    Descending,

    /// <summary>保持模式。</summary>
    Hold
}
