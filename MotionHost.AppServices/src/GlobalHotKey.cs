namespace MotionHost.AppServices;

/// <summary>
/// 全局热键。
/// </summary>
public enum GlobalHotKey
{
    /// <summary>
    /// These values are passed to HotKeyPressed to tell handlers which key fired.
    /// </summary>
    Descend,

    Run,
}
