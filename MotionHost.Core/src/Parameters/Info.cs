namespace MotionHost.Core.Parameters;

/// <summary>
/// 设备信息 (Info.json): 固件版本、编译时间与 MCU 编号.
/// </summary>
public class Info
{
    public string Version { get; set; } = "";
    public string BuildTime { get; set; } = "";
    public string McuID { get; set; } = "";
}
