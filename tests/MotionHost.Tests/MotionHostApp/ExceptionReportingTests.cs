extern alias MotionHostApp;

using MotionHostApp::MotionHost;
using MotionHostApp::Torlalin;
using System.Text.Json;
using Serilog;
using Serilog.Events;

namespace MotionHost.Tests.MotionHostApp;

/// <summary>
/// MotionHost's crash reports: an unhandled exception, turned into a report as the App's hooks do
/// (ExceptionReporting), written by the Torlalin reporter in file mode, with the log breadcrumbs
/// the App's logger collects. Breadcrumbs are process-wide, so these tests run one at a time.
/// </summary>
[Collection(nameof(BreadcrumbsCollection))]
public sealed class ExceptionReportingTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("MotionHostCrash_").FullName;

    public ExceptionReportingTests() => Breadcrumbs.Clear();

    public void Dispose()
    {
        Breadcrumbs.Clear();
        Directory.Delete(_dir, recursive: true);
    }

    private static Exception Thrown(string message)
    {
        try { throw new InvalidOperationException(message); }
        catch (Exception e) { return e; }
    }

    private JsonElement[] Reports()
        => Directory.GetFiles(_dir, "*.json").Order(StringComparer.Ordinal)
            .Select(f => JsonDocument.Parse(File.ReadAllText(f)).RootElement).ToArray();

    [Fact]
    public void A_crash_is_written_as_a_scrubbed_report_with_the_log_leading_up_to_it()
    {
        using var logger = new LoggerConfiguration().MinimumLevel.Verbose()
            .WriteTo.Sink(new BreadcrumbsSink()).CreateLogger();
        logger.Information("Connected to {Ip}", "10.20.30.40");
        logger.Debug("Frame decoded");
        using var reporter = new ExceptionReporter(OutputMode.File, _dir);

        reporter.EnqueueOnly(ExceptionReporting.ToDto(
            Thrown(@"Cannot open C:\Users\alice\Documents\pose.csv for bob@example.com"), "Fatal"));

        JsonElement report = Assert.Single(Reports());
        Assert.Equal("MotionHost", report.GetProperty("AppName").GetString());
        Assert.Equal("Fatal", report.GetProperty("Level").GetString());
        Assert.Equal(typeof(InvalidOperationException).FullName, report.GetProperty("Type").GetString());
        Assert.Equal(@"Cannot open C:\Users\<USER>\Documents\pose.csv for <EMAIL>@example.com",
            report.GetProperty("Message").GetString());
        Assert.Contains(nameof(Thrown), report.GetProperty("StackTrace").GetString());
        string breadcrumbs = report.GetProperty("Breadcrumbs").GetString()!;
        Assert.Contains("[I] Connected to \"<IP>\"", breadcrumbs);
        Assert.DoesNotContain("Frame decoded", breadcrumbs);
        Assert.True(report.GetProperty("UptimeMs").GetInt64() >= 0);
    }

    [Fact]
    public void Scrubbing_replaces_identities_and_keeps_what_groups_errors()
    {
        Assert.Equal("GET https://<REDACTED>@example.org/path?key=val failed",
            PiiScrubber.Scrub("GET https://user:pw@example.org/path?key=val failed"));
        Assert.Equal("Authorization: Bearer <REDACTED> rejected", PiiScrubber.Scrub("Authorization: Bearer abc.def rejected"));
        Assert.Equal("Server=db;Password=<REDACTED>;", PiiScrubber.Scrub("Server=db;Password=s3cret;"));
        Assert.Equal("token <TOKEN> leaked", PiiScrubber.Scrub("token ghp_ABCDEFGHIJKLMNOPQRSTUV leaked"));
        // The mobile rule does not cut into an 18-digit ID number, nor into longer digit runs.
        Assert.Equal("call <MOBILE>, id <IDCARD>, order 9913812345678",
            PiiScrubber.Scrub("call 13812345678, id 11010519491231002X, order 9913812345678"));
        // Only real IPv4 addresses go; version-like numbers stay.
        Assert.Equal("peer <IP> v999.0.0.1 mac <MAC>",
            PiiScrubber.Scrub("peer 192.0.2.7 v999.0.0.1 mac 00:1A:2B:3C:4D:5E"));
        Assert.Equal("/home/<USER>/log.txt and /Users/<USER>/x", PiiScrubber.Scrub("/home/carol/log.txt and /Users/dave/x"));
        Assert.Null(PiiScrubber.Scrub(null));
    }

    [Fact]
    public void Breadcrumbs_keep_the_last_fifty_events_at_or_above_the_level_and_skip_noisy_templates()
    {
        using var logger = new LoggerConfiguration().MinimumLevel.Verbose()
            .WriteTo.Sink(new BreadcrumbsSink(LogEventLevel.Warning)).CreateLogger();
        logger.Information("too low");
        logger.Warning("[MIDI] watchdog {Count}", 1);
        logger.Warning("value {Text}", "heartbeat");
        for (int i = 0; i < 55; i++)
            logger.Error("step {I}", i);

        string[] lines = Breadcrumbs.Snapshot()!.Split('\n');
        Assert.Equal(50, lines.Length);
        // The template decides the exclusion, not the rendered text: "value heartbeat" was dropped
        // only because it fell out of the fifty.
        Assert.EndsWith("[E] step 54", lines[^1]);
        Assert.EndsWith("[E] step 5", lines[0]);
        Assert.DoesNotContain(lines, l => l.Contains("watchdog") || l.Contains("too low"));

        Breadcrumbs.Clear();
        logger.Warning("value {Text}", "heartbeat");
        Assert.EndsWith("[W] value \"heartbeat\"", Breadcrumbs.Snapshot());
    }

    [Fact]
    public async Task The_same_crash_is_reported_once_and_old_reports_are_trimmed_to_the_size_cap()
    {
        using var reporter = new ExceptionReporter(OutputMode.File, _dir) { MaxOutputSizeMb = 1 };
        Exception crash = Thrown("disk full");

        Assert.True(await reporter.SendAsync(ExceptionReporting.ToDto(crash, "Error")));
        Assert.False(await reporter.SendAsync(ExceptionReporting.ToDto(crash, "Error")));
        reporter.EnqueueOnly(ExceptionReporting.ToDto(crash, "Fatal"));
        Assert.Single(Reports());

        // Three other crashes of about 600 KB each exceed the 1 MB cap: the oldest reports go, the
        // newest stays. (Report names carry the time to the millisecond, hence the short waits.)
        string big = new('x', 600 * 1024);
        foreach (Exception other in new Exception[] { new ArgumentException(big), new IOException(big), new FormatException(big) })
        {
            await Task.Delay(2);
            Assert.True(await reporter.SendAsync(ExceptionReporting.ToDto(other, "Error")));
        }
        JsonElement left = Assert.Single(Reports());
        Assert.Equal(typeof(FormatException).FullName, left.GetProperty("Type").GetString());

        Assert.Throws<ArgumentException>(() => new ExceptionReporter(OutputMode.File, outputDir: null));
    }
}

[CollectionDefinition(nameof(BreadcrumbsCollection), DisableParallelization = true)]
public sealed class BreadcrumbsCollection;
