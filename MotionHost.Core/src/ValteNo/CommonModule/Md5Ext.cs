/*
 * Produces lowercase hexadecimal MD5 digests of strings (as UTF-8), byte arrays and files. Each
 * overload hashes its input and passes the 16 digest bytes to ContactToMd5, which formats them as
 * 32 hex characters.
 */
using System.Security.Cryptography;
using System.Text;

namespace ValteNo.CommonModule;

/// <summary>
/// md5扩展
/// </summary>
public static class Md5Ext
{
    /// <summary>
    /// 字节
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public static string GetMd5(this string input)
    {
        return GetMd5(Encoding.UTF8.GetBytes(input));
    }

    /// <summary>
    /// 获取文件MD5校验
    /// </summary>
    /// <param name="fileSystemInfo"></param>
    /// <returns></returns>
    public static string GetMd5(this FileSystemInfo fileSystemInfo)
    {
        var md5 = MD5.Create();
        // FileShare.Read lets other readers open the file at the same time; a missing file throws
        // here.
        using var fs = new FileStream(fileSystemInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
        var result = ContactToMd5(md5.ComputeHash(fs));
        fs.Close();
        return result;
    }

    /// <summary>
    /// 字节数组md5
    /// </summary>
    /// <param name="array">字节数组</param>
    /// <returns></returns>
    public static string GetMd5(this byte[] array)
    {
        // Empty input returns an empty string instead of the MD5 of zero bytes, so "".GetMd5() is
        // also empty.
        if (array.Length == 0)
            return string.Empty;
        return ContactToMd5(MD5.HashData(array));
    }

    private static string ContactToMd5(IEnumerable<byte> dataArray)
    {
        var sb = new StringBuilder();
        foreach (var item in dataArray)
            sb.Append(item.ToString("x2"));
        return sb.ToString();
    }
}
