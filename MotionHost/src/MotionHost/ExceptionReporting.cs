using System.Reflection;
using Serilog;
using Torlalin;

namespace MotionHost;

/// <summary>
/// Sends unhandled exceptions to the Torlalin exception reporter: each becomes a report with its
/// message and stack trace scrubbed of personal data, the environment and the recent log
/// breadcrumbs. <see cref="Attach"/> hooks the process-wide events; the App adds the dispatcher's.
/// </summary>
public static class ExceptionReporting
{
    public const string AppName = "MotionHost";

    public static ExceptionLogDto ToDto(Exception exception, string level)
        => new(
            AppName,
            Assembly.GetEntryAssembly()?.GetName().Version?.ToString(),
            exception.GetType().FullName,
            PiiScrubber.Scrub(exception.Message),
            PiiScrubber.Scrub(exception.StackTrace),
            DateTime.UtcNow,
            level,
            EnvContext.OsVersion,
            EnvContext.RuntimeVersion,
            EnvContext.MemoryBytes,
            EnvContext.UptimeMs,
            Breadcrumbs.Snapshot());

    /// <summary>
    /// A crash of the process is written at once (EnqueueOnly: the process is about to end); an
    /// unobserved task exception is sent in the background.
    /// </summary>
    public static void Attach(ExceptionReporter reporter)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is not Exception exception)
                return;
            Log.Fatal(exception, "[ExceptionReporter] Unhandled exception");
            reporter.EnqueueOnly(ToDto(exception, "Fatal"));
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Error(e.Exception, "[ExceptionReporter] Unobserved task exception");
            _ = reporter.SendAsync(ToDto(e.Exception, "Error"));
        };
    }
}
