/*
 * Tests one bit of a byte, with position 0 as the lowest bit; for example IsBitSet(4, 2) is true.
 */
using System.Runtime.CompilerServices;

namespace MotionHost.Core;

public static class BitHelper
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsBitSet(byte value, int bitPosition)
    {
        return ((value >> bitPosition) & 1) != 0;
    }
}
