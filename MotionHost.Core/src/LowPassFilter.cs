/*
 * Three-channel second-order low-pass filter whose coefficients are recomputed on every Filter
 * call from the damping and cutoff passed in, using the fixed sample time given at construction.
 */
namespace MotionHost.Core
{
    internal class LowPassFilter
    {
        private readonly double _ts;
        private readonly double[] _inputPre = new double[3];
        private readonly double[] _inputPrePre = new double[3];
        private readonly double[] _outputPre = new double[3];
        private readonly double[] _outputPrePre = new double[3];

        public LowPassFilter(double ts)
        {
            _ts = ts;
        }

        /// <summary>
        /// 低通滤波
        /// </summary>
        /// <param name="input">输入值，用于计算输出值，如果没有则用0</param>
        /// <param name="output">本次刷新的输出值</param>
        /// <param name="damp">阻尼比，一般为1</param>
        /// <param name="cutoffFre">截止频率</param>
        public void Filter(double[] input, double[] output, double damp = 1.0, double cutoffFre = 1.0)
        {
            for (int i = 0; i < 3; i++)
            {
                double b = 0;
                double b1 = 0;
                // With b and b1 zero, each output uses only the input from two calls earlier: y =
                // w²T²·x[k-2] + (2-2ζwT)·y[k-1] + (2ζwT-w²T²-1)·y[k-2]. For example, ζ 1, w 1 and
                // T 0.01 give 0.0001, 1.98 and -0.9801, and 1 - (1.98 - 0.9801) = 0.0001, so a
                // constant input settles at gain 1.
                double b2 = cutoffFre * cutoffFre * _ts * _ts;
                double a2 = 2 - 2 * damp * cutoffFre * _ts;
                double a3 = 2 * damp * cutoffFre * _ts - cutoffFre * cutoffFre * _ts * _ts - 1;
                output[i] = b * input[i] + b1 * _inputPre[i] + b2 * _inputPrePre[i] + a2 * _outputPre[i] + a3 * _outputPrePre[i];
                _inputPrePre[i] = _inputPre[i];
                _inputPre[i] = input[i];
                _outputPrePre[i] = _outputPre[i];
                _outputPre[i] = output[i];
            }
        }

        /// <summary>
        /// Reset the filter internal state
        /// </summary>
        public void Reset()
        {
            System.Array.Fill(_inputPre, 0);
            System.Array.Fill(_inputPrePre, 0);
            System.Array.Fill(_outputPre, 0);
            System.Array.Fill(_outputPrePre, 0);
        }
    }

}
