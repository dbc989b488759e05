/*
 * Thin pass-throughs to runtime APIs for tick count, process id, bit counting, sign copying, byte
 * decoding, clamping and the OS check. Each member forwards straight to its runtime call with no
 * added logic.
 */
using System;

namespace MotionHost.Core;

internal static class Compat
{
    public static long TickCount64 =>
        Environment.TickCount64;

    public static int ProcessId =>
        Environment.ProcessId;

    public static int PopCount(uint value) =>
        System.Numerics.BitOperations.PopCount(value);

    public static float CopySign(float magnitude, float sign) =>
        System.MathF.CopySign(magnitude, sign);

    public static string GetString(System.Text.Encoding encoding, ReadOnlySpan<byte> bytes)
    {
        return encoding.GetString(bytes);
    }

    /// <summary>
    /// Math.Clamp throws ArgumentException when min is greater than max, so callers must pass
    /// ordered bounds.
    /// </summary>
    public static double Clamp(double value, double min, double max) =>
        Math.Clamp(value, min, max);

    public static float Clamp(float value, float min, float max) =>
        Math.Clamp(value, min, max);

    public static int Clamp(int value, int min, int max) =>
        Math.Clamp(value, min, max);

    public static bool IsWindows =>
        OperatingSystem.IsWindows();
}
