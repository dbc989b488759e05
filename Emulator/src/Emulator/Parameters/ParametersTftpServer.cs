/*
 * Serves the emulator's parameter directory over TFTP so the host PC can read and write the JSON
 * parameter files, and exposes hooks to inject firmware-style failures. Each request passes the
 * same gates in order: source address, injected errors, the platform state for writes only, then a
 * path check that keeps the file inside the root, before a file stream is handed to the transfer.
 * The constructor writes the fault and warning code tables before the server starts. The
 * parameterless form also restores a default Washout.json. The injected-error settings and the
 * platform-state reader are read afresh on every request.
 */
using System.IO;
using System.Net;
using MotionHost.Core.Enums;
using Serilog;
using Tftp.Net;
using Emulator.Parameters.Dofs;

namespace Emulator.Parameters;

//TFTP服务器：提供参数目录下的文件读写，仅接受被授权主机的请求
internal class ParametersTftpServer : IDisposable
{
    private readonly string _serverDirectory;       //TFTP 根目录
    private readonly string _serverRoot;            //根目录加目录分隔符：同名前缀的兄弟目录不算在内
    private readonly string _authorizedHostIp;      //被授权的主机（PC）IP，其余客户端请求一律拒绝
    /// <summary>
    /// Owns the listening socket; it is created and started in the constructor and released only by
    /// Dispose.
    /// </summary>
    private readonly TftpServer _server;

    //平台状态读取器：未设置时不检查平台状态
    public Func<eState>? PlatformState { get; set; }

    //写请求注入的拒绝原因：非空时所有写请求均以该报错包拒绝
    public TftpErrorPacket? ForcedWriteError { get; set; }

    //按文件名强制读取失败：key = 文件名（相对路径），value = FatFS 错误码
    public Dictionary<string, int> ForcedReadFailures { get; } = new(StringComparer.OrdinalIgnoreCase);
    //按文件名强制读取失败（精确 TFTP 报错包）：key = 文件名（相对路径），value = 待注入的 TFTP 报错包
    public Dictionary<string, TftpErrorPacket> ForcedReadErrors { get; } = new(StringComparer.OrdinalIgnoreCase);

    //允许写参数的静止状态，其余状态（运行中）拒绝参数写入
    private static readonly HashSet<eState> StationaryStates =
    [
        eState.STATE_OFF, eState.STATE_PoweredUp, eState.STATE_Resetting, eState.STATE_Fault, eState.STATE_Emergency,
        eState.STATE_FaultResetting, eState.FatalFault
    ];

    //固件侧合成的 TFTP 报错包
    public static TftpErrorPacket DeviceBusy() => new(2, "another TFTP transfer is in progress");
    /// <summary>
    /// TFTP error code 0 means "not defined", so the message text carries the reason; code 2 is
    /// access violation and code 3 disk full.
    /// </summary>
    public static TftpErrorPacket OutOfMemory() => new(0, "out of memory for TFTP session");
    /// <summary>
    /// Example: DiskFull(512, 2048) yields code 3 with the message "disk full, wrote 512 of 2048,
    /// FRESULT=0".
    /// </summary>
    public static TftpErrorPacket DiskFull(long wrote, long total) => new(3, $"disk full, wrote {wrote} of {total}, FRESULT=0");
    /// <summary>
    /// The byte counts are only formatted into the text; nothing here checks them against each
    /// other.
    /// </summary>
    public static TftpErrorPacket IncompleteTransfer(long got, long total) => new(0, $"incomplete transfer, got {got} of {total} bytes, discarded");

    //绑定六自由度平台 IP 配置中的本机地址与固定端口 10069，仅接受配置中主机 IP 的请求
    public ParametersTftpServer() : this(IPAddress.Parse(IPAddressSettings.Default.BaseIp), 10069, JsonStorage.DefaultStorageDirectory, IPAddressSettings.Default.HostIp)
    {
        // Runs after the chained constructor, so the server is already listening when this copy is
        // attempted.
        WriteDefaultWashout(JsonStorage.DefaultStorageDirectory); //Washout.json 缺失时从发布目录恢复默认文件
    }

    /// <summary>
    /// The root string and host IP are fixed and the code tables written before Start, so no
    /// request can arrive before the tables exist.
    /// </summary>
    public ParametersTftpServer(IPAddress bindAddress, int port, string serverDirectory, string authorizedHostIp)
    {
        _serverDirectory = serverDirectory;
        // Trimming first leaves exactly one trailing separator, so "C:\p\" and "C:\p" both become
        // "C:\p\", and a sibling path "C:\p2\x" fails the prefix test.
        _serverRoot = Path.TrimEndingDirectorySeparator(serverDirectory) + Path.DirectorySeparatorChar;
        _authorizedHostIp = authorizedHostIp;

        WriteCodeTables(_serverDirectory);
        _server = new TftpServer(bindAddress, port);
        _server.OnReadRequest += server_OnReadRequest;
        _server.OnWriteRequest += server_OnWriteRequest;
        // Both handlers are attached before Start, so every request goes through the checks.
        _server.Start();
    }

    //判断 TFTP 请求是否来自被授权的主机 IP（系统唯一的 PC 上位机 IP 地址）
    //端点比较时统一规范化为 IPv4，避免 IPv4/IPv4-mapped-IPv6 表示差异导致误判
    internal static bool IsAuthorizedSource(EndPoint? client, string hostIp)
    {
        // A null client or a non-IP endpoint is refused outright.
        if (client is not IPEndPoint remote) return false;
        // If the host setting cannot be parsed, no source can match and every request is rejected.
        if (!IPAddress.TryParse(hostIp, out var expected)) return false;
        // Mapping both sides to IPv4 lets an IPv4-mapped IPv6 remote compare equal to a plain IPv4
        // host value.
        return remote.Address.MapToIPv4().Equals(expected.MapToIPv4());
    }

    //非法来源拒绝：返回 true 表示请求已被拒绝并取消、调用方应中止处理
    private bool RejectUnauthorized(ITftpTransfer transfer, EndPoint? client)
    {
        if (IsAuthorizedSource(client, _authorizedHostIp)) return false;
        OutputTransferStatus(transfer, $"Rejecting request from {client}: source not authorized");
        // Code 2 is the TFTP access-violation code; the client receives the text "source not
        // authorized".
        transfer.Cancel(new TftpErrorPacket(2, "source not authorized"));
        return true;
    }

    //写请求：校验来源、注入的错误与平台状态，新建或覆盖文件接收数据
    private void server_OnWriteRequest(ITftpTransfer transfer, EndPoint? client)
    {
        // The source check comes first, so an unauthorized client is never told about injected
        // errors or the platform state.
        if (RejectUnauthorized(transfer, client)) return;

        // Copied into a local, so the null test and the cancel use the same packet even if the
        // property changes meanwhile.
        var forced = ForcedWriteError;
        if (forced is not null) { CancelTransfer(transfer, forced); return; }

        //平台运行中时拒绝参数写入
        var state = PlatformState?.Invoke();
        // A null reader yields null and skips this check; for example STATE_PoweredUp passes,
        // while any state outside the set is refused.
        if (state is not null && !StationaryStates.Contains(state.Value))
        {
            OutputTransferStatus(transfer, $"Denying write request from {client}: platform is {state.Value}");
            transfer.Cancel(new TftpErrorPacket(2, "platform in motion, write denied"));
            return;
        }

        // Filename comes from the client; a rooted name makes Path.Combine return it unchanged,
        // and the prefix check below then rejects it.
        var filePath = Path.Combine(_serverDirectory, transfer.Filename);
        //禁止通过 "..", "/" 等路径变换写入其他目录
        if (!Path.GetFullPath(filePath).StartsWith(_serverRoot, StringComparison.InvariantCultureIgnoreCase))
        {
            // A name that resolves to the root directory itself also lands here, because
            // _serverRoot ends with a separator.
            CancelTransfer(transfer, TftpErrorPacket.AccessViolation);
            return;
        }
        // The file is opened only after every check passes, so a rejected request never truncates
        // an existing file.
        OutputTransferStatus(transfer, $"Accepting write request from {client}");
        // A write replaces the file of that name: the host writes the parameter files back.
        StartTransfer(transfer, new FileStream(filePath, FileMode.Create));
    }

    private void server_OnReadRequest(ITftpTransfer transfer, EndPoint? client)
    {
        // Reads pass the same source gate as writes but have no platform-state check, so files can
        // be read while the platform moves.
        if (RejectUnauthorized(transfer, client)) return;

        //按文件名强制读取失败注入
        if (ForcedReadErrors.TryGetValue(transfer.Filename, out var forcedError))
        {
            // ForcedReadErrors is consulted before ForcedReadFailures, so the exact packet wins
            // when both hold a name; keys ignore case but must match the name as sent, so
            // "./Info.json" does not match "Info.json".
            CancelTransfer(transfer, forcedError);
            return;
        }
        if (ForcedReadFailures.TryGetValue(transfer.Filename, out var fresult))
        {
            // The stored number becomes a TFTP packet through CancelWithFatFsError; for example 5
            // gives code 1.
            CancelWithFatFsError(transfer, fresult);
            return;
        }

        // FileInfo resolves ".." segments, so FullName is already normalized for the prefix test.
        var filePath = new FileInfo(Path.Combine(_serverDirectory, transfer.Filename));
        //禁止通过 "..", "/" 等路径变换访问其他目录
        if (!filePath.FullName.StartsWith(_serverRoot, StringComparison.InvariantCultureIgnoreCase))
        {
            CancelTransfer(transfer, TftpErrorPacket.AccessViolation);
            return;
        }

        // Existence is checked after the prefix test, so a missing file outside the root reports
        // an access violation, not "not found".
        if (!filePath.Exists)
        {
            // Result 4 maps to TFTP code 1 in CancelWithFatFsError.
            CancelWithFatFsError(transfer, 4); //文件不存在
            return;
        }

        OutputTransferStatus(transfer, $"Accepting request from {client}");
        // Opened for reading only, so a read request cannot alter the file.
        StartTransfer(transfer, new FileStream(filePath.FullName, FileMode.Open, FileAccess.Read));
    }

    //FatFS 错误码 → TFTP 报错包：4/5 → 1（文件未找到），其余 → 2
    private static void CancelWithFatFsError(ITftpTransfer transfer, int fresult)
    {
        // Example: fresult 4 or 5 gives code 1; fresult 9 gives code 2 with the message "f_open
        // read failed, FRESULT=9".
        var errorReason = new TftpErrorPacket(fresult is 4 or 5 ? (ushort)1 : (ushort)2, $"f_open read failed, FRESULT={fresult}");
        OutputTransferStatus(transfer, $"Cancelling transfer: {errorReason.ErrorMessage}");
        transfer.Cancel(errorReason);
    }

    private static void StartTransfer(ITftpTransfer transfer, Stream stream)
    {
        // The handlers go on before Start, so the first progress or error event is not missed; all
        // of them only log.
        transfer.OnProgress += transfer_OnProgress;
        transfer.OnError += transfer_OnError;
        transfer.OnFinished += transfer_OnFinished;
        transfer.Start(stream);
    }

    //Washout.json 缺失时从发布的 Parameters/ 子目录恢复默认文件
    private static void WriteDefaultWashout(string directory)
    {
        var dest = Path.Combine(directory, "Washout.json");
        // Only existence is checked, so any existing Washout.json is kept whatever its content.
        if (File.Exists(dest)) return;
        try
        {
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(directory);
            // The source is the Parameters folder under the application's base directory;
            // File.Copy without overwrite throws if dest already exists, and the catch below logs
            // that.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Parameters", "Washout.json"), dest);
        }
        catch (Exception ex)
        {
            // The failure is logged and swallowed, so a missing bundled file does not stop
            // construction.
            Log.Error(ex, "Failed to create default Washout.json");
        }
    }

    //确保目录存在并将故障码/警告码管理表写入配置文件
    private static void WriteCodeTables(string directory)
    {
        // Unlike the Washout copy, errors here are not caught, so an unwritable directory makes
        // the constructor throw before the server starts.
        Directory.CreateDirectory(directory);
        var tables = new (string filename, string json)[]
        {
            ("FaultCodes.json", FaultCodesJson),
            ("WarningCodes.json", WarningCodesJson)
        };
        // Each pair gives a target file name and its exact text.
        foreach (var (filename, json) in tables)
        {
            var path = Path.Combine(directory, filename);
            //内容未变时不重写
            if (File.Exists(path) && File.ReadAllText(path) == json) continue;
            // The comparison is on exact text, so any edit to a table file on disk is overwritten
            // at the next start.
            File.WriteAllText(path, json);
        }
    }

    /// <summary>
    /// Each fault code is a distinct single bit, and each entry pairs a Name with English and
    /// Chinese messages.
    /// </summary>
    private const string FaultCodesJson =
        """
        {
          "FileType": "FaultCodes",
          "FileVersion": 1,
          "FirmwareVersion": "1.75.8",
          "Faults": [
            { "Code": "0x00000001", "Name": "driverError", "Message": "servo driver reports error", "MessageCN": "伺服驱动器上报故障" },
            { "Code": "0x00000002", "Name": "driverOffline", "Message": "servo driver offline", "MessageCN": "伺服驱动器离线" },
            { "Code": "0x00000004", "Name": "OverPosErr", "Message": "position following error over limit", "MessageCN": "位置跟随偏差超限" },
            { "Code": "0x00000008", "Name": "StructureParaNoSolution", "Message": "structure parameters have no solution", "MessageCN": "结构参数无解" },
            { "Code": "0x00000010", "Name": "noSDCard", "Message": "SD card not detected", "MessageCN": "未检测到 SD/TF 卡" },
            { "Code": "0x00000020", "Name": "FileRead", "Message": "config file read failed", "MessageCN": "配置文件读取失败" },
            { "Code": "0x00000040", "Name": "invalidLicense", "Message": "invalid license", "MessageCN": "许可证校验失败" },
            { "Code": "0x00000080", "Name": "JsonFileParse", "Message": "json config file parse failed", "MessageCN": "JSON 配置文件解析失败" },
            { "Code": "0x00000100", "Name": "JsonParasNotExistOrTypeErr", "Message": "json config field missing or wrong type", "MessageCN": "JSON 配置字段缺失或类型错误" },
            { "Code": "0x00000200", "Name": "JsonParasOverRange", "Message": "json config parameter out of range, clamped", "MessageCN": "JSON 配置参数超范围，已按边界钳位" },
            { "Code": "0x00000400", "Name": "OverMotorSpeed", "Message": "command speed over motor max RPM", "MessageCN": "指令速度超电机最大转速" },
            { "Code": "0x00000800", "Name": "EnableMotor", "Message": "servo enable failed", "MessageCN": "伺服使能失败" },
            { "Code": "0x00001000", "Name": "MatrixInverse", "Message": "forward kinematics solve failed", "MessageCN": "正运动学求解失败（矩阵求逆奇异/迭代不收敛）" },
            { "Code": "0x00002000", "Name": "ZeroingTimeout", "Message": "torque zeroing timeout", "MessageCN": "力矩寻零超时" },
            { "Code": "0x00004000", "Name": "PulseRangeOverflow", "Message": "pulse range overflow, check PUU/GearRatio/ScrewPitch/Stroke", "MessageCN": "脉冲量程溢出，检查 PUU/减速比/导程/行程" }
          ]
        }
        """;

    /// <summary>
    /// Warning codes are single bits numbered separately from fault codes, so the same value, such
    /// as 0x00000001, means different things in the two tables.
    /// </summary>
    private const string WarningCodesJson =
        """
        {
          "FileType": "WarningCodes",
          "FileVersion": 1,
          "FirmwareVersion": "1.75.8",
          "Warnings": [
            { "Code": "0x00000001", "Name": "CanbusSendFailed", "Message": "CAN send failed", "MessageCN": "CAN 帧发送失败" },
            { "Code": "0x00000002", "Name": "CANBusError", "Message": "CAN bus error", "MessageCN": "CAN 总线错误" },
            { "Code": "0x00000004", "Name": "TargetOverStroke", "Message": "target over stroke", "MessageCN": "目标位姿超出行程范围" },
            { "Code": "0x00000008", "Name": "TargetOverMaxPose", "Message": "target over max pose", "MessageCN": "目标位姿超出姿态极限" },
            { "Code": "0x00000010", "Name": "OverSpeed", "Message": "target velocity over speed limit", "MessageCN": "目标速度超限" },
            { "Code": "0x00000020", "Name": "OverMotorTorque", "Message": "motor torque over safe limit", "MessageCN": "电机扭矩超过安全值" },
            { "Code": "0x00000040", "Name": "OpenFileFaild", "Message": "open playback file failed", "MessageCN": "回放文件打开失败" },
            { "Code": "0x00000080", "Name": "CabinetACMalfuncation", "Message": "cabinet AC malfunction", "MessageCN": "空调柜空调故障" },
            { "Code": "0x00000100", "Name": "CabinDoorOpened", "Message": "cabin door opened", "MessageCN": "舱门未关闭" },
            { "Code": "0x00000200", "Name": "StrokeCmdDiscontinuous", "Message": "stroke cmd discontinuous", "MessageCN": "行程指令不连续" },
            { "Code": "0x00000400", "Name": "UdpFrameParity", "Message": "udp frame header error", "MessageCN": "UDP 帧头错误" },
            { "Code": "0x00000800", "Name": "AutoBrake", "Message": "boundary auto brake triggered", "MessageCN": "触发边界自动减速" },
            { "Code": "0x00001000", "Name": "StrokeLimit", "Message": "stroke clipped at limit", "MessageCN": "行程指令已在边界剪裁" },
            { "Code": "0x00002000", "Name": "NaN_Detected", "Message": "NaN/Inf detected in input", "MessageCN": "输入数据含 NaN/Inf" },
            { "Code": "0x00008000", "Name": "ForeignPacket", "Message": "foreign packet dropped", "MessageCN": "收到非当前会话方数据，已丢弃" },
            { "Code": "0x00010000", "Name": "CycleOverrun", "Message": "cycle overrun, main loop block > 2.5ms after SYNC", "MessageCN": "业务代码执行超时（块结束距 SYNC 超过 2.5ms）" },
            { "Code": "0x00020000", "Name": "ParaReloadFailed", "Message": "para reload failed, keep old paras", "MessageCN": "参数热加载失败，保留旧参数运行" },
            { "Code": "0x00040000", "Name": "MotionFrozen", "Message": "motion frozen or waiting new host command after freeze", "MessageCN": "运动冻结：freeze 信号（DI2）有信号，或解冻后等待主机重新下发命令" }
          ]
        }
        """;

    /// <summary>
    /// Errors are only logged at warning level; nothing is retried here.
    /// </summary>
    private static void transfer_OnError(ITftpTransfer transfer, TftpTransferError error) => Log.Warning("[TFTP {File}] transfer error: {Error}", transfer.Filename, error);

    private static void transfer_OnFinished(ITftpTransfer transfer) => OutputTransferStatus(transfer, "Finished");
    private static void transfer_OnProgress(ITftpTransfer transfer, TftpTransferProgress progress) => OutputTransferStatus(transfer, $"Progress {progress}");

    //拒绝传输：取消传输并向上位机回送指定的报错包
    private static void CancelTransfer(ITftpTransfer transfer, TftpErrorPacket reason)
    {
        OutputTransferStatus(transfer, $"Cancelling transfer: {reason.ErrorMessage}");
        transfer.Cancel(reason);
    }


    private static void OutputTransferStatus(ITftpTransfer transfer, string message)
    {
        // Every transfer message uses one template keyed by file name, so all events for a file
        // can be grouped in the log.
        Log.Information("[TFTP {File}] {Message}", transfer.Filename, message);
    }

    public void Dispose()
    {
        // Only the server is disposed here; the file streams were handed to their transfers.
        _server.Dispose();
    }
}
