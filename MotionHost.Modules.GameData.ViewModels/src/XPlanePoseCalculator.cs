/*
 * Parses an X-Plane RREF reply: a 5-byte "RREF," header followed by 8-byte records, each a 4-byte
 * id and a 4-byte float read in host byte order. The id selects the DataToHost field, and ids 1 to
 * 15 are the positions in XPlaneRequester's request list. Several values have their sign flipped
 * to the host's conventions. CalculatePose keeps no state between packets, and any field whose id
 * is absent stays zero.
 */
using System.Diagnostics;
using ValteNo.CommonModule;


namespace MotionHost.Modules.GameData.ViewModels;

public class XPlanePoseCalculator
{
    private readonly MultiFrameAccelerationCalculator _accelerationCalculatorX = new(10);
    private readonly MultiFrameAccelerationCalculator _accelerationCalculatorY = new(10);
    private readonly MultiFrameAccelerationCalculator _accelerationCalculatorZ = new(10);
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

    /// <param name="e">UDP data</param>
    public DataToHost CalculatePose(ReadOnlySpan<byte> e)
    {
        string headerText = System.Text.Encoding.ASCII.GetString(e[0..5]);
        // A wrong header throws, and GameSourceXPlane catches the exception and skips the packet.
        if (headerText != "RREF,")
        {
            throw new Exception("Wrong message header received: " + headerText);
        }

        DataToHost result = default;

        // For 125 bytes this is 5 + 15 × 8, so 15 records. If Length − 5 is not a multiple of 8,
        // the final Slice throws.
        for (int i = 5; i < e.Length; i += 8)
        {
            int id = BitConverter.ToInt32(e.Slice(i, 4));
            float value = BitConverter.ToSingle(e.Slice(i + 4, 4));

            switch (id)
            {
                case 1:
                    result.Pitch = 0 - value;
                    break;

                case 3:
                    result.Yaw = 360f - value;
                    break;

                case 2:
                    result.Roll = value;
                    break;

                case 4:
                    result.PitchRate = 0 - value;
                    break;

                case 5:
                    result.RollRate = value;
                    break;

                case 6:
                    result.YawRate = 0 - value;
                    break;

                case 7:
                    result.VelocitySway = 0 - value;
                    break;

                case 9:
                    result.VelocitySurge = 0 - value;
                    break;

                case 8:
                    result.VelocityHeave = 0 - value;
                    break;

                // Ids 10 to 12 (g_nrml, g_axil, g_side) reach the default branch. Heave uses id 13
                // minus 1, so a reading of 1 g gives 0.
                case 13:
                    result.AccHeave = value - 1;
                    break;

                case 14:
                    result.AccSurge = 0 - value;
                    break;

                case 15:
                    result.AccSway = 0 - value;
                    break;
                default:
                    continue;
            }
        }

        return result;
    }

    public void Reset()
    {
        _stopwatch.Restart();
        _accelerationCalculatorX.Reset();
        _accelerationCalculatorY.Reset();
        _accelerationCalculatorZ.Reset();
    }
}
