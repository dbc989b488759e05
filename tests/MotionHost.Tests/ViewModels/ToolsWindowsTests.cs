/*
 * Exercises five tool view models end to end: link diagnostics and its report export, the actuator
 * load report list, the realtime plot with its CSV export, the pose script viewer, and the pose
 * recording pane. Tests that need live data connect through the shared emulator fixture. Dialogs
 * are answered through NextSaveFile and NextFolder. The clipboard and script-viewer platform
 * callbacks are replaced with lambdas that capture what they receive. Written files go to a
 * per-test temporary directory that Dispose deletes, together with clearing the dialog answers and
 * closing message boxes.
 */
using System.Globalization;
using System.IO.Compression;
using MessageBox.Shared;
using MotionHost.Core;
using MotionHost.Core.Enums;
using MotionHost.Devices;
using MotionHost.LoadStatistics;
using MotionHost.Script;
using MotionHost.Tests.Emulator;
using MotionHost.ViewModels;
using MotionHost.ViewModels.CrossPlatform;
using MotionHost.ViewModels.MovementCommands;
using MotionHost.ViewModels.RecordPlay;
using MotionHost.ViewModels.Settings;
using MotionHost.ViewModels.Tools;
using OxyPlot.Series;
using Prism.Ioc;
using Prism.Navigation;
using Prism.Navigation.Regions;
using static MotionHost.Tests.TestEnvironment;
using static MotionHost.Tests.ViewModels.ViewModelsHost;

namespace MotionHost.Tests.ViewModels;

/// <summary>
/// The tool windows: link diagnostics, actuator load reports, the realtime plot and the script
/// viewer, and the pose recording pane, fed by the emulated platform where they read it.
/// </summary>
[Collection(nameof(EmulatorCollection))]
public sealed class ToolsWindowsTests(EmulatorHost emulator) : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("tools-").FullName;

    /// <summary>Shows <paramref name="viewModel"/>'s view in a region of its own, as the shell navigates to it.</summary>
    private static void NavigateTo(object viewModel, NavigationParameters? parameters = null)
    {
        // Adding the view and then requesting navigation to it lets the region's navigation
        // service pass the parameters on to the view model. The plot and the script viewer page
        // are checked only after this.
        var region = new Region("ToolRegion");
        region.Add(new View { DataContext = viewModel }, "ToolView");
        region.NavigationService.RequestNavigate("ToolView", navigationParameters: parameters);
    }

    [Fact]
    public async Task TheDiagnosticsRunReportsTheLinkAndItsReportIsCopiedSavedAndBundled()
    {
        // The view model is resolved while the MotionBase is still unconnected, so the diagnostics
        // see the link come up.
        using var motion = new MotionBase();
        motion.Start();
        var diagnostics = CreateContainer(motion).Resolve<LinkDiagnosticsViewModel>();
        string? clipboard = null;
        // The clipboard slot records the copied text, and the finally block resets it.
        CurrentPlatform.SetClipboardText = text => clipboard = text;
        try
        {
            motion.Connect(emulator.PlatformConnection());
            // The wait needs a connection, at least one event and a nonzero packet rate. It allows
            // 15 s.
            await WaitUntil(() => diagnostics.IsMotionBaseConnected && diagnostics.RecentEventCount > 0 && diagnostics.PacketRateHz > 0, 15_000, "the live link figures");
            // Copy stays disabled until a report exists.
            Assert.False(diagnostics.CopyReportCommand.CanExecute());

            diagnostics.RunCommand.Execute();
            // The diagnostic run takes a while, so the wait allows 30 s.
            await WaitUntil(() => diagnostics.HasReport && !diagnostics.IsRunning, 30_000, "the report");
            Assert.Contains(diagnostics.Verdict.Title, diagnostics.ReportText);
            Assert.Contains(diagnostics.Items, i => i.Title.StartsWith("收包正常"));
            Assert.Contains("观察期事件时间线", diagnostics.ReportText);

            diagnostics.CopyReportCommand.Execute();
            Assert.Equal(diagnostics.ReportText, clipboard);
            NextSaveFile = Path.Combine(_dir, "report.txt");
            diagnostics.SaveReportCommand.Execute();
            Assert.Equal(diagnostics.ReportText, File.ReadAllText(NextSaveFile));
            NextSaveFile = Path.Combine(_dir, "bundle.zip");
            diagnostics.ExportBundleCommand.Execute();
            using (var zip = ZipFile.OpenRead(NextSaveFile))
            {
                using var report = new StreamReader(zip.GetEntry("诊断报告.txt")!.Open());
                Assert.Equal(diagnostics.ReportText, report.ReadToEnd());
                // The report is the first zip entry, and every later entry must lie under Logs/.
                Assert.All(zip.Entries.Skip(1), e => Assert.StartsWith("Logs/", e.FullName));
            }

            diagnostics.ResetObservationCommand.Execute();
            // Resetting sets the event count to 0 and sets the export message.
            Assert.Equal((0, "观察期已重新起算"), (diagnostics.RecentEventCount, diagnostics.LastExportMessage));
        }
        finally
        {
            diagnostics.Deactivate();
            CurrentPlatform.SetClipboardText = null;
        }
    }

    [Fact]
    public async Task LoadReportsAreListedShownRefreshedAndTheCheckedOnesExported()
    {
        ActuatorLoadLogger.ReportDirectory = Path.Combine(_dir, "reports");
        // One session is written before the view model exists, so it lists one item when it is
        // built and selects it.
        await SessionAsync("127.0.0.1");
        using var motion = new MotionBase();
        var reports = CreateContainer(motion).Resolve<ActuatorLoadReportsViewModel>();

        var first = Assert.Single(reports.Items);
        Assert.Same(first, reports.SelectedItem);
        Assert.Equal(ActuatorLoadReportFormatter.ToText(ActuatorLoadReportStore.Load(first.File.Path)!), reports.SelectedText);
        // Export is disabled while no item is checked.
        Assert.False(reports.ExportCommand.CanExecute());

        // A second session, under a different IP, shows up only after Refresh.
        await SessionAsync("127.0.0.2");
        reports.RefreshCommand.Execute();
        Assert.Equal(2, reports.Items.Count);
        reports.IsAllChecked = true;
        NextSaveFile = Path.Combine(_dir, "export.json");
        reports.ExportCommand.Execute();
        var exported = ActuatorLoadReportStore.ParseJson(File.ReadAllText(NextSaveFile));
        // Both lists are sorted, so the export's order does not matter.
        Assert.Equal(reports.Items.Select(i => i.File.DeviceIp).Order(), exported.Select(r => r.DeviceIp).Order());

        // A report that can no longer be read says so.
        File.WriteAllText(reports.Items[1].File.Path, "not a report");
        reports.SelectedItem = reports.Items[1];
        Assert.StartsWith("无法读取这份报告", reports.SelectedText);
    }

    /// <summary>A loaded session of the platform at <paramref name="ip"/>, written as a report.</summary>
    private static async Task SessionAsync(string ip)
    {
        // The callback sets the IP, the rated torque and the maximum stroke velocity on the
        // report.
        var logger = new ActuatorLoadLogger(r =>
        {
            r.DeviceIp = ip;
            r.MotorRatedTorqueNm = 1.27f;
            r.MaxStrokeVelMmPerSec = 200;
        });
        for (uint i = 1; i <= 300; i++)
            logger.OnFrame(eState.STATE_Running, i, [125, 125, 125, 125, 125, 125], [100, 100, 100, 100, 100, 100], 200);
        // Awaiting WhenWritten makes sure the report file exists before the caller lists the
        // directory.
        logger.EndSession();
        await logger.WhenWritten();
    }

    [Fact]
    public async Task ThePlotFollowsTheChosenSeriesFromTheStatusFramesAndExportsThemAsCsv()
    {
        using var motion = await emulator.ConnectAsync();
        await emulator.PlatformOffAsync(motion);
        var plot = CreateContainer(motion).Resolve<RealtimePlottingViewModel>();
        plot.MessageBoxManager = MessageBoxManager.Default;
        NavigateTo(plot);
        Assert.True(plot.ViewActivated);

        var heave = plot.SeriesSwitches[5];
        var stroke1 = plot.SeriesSwitches[18];
        // Prepend puts switch 18 first, so six series are switched on: the first five switches and
        // switch 18.
        foreach (var series in plot.SeriesSwitches.Take(5).Prepend(stroke1))
        {
            series.IsOn = true;
            plot.ToggleSwitchChanged(series);
        }
        Assert.Equal(6, plot.PlotModel!.Series.Count);

        // A seventh series is refused.
        heave.IsOn = true;
        plot.ToggleSwitchChanged(heave);
        Assert.False(heave.IsOn);
        OpenMessageBoxes().Single(b => b.Message == "LangResAMaximumOf6SeriesCanBeSelectedAtTheSameTime").Click("LangResOK");
        // Switching 1 to 4 off leaves switches 0 and 18. The series keep the order they were added
        // in, stroke first.
        foreach (var series in plot.SeriesSwitches.Skip(1).Take(4))
        {
            series.IsOn = false;
            plot.ToggleSwitchChanged(series);
        }
        Assert.Equal(["LangResStroke1", "LangResRoll"], plot.PlotModel.Series.Select(s => s.Title));
        await WaitUntil(() => stroke1.LineSeries.Points.Count >= 20, what: "the plotted frames");

        // The export holds the points plotted; opening the file in a spreadsheet is the desktop's part.
        var before = Directory.GetFiles(Path.GetTempPath(), "tmp*.csv").ToHashSet();
        // Any exception from the export command is dropped, so the test checks only the written
        // file and the view model state.
        _ = Record.Exception(() => plot.ExportToExcelCommand.Execute());
        // The comparisons below rely on the plotted points no longer growing after the export.
        Assert.False(plot.ContinuousUpdates);
        var csv = File.ReadAllLines(Directory.GetFiles(Path.GetTempPath(), "tmp*.csv").Except(before).Single());
        // The CSV header lists the columns as roll then stroke, unlike the plot's series order.
        Assert.Equal("LangResRoll,LangResStroke1", csv[0]);
        var points = stroke1.LineSeries.Points;
        // There is one row per point of the longest series that is switched on, plus the header.
        Assert.Equal(plot.SeriesSwitches.Where(v => v.IsOn).Max(v => v.LineSeries.Points.Count), csv.Length - 1);
        // Values are written with four decimals in the invariant culture, so the last row's second
        // column matches the last stroke point.
        Assert.Equal(points[^1].Y.ToString("F4", CultureInfo.InvariantCulture), csv[^1].Split(',')[1]);
        // The last plotted stroke matches emulator actuator 0 to within 0.01.
        Assert.Equal((float)points[^1].Y, motion.Actuators[0].Stroke, 0.01f);
    }

    [Fact]
    public async Task APoseScriptIsPreviewedAsCurvesWhoseSeriesCanBeSwitchedOff()
    {
        Directory.CreateDirectory(ScriptDirectories.Pose);
        var file = Path.Combine(ScriptDirectories.Pose, "viewer-wave.csv");
        // The file has 50 rows of seven columns: a sine of amplitude 5 in the first column, -5 in
        // the sixth and zeros elsewhere.
        File.WriteAllLines(file, Enumerable.Range(0, 50).Select(i => $"{MathF.Sin(i / 8f) * 5:F3},0,0,0,0,-5,0"));
        ScriptViewerViewModel? viewer = null;
        // The slot captures the viewer instead of opening a window, and checks that the title is
        // the bare file name.
        CurrentPlatform.ShowScriptViewer = (shown, title) => { viewer = shown; Assert.Equal("viewer-wave.csv", title); };
        try
        {
            using var motion = await emulator.ConnectAsync();
            var files = CreateContainer(motion).Resolve<FilePlayViewModel>();
            files.ReloadPoseScriptFilesList();
            files.SelectedPoseScriptFile = files.PoseScriptFilesList.Single(f => f.FileName == "viewer-wave.csv");
            files.PreviewPoseScriptFileCommand.Execute();

            var script = ScriptReader.Read(file);
            var first = (LineSeries)viewer!.PlotModel.Series[0];
            Assert.Equal(script.Items.Select(i => (double)i.Values[0]), first.Points.Select(p => p.Y));
            // With 50 rows the last X is 0.49, so row n is plotted at n × 0.01.
            Assert.Equal(0.49, first.Points[^1].X, 3);
            // The script has seven columns, and switch 7 is hidden.
            Assert.False(viewer.SeriesSwitchesVisible[7]);
            viewer.SeriesSwitches[0] = false;
            viewer.ToggleSwitchChanged();
            Assert.False(first.IsVisible);
            // Switching series 0 off hides only that curve.
            Assert.True(viewer.PlotModel.Series[1].IsVisible);

            // The viewer page opened by file name plots the same.
            var page = new ScriptViewerViewModel();
            // The page gets the full path as its navigation parameter.
            NavigateTo(page, new NavigationParameters { { "scriptFileName", file } });
            Assert.Equal(first.Points, ((LineSeries)page.PlotModel.Series[0]).Points);
        }
        finally
        {
            CurrentPlatform.ShowScriptViewer = null;
            // The script sits in the shared pose script folder, not the temporary one, so it is
            // deleted here.
            File.Delete(file);
        }
    }

    [Fact]
    public async Task ThePoseIsRecordedToCsvInTheChosenFolderAndTheRecordingsListed()
    {
        TurntableClient.Default.IsEnable = false;
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "recordings")).FullName;
        // A file already in the folder checks that existing recordings are listed.
        File.WriteAllText(Path.Combine(folder, "earlier.csv"), "Roll,Pitch,Yaw,Surge,Sway,Heave\n");
        using var motion = await emulator.ConnectAsync();
        await emulator.PlatformOffAsync(motion);
        var container = CreateContainer(motion);
        // The pane resolves the shared default service, which the finally block stops and
        // detaches.
        container.RegisterInstance(PoseRecordingService.Default);
        var pane = container.Resolve<RecordingPaneViewModel>();
        try
        {
            NextFolder = folder;
            pane.BrowseOutputDirectoryCommand.Execute();
            Assert.Equal(folder, pane.OutputDirectory);
            Assert.Equal(["earlier.csv"], pane.RecordedFiles.Select(f => f.FileName));

            Assert.True(pane.CanRecord);
            pane.IsRecording = true;
            var file = pane.Service.CurrentFile;
            // The new recording is listed first, ahead of the older file.
            Assert.Equal([Path.GetFileName(file), "earlier.csv"], pane.RecordedFiles.Select(f => f.FileName));
            await WaitUntil(() => pane.RowCount >= 20, what: "recorded frames");
            pane.IsRecording = false;

            var lines = File.ReadAllLines(file);
            Assert.Equal("Roll,Pitch,Yaw,Surge,Sway,Heave", lines[0]);
            Assert.True(lines.Length > 20);
            var heave = float.Parse(lines[^1].Split(',')[5], CultureInfo.InvariantCulture);
            // The sixth CSV column must match the emulator's sixth DOF to within 0.01.
            Assert.Equal(motion.DOFs[5].ActualValue, heave, 0.01f);
            Assert.Equal(Path.GetFileName(file), pane.RecordedFiles[0].FileName);
            // A fresh MainSettings loaded from storage shows that the chosen folder was saved.
            var saved = new MainSettings();
            saved.Load();
            Assert.Equal(folder, saved.RecordingDirectory);
        }
        finally
        {
            PoseRecordingService.Default.Stop();
            PoseRecordingService.Default.Attach(null);
            // Clearing the folder and saving keeps it out of later tests' settings.
            MainSettings.Default.RecordingDirectory = "";
            MainSettings.Default.Save();
        }
    }

    public void Dispose()
    {
        NextFolder = NextSaveFile = null;
        CloseAllMessageBoxes();
        Directory.Delete(_dir, true);
    }
}
