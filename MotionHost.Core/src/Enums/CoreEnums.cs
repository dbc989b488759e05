namespace MotionHost.Core
{
    /// <summary>
    /// 控制器类型. 保存在手动添加的设备列表里 (数值).
    /// </summary>
    public enum MotionControllerTypes
    {
        STM32 = 0,
        CODESYS = 1,
        TwinCat = 2,
        Emulator = 3,
        Simulatr = 4,
        // 021 状态栏的搜索应答网络检查里, Core 没有对应的名字: 经串口接入、由搜索方代答的控制器.
        SerialPort = 5,
    }

    /// <summary>
    /// 启动类命令的目标, 决定用哪个可达集合 (MotionStartPolicy).
    /// </summary>
    public enum MotionStartTarget
    {
        Neutral,
        FollowUp,
        Origin,
        // 002 脚本播放: 位姿脚本要 Running, 行程脚本要随动, 两个可达集合都算 (MotionStartPolicy 的宽集合).
        ScriptPlayback,
    }

    /// <summary>
    /// 自校验结束后平台停在哪里.
    /// </summary>
    public enum SelfCheckingEndBehaviors
    {
        Origin,
        Neutral,
    }

    /// <summary>
    /// 设备 TFTP 错误的分类 (DeviceTftpError.Classify).
    /// </summary>
    public enum DeviceTftpErrorKind
    {
        Unknown,
        FileNotFound,
        InvalidName,
        FileLocked,
        TooManyOpenFiles,
        StorageFault,
        DeviceBusy,
        DiskFull,
        OutOfMemory,
        SourceNotAuthorized,
        Network,
        PlatformInMotion,
        IncompleteTransfer,
        AccessViolation,
    }

    /// <summary>
    /// 设备文件系统 (FatFs) 的 FRESULT 码, 设备在 TFTP 错误文本里以 "FRESULT=n" 报告.
    /// 名称按大写下划线形式即为 FR_* 名.
    /// </summary>
    public enum FatFsResult
    {
        Ok = 0,
        DiskErr = 1,
        IntErr = 2,
        NotReady = 3,
        NoFile = 4,
        NoPath = 5,
        InvalidName = 6,
        Denied = 7,
        Exist = 8,
        InvalidObject = 9,
        WriteProtected = 10,
        InvalidDrive = 11,
        NotEnabled = 12,
        NoFilesystem = 13,
        Locked = 16,
        TooManyOpenFiles = 18,
    }
}

namespace MotionHost.Core.Diagnostics
{
    /// <summary>
    /// 链路故障归属的一侧.
    /// </summary>
    public enum LinkFaultSide
    {
        Unknown,
        Host,
        Network,
        Device,
    }
}

namespace MotionHost.Core.Json
{
    /// <summary>
    /// 重复键的处理方式.
    /// </summary>
    public enum DuplicateKeyPolicy
    {
        Reject,
        FirstWins,
        LastWins,
    }

    /// <summary>
    /// JSON 节点的种类, 数字分整数与小数.
    /// </summary>
    public enum JsonScalarKind
    {
        Null,
        Object,
        Array,
        String,
        Bool,
        Integer,
        Float,
    }
}
