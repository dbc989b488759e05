using MotionHost.Core.Enums;

namespace MotionHost.Core.DataStruct
{
    /// <summary>
    /// Wire layout of a washout-parameter packet. Field order and sizes must match what the
    /// controller expects, so do not insert, reorder or resize fields.
    /// </summary>
    public struct ApplyWashoutCommand
    {
        public uint PacketLength;       // 数据包长度 <uint> 4 bytes
        public uint SequenceCount;      // SequenceCount <uint> 4 bytes
        public uint SerialNumber;       // SerialNumber <uint> 4 bytes
        public eMessageID MessageID;    // 消息ID <uint> 4 bytes
        public ushort CommandWord;      // 控制字 <ushort> 2 bytes
        public ushort Reserved0;        // 控制字 Max Byte 2 <ushort> 2 bytes
        public ushort Reserved1;        // 控制字 Max Byte 4 <ushort> 2 bytes
        public ushort Reserved2;        // 控制字 Max Byte 6 <ushort> 2 bytes
        public uint Reserved3;          // 系统控制字 <uint> 4 bytes
        public uint Reserved4;          // 系统指令 <uint> 4 bytes

        /// <summary>
        /// 加速度传感器HP滤波阻尼比
        /// </summary>
        public float AccHpDamp;     // W 加速度传感器HP滤波阻尼比
        /// <summary>
        /// 加速度传感器HP滤波截止频率
        /// </summary>
        public float AccHpCutoff;   // W 加速度传感器HP滤波截止频率
        /// <summary>
        /// 加速度传感器LP滤波阻尼比
        /// </summary>
        public float AccLpDamp;     // W 加速度传感器LP滤波阻尼比
        /// <summary>
        /// 加速度传感器LP滤波截止频率
        /// </summary>
        public float AccLpCutoff;   // W 加速度传感器LP滤波截止频率
        /// <summary>
        /// 倾角通道KP
        /// </summary>
        public float KpTiltPitch;   // W 倾角通道KP
        /// <summary>
        /// 倾角通道KR
        /// </summary>
        public float KpTiltRoll;    // W 倾角通道KR
        /// <summary>
        /// 机械设置输入的角速度限制
        /// </summary>
        public float MaxAngularVel; // W 机械设置输入的角速度限制
        /// <summary>
        /// 角速度输入HP滤波阻尼比
        /// </summary>
        public float AngVelHpDamp;  // W 角速度输入HP滤波阻尼比
        /// <summary>
        /// 角速度输入HP滤波截止频率
        /// </summary>
        public float AngVelHpCutoff; // W 角速度输入HP滤波截止频率
        /// <summary>
        /// 角速度通道Pitch KP
        /// </summary>
        public float KpPitch;   // W 角速度通道Pitch KP
        /// <summary>
        /// 角速度通道Roll KP
        /// </summary>
        public float KpRoll;    // W 角速度通道Roll KP
        /// <summary>
        /// 角速度通道Yaw KP
        /// </summary>
        public float KpYaw;     // W 角速度通道Yaw KP
        /// <summary>
        /// 角速度通道Sway KP
        /// </summary>
        public float KpSway;    // W 角速度通道Sway KP
        /// <summary>
        /// 角速度通道Surge KP
        /// </summary>
        public float KpSurge;   // W 角速度通道Surge KP
        /// <summary>
        /// 角速度通道Heave KP
        /// </summary>
        public float KpHeave;   // W 角速度通道Heave KP
        /// <summary>
        /// The trailing reserved floats pad the packet out to 128 bytes: a 32-byte header, 15
        /// parameter floats and 9 reserved floats, each 4 bytes.
        /// </summary>
        public float Reserved5;     // Q 保留 4 bytes
        public float Reserved6;     // Q 保留 4 bytes
        public float Reserved7;     // Q 保留 4 bytes
        public float Reserved8;     // Q 保留 4 bytes
        public float Reserved9;     // Q 保留 4 bytes
        public float Reserved10;    // Q 保留 4 bytes
        public float Reserved11;    // Q 保留 4 bytes
        public float Reserved12;    // Q 保留 4 bytes
        public float Reserved13;    // Q 保留 4 bytes

        /// <summary>
        /// All parameters start at zero. Zero gains and cutoffs are sent as they are, so set every
        /// parameter before sending.
        /// </summary>
        public ApplyWashoutCommand()
        {
            SequenceCount = 0;
            SerialNumber = 0;
            MessageID = 0;
            CommandWord = 0;
            Reserved0 = 0;
            Reserved1 = 0;
            Reserved2 = 0;
            Reserved3 = 0;
            Reserved4 = 0;
            AccHpDamp = 0f;
            AccHpCutoff = 0f;
            AccLpDamp = 0f;
            AccLpCutoff = 0f;
            KpTiltPitch = 0f;
            KpTiltRoll = 0f;
            MaxAngularVel = 0f;
            AngVelHpDamp = 0f;
            AngVelHpCutoff = 0f;
            KpPitch = 0f;
            KpRoll = 0f;
            KpYaw = 0f;
            KpSway = 0f;
            KpSurge = 0f;
            KpHeave = 0f;
            Reserved5 = 0f;
            Reserved6 = 0f;
            Reserved7 = 0f;
            Reserved8 = 0f;
            Reserved9 = 0f;
            Reserved10 = 0f;
            Reserved11 = 0f;
            Reserved12 = 0f;
            Reserved13 = 0f;
            // Must equal the byte size of the fields above, which is 128. Adding a parameter
            // requires removing one reserved float.
            PacketLength = 128;
        }
    }
}
