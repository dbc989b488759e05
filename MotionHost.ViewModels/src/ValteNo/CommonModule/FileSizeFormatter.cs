/*
 * Formats a byte count as a readable size by dividing by 1024 until the value is below 1024 or TB
 * is reached; 1536 becomes 1.5 KB, with at most two decimals. GetFormattedFileSize throws
 * FileNotFoundException for a missing path.
 */
namespace ValteNo.CommonModule;
public static class FileSizeFormatter
{
    public static string GetFormattedFileSize(string filePath)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("文件不存在", filePath);
        }

        var fileInfo = new FileInfo(filePath);
        return FormatSize(fileInfo.Length);
    }

    public static string FormatSize(long byteSize)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double size = byteSize;
        int unitIndex = 0;
        while (size >= 1024 && unitIndex < units.Length - 1)
        {
            size /= 1024;
            unitIndex++;
        }

        string formattedSize = $"{size:0.##} {units[unitIndex]}";
        return formattedSize;
    }
}
