/*
 * Sets up a process-wide Serilog file logger. Init makes sure the log directory exists and trims
 * old files by total size. It then points the static Log.Logger at a new timestamped file and logs
 * the entry assembly's name and version. DeleteOldLogs can also be called on its own. Both methods
 * read LogDir and MaxTotalSizeMb, so set these before calling Init.
 */
using Serilog;
using Serilog.Exceptions;
using System.Reflection;

namespace ValteNo.CommonModule;

public static class FileLoggerV2
{
    public static string LogDir { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
    public static string LogFile { get; private set; } = string.Empty;
    /// <summary>Maximum total size (MB) of all log files. Oldest files are deleted when exceeded. Set to 0 to disable size-based deletion.</summary>
    public static long MaxTotalSizeMb { get; set; } = 20;

    public static void Init()
    {
        if (!Directory.Exists(LogDir))
        {
            Directory.CreateDirectory(LogDir);
        }

        // Trimming runs before the new file is created, so the file this run writes is never
        // counted or deleted here.
        DeleteOldLogs();

        LogFile = Path.Combine(LogDir, $"Log_{DateTime.Now:yyyyMMdd_HHmmss_fff}.log");
        Log.Logger = new LoggerConfiguration()
            .Enrich.WithExceptionDetails()
            .WriteTo.File(
                path: LogFile,
                fileSizeLimitBytes: 1024 * 1024 * 1024,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 31)
            .CreateLogger();

        var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var assemblyName = asm?.GetName();
        Log.Information("Init AppName:{AppName} Ver:{Ver}", assemblyName?.Name ?? "(unknown)",
            assemblyName?.Version?.ToString() ?? "(unknown)");
    }

    public static void DeleteOldLogs()
    {
        var dirInfo = new DirectoryInfo(LogDir);
        if (!dirInfo.Exists)
        {
            return;
        }
        // Descending name order puts the newest Log_ files first, because their
        // yyyyMMdd_HHmmss_fff part sorts in time order. Files with other names in the folder are
        // ranked by name as well.
        var fileList = dirInfo.GetFiles().OrderByDescending(v => v.Name).ToList();

        var maxTotalSize = MaxTotalSizeMb * 1024 * 1024;
        if (maxTotalSize <= 0)
        {
            return;
        }

        // Keep deleting oldest files until the directory is under the size limit
        var kept = 0L;
        foreach (var fileInfo in fileList)
        {
            kept += fileInfo.Length;
            // The newest files are kept until the running total passes the limit. The file that
            // crosses it is deleted, and so is every older one, because kept keeps growing. With a
            // 20 MB limit and three 8 MB files, the third brings the total to 24 MB and is
            // removed.
            if (kept > maxTotalSize)
            {
                // A file that cannot be deleted, such as one still held open, is skipped and the
                // loop goes on.
                try { fileInfo.Delete(); } catch (Exception) { /* ignore */ }
            }
        }
    }
}
