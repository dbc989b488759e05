/*
 * Converts between structs and raw bytes for sending and parsing, and formats bytes as hex for
 * logs. StructToBytes and BytesToStruct copy through unmanaged memory with Marshal, so they follow
 * the marshalled layout. The span methods and the V2 methods instead reinterpret the in-memory
 * layout of unmanaged types directly. The two ways can give different sizes for the same type: a
 * bool field, for example, takes 4 marshalled bytes but 1 in memory. Data must therefore be read
 * back with the same kind of method that wrote it.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ValteNo.CommonModule;

/// <summary>
/// 结构体转byte[]之后发送的方法
/// </summary>
public static class StructExt
{
    /// <summary>
    /// 结构体转byte[]
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="structure"></param>
    /// <returns></returns>
    public static byte[] StructToBytes<[DynamicallyAccessedMembers(
        DynamicallyAccessedMemberTypes.PublicConstructors | DynamicallyAccessedMemberTypes.NonPublicConstructors |
        DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields)] T>(
        this T structure) where T : struct
    {
        var size = Marshal.SizeOf(structure);
        // The unmanaged buffer is freed in finally, even when marshalling throws.
        var structPtr = Marshal.AllocHGlobal(size);
        try
        {
            // Passing false is right here because the freshly allocated buffer holds no earlier
            // structure to clean up.
            Marshal.StructureToPtr(structure, structPtr, false);
            var bytes = new byte[size];
            Marshal.Copy(structPtr, bytes, 0, size);
            return bytes;
        }
        finally
        {
            Marshal.FreeHGlobal(structPtr);
        }
    }

    /// <summary>
    /// 结构体转ReadOnlySpan<byte>
    /// </summary>
    public static ReadOnlySpan<byte> StructToBytesSpan<T>(this ref T structure) where T : unmanaged
    {
        // The span aliases the caller's variable without copying. It reflects later changes to
        // that variable and must not outlive it.
        return MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref structure, 1));
    }

    /// <summary>
    /// byte[]转结构体方法
    /// </summary>
    public static T BytesToStruct<[DynamicallyAccessedMembers(
        DynamicallyAccessedMemberTypes.PublicConstructors | DynamicallyAccessedMemberTypes.NonPublicConstructors |
        DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields)] T>(
        this byte[] bytes, int size = 0) where T : struct
    {
        if (bytes == null)
            throw new ArgumentNullException(nameof(bytes));

        // A size of 0 means the marshalled size of T. The array must hold at least size bytes, or
        // Marshal.Copy throws.
        if (size == 0)
            size = Marshal.SizeOf<T>();

        var structPtr = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.Copy(bytes, 0, structPtr, size);
            return Marshal.PtrToStructure<T>(structPtr);
        }
        finally
        {
            Marshal.FreeHGlobal(structPtr);
        }
    }

    // Alternative implementation using MemoryMarshal (newer approach)
    public static T BytesToStructV2<T>(this byte[] bytes) where T : unmanaged
    {
        if (bytes == null)
            throw new ArgumentNullException(nameof(bytes));

        var size = Unsafe.SizeOf<T>();

        // Extra trailing bytes are allowed and ignored, because only the first size bytes are
        // read.
        if (bytes.Length < size)
            throw new ArgumentException($"Byte array length ({bytes.Length}) is less than the size of structure {typeof(T).Name} ({size})", nameof(bytes));

        return MemoryMarshal.Read<T>(bytes);
    }

    /// <summary>
    /// 从ReadOnlySpan<byte>转结构体
    /// </summary>
    public static T BytesToStructV2<T>(this ReadOnlySpan<byte> bytesSpan) where T : unmanaged
    {
        var size = Unsafe.SizeOf<T>();

        if (bytesSpan.Length < size)
            throw new ArgumentException($"Byte span length ({bytesSpan.Length}) is less than the size of structure {typeof(T).Name} ({size})", nameof(bytesSpan));

        // Reads from the start of the span and does not require aligned data.
        return MemoryMarshal.Read<T>(bytesSpan);
    }

    /// <summary>
    /// 从ReadOnlyMemory<byte>转结构体
    /// </summary>
    public static T BytesToStructV2<T>(this ReadOnlyMemory<byte> bytes) where T : unmanaged
    {
        // Shares the length check and read of the span overload.
        return bytes.Span.BytesToStructV2<T>();
    }

    /// <summary>
    /// byte转十六进制字符串, 如 "FF 00 7B", 用于日志
    /// </summary>
    public static string BytesToString(this ReadOnlySpan<byte> bytes)
    {
        if (bytes.IsEmpty)
            return string.Empty;

        // Upper-case pairs separated by single spaces, so a logged datagram reads byte by byte
        // whatever it holds (JSON, text or binary).
        var chars = new char[bytes.Length * 3 - 1];
        // Three characters per byte minus the last space: {0xFF, 0x00, 0x7B} needs 3*3-1 = 8
        // characters and gives "FF 00 7B".
        for (var i = 0; i < bytes.Length; i++)
        {
            // The separator goes before every pair except the first, so there is no trailing
            // space.
            if (i > 0)
                chars[i * 3 - 1] = ' ';
            // The high nibble comes from the byte shifted right by 4 and the low nibble from the
            // byte masked with 0xF, so 0x7B gives '7' then 'B'.
            chars[i * 3] = HexDigits[bytes[i] >> 4];
            chars[i * 3 + 1] = HexDigits[bytes[i] & 0xF];
        }
        return new string(chars);
    }

    private const string HexDigits = "0123456789ABCDEF";
}
