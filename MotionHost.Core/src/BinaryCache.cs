namespace MotionHost.Core;

public static class BinaryCache
{
    private static readonly string[] BinaryStrings;

    /// <summary>
    /// All 256 strings are built once so lookups allocate nothing.
    /// </summary>
    static BinaryCache()
    {
        BinaryStrings = new string[256];
        for (int i = 0; i < 256; i++)
        {
            BinaryStrings[i] = ConvertWithBitwise((byte)i);
        }
    }

    /// <summary>
    /// We use bitwise operations to convert a byte to a binary string.
    /// </summary>
    private static string ConvertWithBitwise(byte b)
    {
        char[] chars = new char[8];
        int index    = 0;

        // Most significant bit first: 5 gives "00000101".
        for (int i = 7; i >= 0; i--)
        {
            chars[index++] = ((b >> i) & 1) == 1 ? '1' : '0';
        }

        return new string(chars);
    }

    public static string GetBinaryString(byte value)
    {
        // A byte index is always within 0 to 255, so no bounds check is needed.
        return BinaryStrings[value];   // 直接通过索引访问
    }
}
