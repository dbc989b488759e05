using System;
namespace MotionHost.Core.Enums
{
    /// <summary>
    /// Each value is a single bit so several warnings can be combined in one word. Bits 11 to 16
    /// are not assigned here.
    /// </summary>
    [Flags]
    public enum WarningCodes
    {
        DriverWarning = 1,
        EStopActive = 2,
        TargetOverStroke = 4,
        TargetOverMaxPose = 8,
        OverSpeed = 16,
        OverMotorTorque = 32,
        OpenFileFailed = 64,
        CabinetAcMalfunction = 128,
        TheHatchIsOpened = 256,
        StrokeCmdDiscontinuous = 512,

        UdpFrameParity = 1024,          // bit10  PC→IPC UDP 接收端帧序列校验失败
        /// <summary>
        /// Shifted values mark the bit position directly: 1 &lt;&lt; 17 is 131072.
        /// </summary>
        ConnRejected = 1 << 17,         // bit17  连接请求被拒绝
        ForeignPacket = 1 << 18,        // bit18  非授权 IP 发来的数据包（SDO only）
        SdoRwError = 1 << 19,           // bit19  SDO 读写异常（计数 ≥ 5 时报警）
        CsvFirstFrameJump = 1 << 20,    // bit20  Backward indexing bug 复发
        CsvDataJump = 1 << 21,          // bit21  CSV 数据序列号跳变
        CsvFormatViolation = 1 << 22,   // bit22  CSV 数据格式不符合要求
    }

    /// <summary>
    /// Bit flags that combine like WarningCodes. Bit 11 (2048) has no name here.
    /// </summary>
    [Flags]
    public enum ErrorCodes
    {
        DriverError = 1,
        DriverOffline = 2,
        OverPositionError = 4,
        OverStrokeLimit = 8,
        FileReadError = 16,
        TfCardLost = 32,

        SystemParametersLost = 64,
        LicenseInvalid = 128,

        JsonFileParasError = 256,
        JsonParasTypeError = 512,
        JsonParasOverRange = 1024,

        OverMotorSpeed = 4096,
        EnableMotorFailed = 8192,
        MatrixInverseError = 1 << 14,
    }
}
