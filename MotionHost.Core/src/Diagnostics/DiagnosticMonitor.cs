namespace MotionHost.Core.Diagnostics;

/// <summary>严重程度.</summary>
public enum DiagnosticLevel
{
    /// <summary>
    /// Info is 0, the default. LinkVerdict uses it when no device is enabled.
    /// </summary>
    Info,
    Ok,
    Warning,
    Error,
}

/// <summary>链路的种类. 综合判断要区分「坏的是网络侧, 还是这台主机自己」, 靠的就是这个字段。</summary>
public enum DeviceLink
{
    Ethernet,
    SerialPort,
}
