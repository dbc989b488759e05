using System.Runtime.InteropServices;
using ValteNo.CommonModule;

namespace MotionHost.Modules.GameData.ViewModels;

/// <summary>
/// Converts one 324-byte Forza Horizon 5 packet into pose, rates, accelerations and the race flag.
/// It is static, so it keeps no history: the packet itself carries the angles, rates and
/// accelerations. The tree gives only the size and the values GameSourceFH5 reads; the packet is
/// read as those values in that order after the race flag, and the rest is not read.
/// </summary>
public static class FH5Calculator
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct TelemetryData
    {
        /// <summary>
        /// Non-zero while a race is on.
        /// </summary>
        public int IsRaceOn;
        public float Pitch;
        public float Roll;
        public float Yaw;
        public float PitchRate;
        public float RollRate;
        public float YawRate;
        public float AccSway;
        public float AccSurge;
        public float AccHeave;
    }

    public static DataToHost CalculatePose(ReadOnlySpan<byte> e)
    {
        var td = e.BytesToStructV2<TelemetryData>();
        return new DataToHost
        {
            IsRaceOn = td.IsRaceOn != 0,
            Pitch = td.Pitch,
            Roll = td.Roll,
            Yaw = td.Yaw,
            PitchRate = td.PitchRate,
            RollRate = td.RollRate,
            YawRate = td.YawRate,
            AccSway = td.AccSway,
            AccSurge = td.AccSurge,
            AccHeave = td.AccHeave,
        };
    }
}
