/*
 * Plots up to six live motion signals, chosen from 36 switches, and exports them to a CSV file.
 * Each MotionBase M2HReceived message advances a shared sample counter and appends one point to
 * every active series. Frame updates redraw the plot only while the view is navigated to. Toggling
 * a switch moves a LineSeries between a pool of six pre-built series and the plot, so a series
 * belongs either to the pool or to exactly one switch. Export lines the stored points up by that
 * counter into rows and opens the file through the shell.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Navigation.Regions;
using MotionHost.Core;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MessageBox.Shared;

namespace MotionHost.ViewModels.Tools;

/// <summary>
/// Prism region navigation drives ViewActivated through OnNavigatedTo and OnNavigatedFrom, and that
/// flag gates both sampling and redrawing.
/// </summary>
public class RealtimePlottingViewModel : ViewModelBase, IRegionAware
{
    private readonly IEventAggregator _ea;
    /// <summary>
    /// Set from outside; while it is null, the warning dialogs below are skipped without any error.
    /// </summary>
    private MessageBoxManager? _messageBoxManager;
    private PlotModel? _plotModel;
    private bool _continuousUpdates = true;
    private bool _viewActivated;
    private MotionBase MotionBase { get; }

    public MessageBoxManager? MessageBoxManager
    {
        get => _messageBoxManager;
        set
        {
            if (Equals(_messageBoxManager, value)) return;
            _messageBoxManager = value;
            // Bindings to ExportToExcelCommand are notified as well as this property.
            OnPropertyChanged(nameof(ExportToExcelCommand));
            OnPropertyChanged();
        }
    }

    public RealtimePlottingViewModel(MotionBase motionBase, IEventAggregator ea)
    {
        _ea = ea;
        // ChangeLanguage ignores its argument and re-reads every title from the current resources.
        _ea.GetEvent<LanguageChangedEvent>().Subscribe(ChangeLanguage);
        MotionBase = motionBase;
        // These two subscriptions are the only entry points for new data and redraws; both run for
        // the lifetime of the instance.
        motionBase.M2HReceived += MotionBase_M2HReceived;
        CrossPlatform.CurrentPlatform.OnFrameUpdate += OnFrameUpdate;

        PlotModel = SetupModel();
        // Pushed onto a stack, so the last one pushed is popped first: the first switch turned on
        // gets DarkGreen, the second Coral, and so on.
        _seriesCache.Push(new LineSeries { LineStyle = LineStyle.Solid, Color = OxyColors.Blue });
        _seriesCache.Push(new LineSeries { LineStyle = LineStyle.Solid, Color = OxyColors.LightBlue });
        _seriesCache.Push(new LineSeries { LineStyle = LineStyle.Solid, Color = OxyColors.Brown });
        _seriesCache.Push(new LineSeries { LineStyle = LineStyle.Solid, Color = OxyColors.BurlyWood });
        _seriesCache.Push(new LineSeries { LineStyle = LineStyle.Solid, Color = OxyColors.Coral });
        _seriesCache.Push(new LineSeries { LineStyle = LineStyle.Solid, Color = OxyColors.DarkGreen });

        // Fills the switch titles once at start-up; the empty string is never read.
        ChangeLanguage("");
    }

    /// <summary>
    /// Pool of series that are not on the plot. Its six entries match the limit of six active
    /// switches enforced in ToggleSwitchChanged.
    /// </summary>
    private readonly Stack<LineSeries> _seriesCache = new();

    public PlotModel? PlotModel
    {
        get => _plotModel;
        set
        {
            if (Equals(_plotModel, value)) return;
            _plotModel = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Builds an empty model with no plot border, a semi-transparent horizontal legend inside the
    /// top left, and white left and bottom linear axes. The bottom axis carries the time value
    /// computed in MotionBase_M2HReceived.
    /// </summary>
    private static PlotModel? SetupModel()
    {
        var plotModel = new PlotModel { PlotAreaBorderThickness = new OxyThickness(0, 0, 0, 0) };
        var legend = new Legend
        {
            LegendBackground = OxyColor.FromAColor(60, OxyColors.White),
            LegendTextColor = OxyColor.FromAColor(200, OxyColors.White),
            LegendBorderThickness = 0,
            LegendPosition = LegendPosition.LeftTop,
            LegendPlacement = LegendPlacement.Inside,
            LegendOrientation = LegendOrientation.Horizontal,
            LegendItemOrder = LegendItemOrder.Normal,
            LegendItemAlignment = OxyPlot.HorizontalAlignment.Left,
            LegendSymbolPlacement = LegendSymbolPlacement.Left
        };
        plotModel.Legends.Add(legend);

        plotModel.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Left,
            AxislineStyle = LineStyle.Solid,
            AxislineColor = OxyColors.White,
            AxislineThickness = 1,
            TextColor = OxyColors.White,
            TicklineColor = OxyColors.White,
            MinorTicklineColor = OxyColors.White
        });

        plotModel.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Bottom,
            AxislineStyle = LineStyle.Solid,
            AxislineColor = OxyColors.White,
            AxislineThickness = 1,
            TextColor = OxyColors.White,
            TicklineColor = OxyColors.White,
            MinorTicklineColor = OxyColors.White
        });
        return plotModel;
    }

    /// <summary>
    /// When false, incoming messages still advance _x but add no points, which freezes the plotted
    /// data.
    /// </summary>
    public bool ContinuousUpdates
    {
        get => _continuousUpdates;
        set
        {
            if (_continuousUpdates == value) return;
            _continuousUpdates = value;
            OnPropertyChanged(nameof(ExportToExcelCommand));
            OnPropertyChanged();
        }
    }

    public bool ViewActivated
    {
        get => _viewActivated;
        set
        {
            if (_viewActivated == value) return;
            _viewActivated = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// ChangeLanguage assigns titles by position, so the order here must match the indexes used
    /// there: 0–5 values, 6–11 velocities, 12–17 accelerations, 18–35 actuator readings.
    /// </summary>
    public ObservableCollection<SeriesSwitch> SeriesSwitches { get; } =
    [
        new(t => t.DOFs[0].ActualValue),
        new(t => t.DOFs[1].ActualValue),
        new(t => t.DOFs[2].ActualValue),
        new(t => t.DOFs[3].ActualValue),
        new(t => t.DOFs[4].ActualValue),
        new(t => t.DOFs[5].ActualValue),
        new(t => t.DOFs[0].ActualVelocity),
        new(t => t.DOFs[1].ActualVelocity),
        new(t => t.DOFs[2].ActualVelocity),
        new(t => t.DOFs[3].ActualVelocity),
        new(t => t.DOFs[4].ActualVelocity),
        new(t => t.DOFs[5].ActualVelocity),
        new(t => t.DOFs[0].ActualAccelerated),
        new(t => t.DOFs[1].ActualAccelerated),
        new(t => t.DOFs[2].ActualAccelerated),
        new(t => t.DOFs[3].ActualAccelerated),
        new(t => t.DOFs[4].ActualAccelerated),
        new(t => t.DOFs[5].ActualAccelerated),
        new(t => t.Actuators[0].Stroke),
        new(t => t.Actuators[1].Stroke),
        new(t => t.Actuators[2].Stroke),
        new(t => t.Actuators[3].Stroke),
        new(t => t.Actuators[4].Stroke),
        new(t => t.Actuators[5].Stroke),
        new(t => t.Actuators[0].Torque),
        new(t => t.Actuators[1].Torque),
        new(t => t.Actuators[2].Torque),
        new(t => t.Actuators[3].Torque),
        new(t => t.Actuators[4].Torque),
        new(t => t.Actuators[5].Torque),
        new(t => t.Actuators[0].Speed),
        new(t => t.Actuators[1].Speed),
        new(t => t.Actuators[2].Speed),
        new(t => t.Actuators[3].Speed),
        new(t => t.Actuators[4].Speed),
        new(t => t.Actuators[5].Speed),
    ];

    /// <summary>
    /// Runs after the switch's IsOn has already changed. Turning a switch on takes a series from
    /// the pool, and turning it off gives the series back.
    /// </summary>
    public void ToggleSwitchChanged(SeriesSwitch seriesSwitch)
    {
        if (seriesSwitch.IsOn)
        {
            // The count already includes this switch, so turning on a seventh gives 7 > 6 and is
            // rejected.
            if (SeriesSwitches.Count(v => v.IsOn) > 6)
            {
                // Flipped back before the dialog opens, so the switch never stays on beyond the
                // limit.
                seriesSwitch.IsOn = false;
                var vm = new MessageBoxViewModel
                {
                    Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResInvalidOperation") as string,
                    Message = CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResAMaximumOf6SeriesCanBeSelectedAtTheSameTime") as string
                };
                vm.ButtonBehaviors.Add(new ButtonBehavior
                {
                    ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResOK") as string,
                    IsDefault = true,
                    ClickAction = () => { MessageBoxManager?.CloseMessageBox(vm); }
                });
                MessageBoxManager?.ShowMessageBox(vm);
                return;
            }

            // With at most six switches on and six pooled series, the pool is normally non-empty
            // here.
            if (_seriesCache.TryPop(out var lineSeries))
            {
                seriesSwitch.LineSeries = lineSeries;
                // The legend shows the switch title as it is at the moment of toggling.
                lineSeries.Title = seriesSwitch.Title;
                PlotModel!.Series.Add(lineSeries);
            }
        }
        else
        {
            // A switch that was rejected or never given a series has nothing to return to the
            // pool.
            if (seriesSwitch.LineSeries is null) return;
            // Points are cleared before the series goes back to the pool, so the next switch to
            // reuse it starts empty.
            seriesSwitch.LineSeries.Points.Clear();
            PlotModel!.Series.Remove(seriesSwitch.LineSeries);
            _seriesCache.Push(seriesSwitch.LineSeries);
            seriesSwitch.LineSeries = null;
        }
    }

    /// <summary>
    /// Indexes 0–35 match the order of SeriesSwitches. A missing resource or a missing GetResource
    /// gives a null title.
    /// </summary>
    private void ChangeLanguage(string lan)
    {
        SeriesSwitches[0].Title = (string)CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResRoll")!;
        SeriesSwitches[1].Title = (string)CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResPitch")!;
        SeriesSwitches[2].Title = (string)CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResYaw")!;
        SeriesSwitches[3].Title = (string)CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResSurge")!;
        SeriesSwitches[4].Title = (string)CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResSway")!;
        SeriesSwitches[5].Title = (string)CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResHeave")!;
        SeriesSwitches[6].Title = (string)CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResRollVelocity")!;
        SeriesSwitches[7].Title = (string)CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResPitchVelocity")!;
        SeriesSwitches[8].Title = (string)CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResYawVelocity")!;
        SeriesSwitches[9].Title = (string)CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResSurgeVelocity")!;
        SeriesSwitches[10].Title = (string)CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResSwayVelocity")!;
        SeriesSwitches[11].Title = (string)CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResHeaveVelocity")!;
        SeriesSwitches[12].Title = (string)CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResRollAccelerated")!;
        SeriesSwitches[13].Title = (string)CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResPitchAccelerated")!;
        SeriesSwitches[14].Title = (string)CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResYawAccelerated")!;
        SeriesSwitches[15].Title = (string)CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResSurgeAccelerated")!;
        SeriesSwitches[16].Title = (string)CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResSwayAccelerated")!;
        SeriesSwitches[17].Title = (string)CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResHeaveAccelerated")!;
        SeriesSwitches[18].Title = (string)CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResStroke1")!;
        SeriesSwitches[19].Title = (string)CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResStroke2")!;
        SeriesSwitches[20].Title = (string)CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResStroke3")!;
        SeriesSwitches[21].Title = (string)CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResStroke4")!;
        SeriesSwitches[22].Title = (string)CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResStroke5")!;
        SeriesSwitches[23].Title = (string)CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResStroke6")!;
        SeriesSwitches[24].Title = (string)CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResTorque1")!;
        SeriesSwitches[25].Title = (string)CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResTorque2")!;
        SeriesSwitches[26].Title = (string)CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResTorque3")!;
        SeriesSwitches[27].Title = (string)CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResTorque4")!;
        SeriesSwitches[28].Title = (string)CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResTorque5")!;
        SeriesSwitches[29].Title = (string)CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResTorque6")!;
        SeriesSwitches[30].Title = (string)CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResStrokeVelocity1")!;
        SeriesSwitches[31].Title = (string)CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResStrokeVelocity2")!;
        SeriesSwitches[32].Title = (string)CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResStrokeVelocity3")!;
        SeriesSwitches[33].Title = (string)CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResStrokeVelocity4")!;
        SeriesSwitches[34].Title = (string)CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResStrokeVelocity5")!;
        SeriesSwitches[35].Title = (string)CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResStrokeVelocity6")!;
    }

    private void OnFrameUpdate()
    {
        // Redrawing while the view is hidden is skipped.
        if (!ViewActivated) return;
        // InvalidatePlot(true) also refreshes the series data, and it is only requested when at
        // least one series is active.
        if (SeriesSwitches.Any(t => t.IsOn)) PlotModel?.InvalidatePlot(true);
    }

    private void MotionBase_M2HReceived(object? sender, EventArgs e)
    {
        // Advances before the pause check, so time keeps running while paused or hidden. When
        // sampling resumes, the new points appear after a gap.
        _x += 10;
        // Each message moves X by 0.01: after 250 messages _x is 2500 and x is 2.5.
        var x = _x / 1000.0;
        if (!ContinuousUpdates || !ViewActivated) return;
        foreach (var seriesSwitch in SeriesSwitches)
        {
            // Needs the switch to be on and to hold a series; a switch that is on without a series
            // is skipped.
            if (seriesSwitch is not { IsOn: true, LineSeries: { } lineSeries }) continue;
            var y = seriesSwitch.GetValue(MotionBase);
            var dataPoint = new DataPoint(x, y);
            lineSeries.Points.Add(dataPoint);
            // Keeps the latest 1000 points per series, which at 0.01 per message spans 10 units of
            // X.
            if (lineSeries.Points.Count > 1000) lineSeries.Points.RemoveAt(0);
        }
    }

    /// <summary>
    /// Turns every switch off and returns its series to the pool, repeating the release step of
    /// ToggleSwitchChanged. _x is left as it is.
    /// </summary>
    public void Reset()
    {
        foreach (var seriesSwitch in SeriesSwitches)
        {
            seriesSwitch.IsOn = false;
            if (seriesSwitch.LineSeries is null) continue;
            seriesSwitch.LineSeries.Points.Clear();
            PlotModel!.Series.Remove(seriesSwitch.LineSeries);
            _seriesCache.Push(seriesSwitch.LineSeries);
            seriesSwitch.LineSeries = null;
        }
    }

    /// <summary>
    /// Empties the points and restarts X at 0, but leaves the switches on and their series on the
    /// plot.
    /// </summary>
    public void Clear()
    {
        _x = 0;
        foreach (var seriesSwitch in SeriesSwitches)
        {
            if (seriesSwitch.LineSeries is null) continue;
            seriesSwitch.LineSeries.Points.Clear();
        }
    }

    /// <summary>
    /// Message counter in thousandths of an X unit; it grows by 10 per message and is reset only by
    /// Clear.
    /// </summary>
    private long _x;

    #region Export to excel

    private IRegionNavigationJournal? _journal;

    /// <summary>
    /// Returning true makes navigation reuse this instance, so the plotted data survives navigating
    /// away and back.
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext)
    {
        return true;
    }

    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        ViewActivated = true;
        _journal = navigationContext.NavigationService.Journal;
    }

    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
        ViewActivated = false;
    }

    private DelegateCommand? _exportToExcelCommand;

    /// <summary>
    /// Created on first access and reused afterwards.
    /// </summary>
    public DelegateCommand ExportToExcelCommand => _exportToExcelCommand ??= new DelegateCommand(ExportToExcel);

    private void ExportToExcel()
    {
        // Stops sampling so the series are not appended to while they are read below.
        if (ContinuousUpdates) ContinuousUpdates = false;
        // GetTempFileName creates an empty .tmp file; ChangeExtension only changes the path, so
        // the CSV is written to a new path beside it.
        var tempFilePath = Path.GetTempFileName();
        tempFilePath = Path.ChangeExtension(tempFilePath, "csv");

        var sb = new StringBuilder(2000);
        // Columns follow the order of SeriesSwitches, not the order in which switches were turned
        // on.
        var sss = SeriesSwitches.Where(v => v.IsOn).ToArray();
        var headerText = string.Join(",", sss.Select(v => v.Title));
        sb.AppendLine(headerText);

        var seriesPoints = sss.Select(v => v.LineSeries!.Points).ToArray();
        var dataPoints = seriesPoints.SelectMany(v => v).ToArray();
        // No points across all active series, including the case where no switch is on, so a
        // dialog is shown instead of writing an empty table.
        if (dataPoints.Length == 0)
        {
            var vm = new MessageBoxViewModel
            {
                Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResInvalidOperation") as string,
                Message = CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResNoDataToExport") as string
            };
            vm.ButtonBehaviors.Add(new ButtonBehavior
            {
                ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke(@"LangResOK") as string,
                IsDefault = true,
                ClickAction = () => { MessageBoxManager?.CloseMessageBox(vm); }
            });
            MessageBoxManager?.ShowMessageBox(vm);
            return;
        }

        // Multiplying by 1000 and rounding recovers the integer _x of each point, so
        // floating-point noise cannot misplace a row: X 2.5 gives 2500.
        var indexMin = (int)Math.Round(dataPoints.Min(v => v.X) * 1000);
        var indexMax = (int)Math.Round(dataPoints.Max(v => v.X) * 1000);
        // Rows are 10 counter steps apart. With a minimum of 2500 and a maximum of 2600, rowCount
        // is 100 / 10 + 1 = 11.
        var rowCount = (indexMax - indexMin) / 10 + 1;
        var arrayText = new string[sss.Length, rowCount];
        for (var i = 0; i < seriesPoints.Length; i++)
        for (var j = 0; j < seriesPoints[i].Count; j++)
        {
            var dataPoint = seriesPoints[i][j];
            // A point at 2530 lands in row (2530 − 2500) / 10 = 3. A series with no point at that
            // time leaves a null cell, which becomes an empty field.
            var arrayIndex = ((int)Math.Round(dataPoint.X * 1000) - indexMin) / 10;
            // Invariant culture gives a dot as the decimal separator, so commas only separate
            // fields.
            arrayText[i, arrayIndex] = dataPoint.Y.ToString("F4", CultureInfo.InvariantCulture);
        }

        // Writes the grid row by row: a comma between columns and a newline after the last column.
        for (var rowIndex = 0; rowIndex < rowCount; rowIndex++)
            for (var columnIndex = 0; columnIndex < seriesPoints.Length; columnIndex++)
            {
                sb.Append(arrayText[columnIndex, rowIndex]);
                if (columnIndex == seriesPoints.Length - 1)
                    sb.Append(Environment.NewLine);
                else
                    sb.Append(',');
            }

        // Encoding.UTF8 writes a byte-order mark before the text, so the header titles keep their
        // non-ASCII characters.
        File.WriteAllText(tempFilePath, sb.ToString(), Encoding.UTF8);
        var process = new System.Diagnostics.Process();
        var startInfo = new System.Diagnostics.ProcessStartInfo(tempFilePath);
        process.StartInfo = startInfo;
        // Shell execution opens the .csv with whatever program the system associates with that
        // extension instead of trying to run it as an executable.
        process.StartInfo.UseShellExecute = true;
        process.Start();
    }

    #endregion
}
