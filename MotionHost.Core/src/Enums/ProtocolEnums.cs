/*
 * Wire values of the main-link protocol: the state word and motion sub-state that status frames
 * carry, and the command word and message ID that command frames carry. Each enum's underlying
 * type matches the width of its frame field, so the numbers themselves are the protocol and must
 * not be renumbered. Later blocks use higher numbers, except in eCommandWord, where the added
 * names also fill the gaps 0, 5, 6, 11 and 12.
 */
namespace MotionHost.Core.Enums
{
    /// <summary>
    /// 状态字: 设备在状态帧里报告的平台状态 (线上取值). MotionStartPolicy 的可达集合、
    /// IsServoEnabled 与 IsForwardKinematicsState 的区间都按这些数值写死.
    /// </summary>
    public enum eState : ushort
    {
        /// <summary>
        /// A received state word is checked with Enum.IsDefined, so any value that is not a member
        /// here marks the status word invalid.
        /// </summary>
        STATE_OFF = 0,
        STATE_PoweredUp = 1,
        STATE_Zeroing = 2,
        STATE_Origin = 3,
        STATE_Ascending = 4,
        STATE_Neutral = 5,
        STATE_Running = 6,
        STATE_MovingToNeutral = 7,
        STATE_ActuatorToNeutral = 8,
        STATE_Descending = 9,
        STATE_Holding = 10,
        STATE_Fault = 11,
        STATE_Emergency = 12,
        STATE_PoweringUp = 13,
        STATE_Inhibited = 14,
        STATE_Maintenance = 15,
        STATE_ActuatorFollowUp = 16,
        STATE_ActuatorToSettled = 17,
        STATE_Frozen = 18,
        STATE_Resetting = 19,
        STATE_FaultResetting = 20,

        // 静止可写状态 (DeviceWritePolicy) 里, Core 没有对应的名字.
        XYZ_READY_DIS = 21,
        XYZ_READY_DIS_RE = 22,
        XYZ_READY_DIS_N = 23,
        XYZ_READY_DIS_PN = 24,

        // 模拟器的跌落状态与参数服务的静止状态里, Core 没有对应的名字.
        InitialDropOrDropProject = 25,
        FreeDropping = 26,
        DropFinished = 27,
        FatalFault = 28,

        // 002 脚本播放器判断的平台状态里, Core 没有对应的名字.
        Initialize = 29,
        DOF_HomeNotFinished = 30,
        FollowHold = 31,

        // 转台 (007 TurntableClient) 的上电/复位错误区间与停止输出区间: 区间内都算伺服未使能, 故按序取值.
        eState_puResetError = 32,
        /// <summary>
        /// Together with the member above and the two below, this fills 32 to 35 with nothing
        /// between them, so a range test over those bounds covers exactly these four.
        /// </summary>
        eState_eEnableAxisPowerorPowerUpError = 33,
        eStop_output_Start = 34,
        eStop_output_Error = 35,
    }

    /// <summary>
    /// 运动子状态 (状态帧里的 MotionState). 0 为空闲, 40..44 为设备端回放.
    /// </summary>
    public enum eSubState : ushort
    {
        /// <summary>
        /// Values are mostly grouped by tens per kind of motion, with the phases of that motion in
        /// the units digit, e.g. 60 to 63 for PTP.
        /// </summary>
        IDLE = 0,
        DOF = 10,
        ActuatorPos = 20,
        Washout = 30,
        PLAYBACK_PLAYING = 40,
        PLAYBACK_PAUSED = 41,
        PLAYBACK_FINISHED = 42,
        PLAYBACK_STOPPED = 43,
        PLAYBACK_ERROR = 44,
        AutoCompensation = 50,
        PTP_MOVING = 60,
        PTP_REACHED = 61,
        PTP_STOPPED = 62,
        PTP_START = 63,
        SINE = 70,
        SINE_MOVING = 71,
        ACTUATOR_SINE = 80,
        ACTUATOR_SINE_moving = 81,
        Unknown = 99,
    }

    /// <summary>
    /// 控制字: HostToMotion 偏移 16 的 ushort.
    /// </summary>
    public enum eCommandWord : ushort
    {
        /// <summary>
        /// These values go straight into HostToMotion.CommandWord.
        /// </summary>
        COMMAND_Neutral = 1,
        COMMAND_Run = 2,
        COMMAND_Descend = 3,
        COMMAND_Off = 4,
        COMMAND_PowerUp = 7,
        COMMAND_ClearError = 8,
        COMMAND_Emergency = 9,
        COMMAND_ActuatorFollowUp = 10,
        COMMAND_Maintain = 13,
        COMMAND_Heartbeat = 20,
        COMMAND_ReadMotionParam = 21,
        COMMAND_WriteMotionParam = 22,
        COMMAND_ResetRtError = 23,
        COMMAND_ReadDeviceInfo = 24,

        // 模拟器与转台的控制字里, Core 没有对应的名字.
        CommandWordNull = 0,
        CommandWordHold = 5,
        CommandWordFilePlay = 6,
        CommandWordZeroing = 11,
        CommandWordHomeRecord = 12,
        StatesDropSpeedTwo = 30,
        StatesDropAllSpeed = 31,
        BreakMove = 32,
        Continue = 33,
        CalibrateZero = 34,
        ActualPosition = 40,
        KEEP_POWER = 41,
        BackToOrigin = 42,
        ResetArm = 43,
    }

    /// <summary>
    /// 消息 ID: HostToMotion 偏移 12 的 uint, 决定帧里其余字段的含义.
    /// </summary>
    public enum eMessageID : uint
    {
        msgid_connect_request = 1,
        msgid_disconnect_request = 2,
        msgid_SystemReset = 3,
        DOF_CommandData = 4,
        Actuator_CommandData = 5,
        ActuatorFollowUp_CommandData = 6,
        Playback_CommandData = 7,
        PTP = 8,
        Sine = 9,
        ActuatorSine = 10,
        Maintenance = 11,
        // 配置端口上实时下发洗出参数的 ApplyWashoutCommand 帧; Core 原有的名字里没有对应的.
        msgid_ApplyWashout = 12,

        // 模拟器与转台的消息 ID 里, Core 没有对应的名字.
        PlatformFreezingCommandReceipt = 20,
        MoveToTechnicalLowerLimit = 21,
        MoveToTechnicalUpperLimit = 22,
        StandbyPositionOperation = 23,
        Header2Operation = 24,
        BrakeOperation = 25,
        /// <summary>
        /// The numbers 26 to 29 have no member; the values jump from 25 to 30.
        /// </summary>
        OnlyCompZ = 30,
        xyw = 31,
        xyz = 32,
        xyzw = 33,
        xyzpsi = 34,
        Unknow = 35,
    }
}
