/*
 * Writes a string as UTF-8 bytes into a GZip-compressed file, and reads such a file back into a
 * string. The two methods are inverses when used as a pair.
 */
using System.IO.Compression;
using System.Text;

namespace ValteNo.CommonModule;

public static class StringCompression
{
    public static void CompressStringToFile(string text, string filePath)
    {
        byte[] byteArray = Encoding.UTF8.GetBytes(text);

        using FileStream fileStream = new FileStream(filePath, FileMode.Create);
        using GZipStream gzipStream = new GZipStream(fileStream, CompressionLevel.Optimal);
        // FileMode.Create overwrites any existing file. The gzip footer is written when the using
        // declarations dispose the gzip stream, then the file stream, at the end of the method.
        gzipStream.Write(byteArray, 0, byteArray.Length);
    }

    public static string DecompressStringFromFile(string filePath)
    {
        using FileStream fileStream = new FileStream(filePath, FileMode.Open);
        using GZipStream gzipStream = new GZipStream(fileStream, CompressionMode.Decompress);
        using MemoryStream memoryStream = new MemoryStream();
        // A file that is not gzip data makes the read throw an InvalidDataException.
        gzipStream.CopyTo(memoryStream);
        byte[] decompressedByteArray = memoryStream.ToArray();
        return Encoding.UTF8.GetString(decompressedByteArray);
    }
}
