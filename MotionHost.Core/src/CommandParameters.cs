/*
 * Per-command parameter arrays, six slots each, for position target, velocity, amplitude,
 * frequency, phase and enable flags, all sharing one index.
 */
namespace MotionHost.Core
{
    public struct CommandParameters
    {
        public float[] Pos;//位置目标值
        public float[] Vel;//速度
        public float[] Amp;//幅度
        public float[] Freq;//频率
        public float[] Phase;//相位偏移
        public bool[] Enable;//使能（一般情况下，电缸驱动器板子收到0位置时会自动使能。脱机模式下没有任何插值，所以把此位默认性置1----业务测确认，20260210）
        /// <summary>
        /// Only this constructor allocates the arrays; default(CommandParameters) and zeroed array
        /// elements leave all six fields null.
        /// </summary>
        public CommandParameters()
        {
            Pos = new float[6];
            Vel = new float[6];
            Amp = new float[6];
            Freq = new float[6];
            Phase = new float[6];
            Enable = new bool[6];
        }
    }

}
