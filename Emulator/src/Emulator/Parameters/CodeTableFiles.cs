/*
 * Embedded JSON tables of controller fault and warning codes, held as compile-time string
 * constants. Each entry pairs a hex Code with a Name, an English Message and a Chinese MessageCN.
 * Every code has exactly one bit set, so several codes can be combined into one word without
 * overlap. Both texts use CRLF line breaks and share the same FileVersion and FirmwareVersion
 * header fields.
 */
namespace Emulator.Parameters;

/// <summary>
/// Static and internal with only const members, so the tables are reachable only inside this
/// assembly and need no instance or initialization.
/// </summary>
internal static class CodeTableFiles
{
    /// <summary>
    /// Fifteen fault entries on contiguous bits 0x00000001 through 0x00004000. Code values are JSON
    /// strings in hex notation, not numbers, so a reader must parse them as hex text to compare
    /// them with an integer word. For example, a word of 0x00000005 is 0x1 plus 0x4, which matches
    /// driverError and OverPosErr.
    /// </summary>
    public const string FaultCodes =
        "{\r\n" +
        "  \"FileType\": \"FaultCodes\",\r\n" +
        "  \"FileVersion\": 1,\r\n" +
        "  \"FirmwareVersion\": \"1.75.8\",\r\n" +
        "  \"Faults\": [\r\n" +
        "    { \"Code\": \"0x00000001\", \"Name\": \"driverError\", \"Message\": \"servo driver reports error\", \"MessageCN\": \"伺服驱动器上报故障\" },\r\n" +
        "    { \"Code\": \"0x00000002\", \"Name\": \"driverOffline\", \"Message\": \"servo driver offline\", \"MessageCN\": \"伺服驱动器离线\" },\r\n" +
        "    { \"Code\": \"0x00000004\", \"Name\": \"OverPosErr\", \"Message\": \"position following error over limit\", \"MessageCN\": \"位置跟随偏差超限\" },\r\n" +
        "    { \"Code\": \"0x00000008\", \"Name\": \"StructureParaNoSolution\", \"Message\": \"structure parameters have no solution\", \"MessageCN\": \"结构参数无解\" },\r\n" +
        "    { \"Code\": \"0x00000010\", \"Name\": \"noSDCard\", \"Message\": \"SD card not detected\", \"MessageCN\": \"未检测到 SD/TF 卡\" },\r\n" +
        "    { \"Code\": \"0x00000020\", \"Name\": \"FileRead\", \"Message\": \"config file read failed\", \"MessageCN\": \"配置文件读取失败\" },\r\n" +
        "    { \"Code\": \"0x00000040\", \"Name\": \"invalidLicense\", \"Message\": \"invalid license\", \"MessageCN\": \"许可证校验失败\" },\r\n" +
        "    { \"Code\": \"0x00000080\", \"Name\": \"JsonFileParse\", \"Message\": \"json config file parse failed\", \"MessageCN\": \"JSON 配置文件解析失败\" },\r\n" +
        "    { \"Code\": \"0x00000100\", \"Name\": \"JsonParasNotExistOrTypeErr\", \"Message\": \"json config field missing or wrong type\", \"MessageCN\": \"JSON 配置字段缺失或类型错误\" },\r\n" +
        "    { \"Code\": \"0x00000200\", \"Name\": \"JsonParasOverRange\", \"Message\": \"json config parameter out of range, clamped\", \"MessageCN\": \"JSON 配置参数超范围，已按边界钳位\" },\r\n" +
        "    { \"Code\": \"0x00000400\", \"Name\": \"OverMotorSpeed\", \"Message\": \"command speed over motor max RPM\", \"MessageCN\": \"指令速度超电机最大转速\" },\r\n" +
        "    { \"Code\": \"0x00000800\", \"Name\": \"EnableMotor\", \"Message\": \"servo enable failed\", \"MessageCN\": \"伺服使能失败\" },\r\n" +
        "    { \"Code\": \"0x00001000\", \"Name\": \"MatrixInverse\", \"Message\": \"forward kinematics solve failed\", \"MessageCN\": \"正运动学求解失败（矩阵求逆奇异/迭代不收敛）\" },\r\n" +
        "    { \"Code\": \"0x00002000\", \"Name\": \"ZeroingTimeout\", \"Message\": \"torque zeroing timeout\", \"MessageCN\": \"力矩寻零超时\" },\r\n" +
        "    { \"Code\": \"0x00004000\", \"Name\": \"PulseRangeOverflow\", \"Message\": \"pulse range overflow, check PUU/GearRatio/ScrewPitch/Stroke\", \"MessageCN\": \"脉冲量程溢出，检查 PUU/减速比/导程/行程\" }\r\n" +
        "  ]\r\n" +
        "}";

    /// <summary>
    /// Eighteen warning entries on bits 0x00000001 through 0x00002000, then 0x00008000 through
    /// 0x00040000. There is no entry for 0x00004000, so a word with that bit set has no name in
    /// this table. For example, 0x00010800 is 0x10000 plus 0x800, which matches CycleOverrun and
    /// AutoBrake. Codes are hex strings here as in the fault table.
    /// </summary>
    public const string WarningCodes =
        "{\r\n" +
        "  \"FileType\": \"WarningCodes\",\r\n" +
        "  \"FileVersion\": 1,\r\n" +
        "  \"FirmwareVersion\": \"1.75.8\",\r\n" +
        "  \"Warnings\": [\r\n" +
        "    { \"Code\": \"0x00000001\", \"Name\": \"CanbusSendFailed\", \"Message\": \"CAN send failed\", \"MessageCN\": \"CAN 帧发送失败\" },\r\n" +
        "    { \"Code\": \"0x00000002\", \"Name\": \"CANBusError\", \"Message\": \"CAN bus error\", \"MessageCN\": \"CAN 总线错误\" },\r\n" +
        "    { \"Code\": \"0x00000004\", \"Name\": \"TargetOverStroke\", \"Message\": \"target over stroke\", \"MessageCN\": \"目标位姿超出行程范围\" },\r\n" +
        "    { \"Code\": \"0x00000008\", \"Name\": \"TargetOverMaxPose\", \"Message\": \"target over max pose\", \"MessageCN\": \"目标位姿超出姿态极限\" },\r\n" +
        "    { \"Code\": \"0x00000010\", \"Name\": \"OverSpeed\", \"Message\": \"target velocity over speed limit\", \"MessageCN\": \"目标速度超限\" },\r\n" +
        "    { \"Code\": \"0x00000020\", \"Name\": \"OverMotorTorque\", \"Message\": \"motor torque over safe limit\", \"MessageCN\": \"电机扭矩超过安全值\" },\r\n" +
        "    { \"Code\": \"0x00000040\", \"Name\": \"OpenFileFaild\", \"Message\": \"open playback file failed\", \"MessageCN\": \"回放文件打开失败\" },\r\n" +
        "    { \"Code\": \"0x00000080\", \"Name\": \"CabinetACMalfuncation\", \"Message\": \"cabinet AC malfunction\", \"MessageCN\": \"空调柜空调故障\" },\r\n" +
        "    { \"Code\": \"0x00000100\", \"Name\": \"CabinDoorOpened\", \"Message\": \"cabin door opened\", \"MessageCN\": \"舱门未关闭\" },\r\n" +
        "    { \"Code\": \"0x00000200\", \"Name\": \"StrokeCmdDiscontinuous\", \"Message\": \"stroke cmd discontinuous\", \"MessageCN\": \"行程指令不连续\" },\r\n" +
        "    { \"Code\": \"0x00000400\", \"Name\": \"UdpFrameParity\", \"Message\": \"udp frame header error\", \"MessageCN\": \"UDP 帧头错误\" },\r\n" +
        "    { \"Code\": \"0x00000800\", \"Name\": \"AutoBrake\", \"Message\": \"boundary auto brake triggered\", \"MessageCN\": \"触发边界自动减速\" },\r\n" +
        "    { \"Code\": \"0x00001000\", \"Name\": \"StrokeLimit\", \"Message\": \"stroke clipped at limit\", \"MessageCN\": \"行程指令已在边界剪裁\" },\r\n" +
        "    { \"Code\": \"0x00002000\", \"Name\": \"NaN_Detected\", \"Message\": \"NaN/Inf detected in input\", \"MessageCN\": \"输入数据含 NaN/Inf\" },\r\n" +
        "    { \"Code\": \"0x00008000\", \"Name\": \"ForeignPacket\", \"Message\": \"foreign packet dropped\", \"MessageCN\": \"收到非当前会话方数据，已丢弃\" },\r\n" +
        "    { \"Code\": \"0x00010000\", \"Name\": \"CycleOverrun\", \"Message\": \"cycle overrun, main loop block > 2.5ms after SYNC\", \"MessageCN\": \"业务代码执行超时（块结束距 SYNC 超过 2.5ms）\" },\r\n" +
        "    { \"Code\": \"0x00020000\", \"Name\": \"ParaReloadFailed\", \"Message\": \"para reload failed, keep old paras\", \"MessageCN\": \"参数热加载失败，保留旧参数运行\" },\r\n" +
        "    { \"Code\": \"0x00040000\", \"Name\": \"MotionFrozen\", \"Message\": \"motion frozen or waiting new host command after freeze\", \"MessageCN\": \"运动冻结：freeze 信号（DI2）有信号，或解冻后等待主机重新下发命令\" }\r\n" +
        "  ]\r\n" +
        "}";
}
