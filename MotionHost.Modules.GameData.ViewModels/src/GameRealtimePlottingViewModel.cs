/*
 * Plots selected game motion channels live with OxyPlot and exports the plotted points to a CSV
 * file. Each incoming game data packet advances a synthetic clock by 10 ms and appends one point
 * per enabled switch. A per-frame callback redraws the plot only when the view is shown and at
 * least one switch is on. Line series come from a pool of six that switches borrow when turned on
 * and give back when turned off or reset, so the pool size caps how many series are plotted at
 * once. Region navigation toggles ViewActivated, which gates both data capture and redrawing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MessageBox.Shared;
using MotionHost.Core;
using MotionHost.ViewModels;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation.Regions;

namespace MotionHost.Modules.GameData.ViewModels;

public class GameRealtimePlottingViewModel : ViewModelBase, IRegionAware
{
    private readonly IEventAggregator _ea;
    private readonly GameDataViewModel _gameDataViewModel;
    /// <summary>
    /// Pool of reusable series, filled with six in the constructor; ToggleSwitchChanged pops from
    /// it, and turning a switch off or calling Reset pushes back.
    /// </summary>
    private readonly Stack<LineSeries> _seriesCache = new();
    /// <summary>
    /// Synthetic time in milliseconds, advanced by 10 per received packet regardless of real
    /// arrival time, and zeroed only by Clear.
    /// </summary>
    private long _x;
    private IRegionNavigationJournal _journal;

    private MessageBoxManager _messageBoxManager;

    public MessageBoxManager MessageBoxManager
    {
        get => _messageBoxManager;
        set
        {
            if (Equals(_messageBoxManager, value)) return;
            _messageBoxManager = value;
            // Also raises a change notification for the export command, so bindings that depend on
            // it re-query it.
            OnPropertyChanged(nameof(ExportToExcelCommand));
            OnPropertyChanged();
        }
    }

    public GameRealtimePlottingViewModel(IEventAggregator ea, GameDataViewModel gameDataViewModel)
    {
        _ea = ea;
        _gameDataViewModel = gameDataViewModel;
        // When the language event fires, ChangeLanguage re-reads every switch title from
        // resources.
        _ea.GetEvent<LanguageChangedEvent>().Subscribe(ChangeLanguage);
        gameDataViewModel.GameDataReceived += GameDataViewModel_GameDataReceived;
        // Redrawing is driven by the platform frame callback rather than by each packet, so many
        // packets between two frames cost only one redraw.
        CrossPlatform.CurrentPlatform.OnFrameUpdate += OnFrameUpdate;
        PlotModel = SetupModel();

        // Because this is a stack, the last pushed colour (DarkGreen) is handed out first, and a
        // series that was just returned is the next one reused.
        _seriesCache.Push(new LineSeries { LineStyle = LineStyle.Solid, Color = OxyColors.Blue });
        _seriesCache.Push(new LineSeries { LineStyle = LineStyle.Solid, Color = OxyColors.LightBlue });
        _seriesCache.Push(new LineSeries { LineStyle = LineStyle.Solid, Color = OxyColors.Brown });
        _seriesCache.Push(new LineSeries { LineStyle = LineStyle.Solid, Color = OxyColors.BurlyWood });
        _seriesCache.Push(new LineSeries { LineStyle = LineStyle.Solid, Color = OxyColors.Coral });
        _seriesCache.Push(new LineSeries { LineStyle = LineStyle.Solid, Color = OxyColors.DarkGreen });
        // Sets the initial titles; ChangeLanguage ignores its argument.
        ChangeLanguage(string.Empty);
    }

    /// <summary>
    /// Order matters: ChangeLanguage assigns titles by index 0 to 8, so inserting or reordering
    /// entries here must be matched there. Each entry reads one field from the selected game
    /// source.
    /// </summary>
    public ObservableCollection<GameSeriesSwitch> GameSeriesSwitches { get; } =
    [
        new(static t => t.Roll2),
        new(static t => t.Pitch2),
        new(static t => t.Yaw2),
        new(static t => t.RollRate2),
        new(static t => t.PitchRate2),
        new(static t => t.YawRate2),
        new(static t => t.AccSurge2),
        new(static t => t.AccSway2),
        new(static t => t.AccHeave2)
    ];

    private PlotModel _plotModel;

    public PlotModel PlotModel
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
    /// Builds an empty plot with a translucent legend inside the top-left corner and white left and
    /// bottom linear axes; series are added later as switches turn on.
    /// </summary>
    private static PlotModel SetupModel()
    {
        var plotModel = new PlotModel
        {
            PlotAreaBorderThickness = new OxyThickness(0, 0, 0, 0)
        };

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
    /// When false, incoming packets are not appended, which freezes the plot; export sets it to
    /// false.
    /// </summary>
    private bool _continuousUpdates = true;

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

    /// <summary>
    /// Set by region navigation; while false, no points are captured and the plot is not redrawn.
    /// </summary>
    private bool _viewActivated;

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
    /// Expects the switch's IsOn to have already changed before this is called.
    /// </summary>
    public void ToggleSwitchChanged(GameSeriesSwitch gameSeriesSwitch)
    {
        if (gameSeriesSwitch.IsOn)
        {
            // The count already includes the switch just turned on, so a seventh switch is turned
            // back off and a message is shown; six switches on is allowed, which matches the six
            // pooled series.
            if (GameSeriesSwitches.Count(static v => v.IsOn) > 6)
            {
                gameSeriesSwitch.IsOn = false;

                var vm = new MessageBoxViewModel
                {
                    Title = CrossPlatform.CurrentPlatform.GetResource("InvalidOperation") as string,
                    Message = CrossPlatform.CurrentPlatform.GetResource("LangResAMaximumOf6SeriesCanBeSelectedAtTheSameTime") as string
                };

                vm.ButtonBehaviors.Add(new ButtonBehavior
                {
                    ButtonContent = CrossPlatform.CurrentPlatform.GetResource("LangResOK") as string,
                    IsDefault = true,
                    ClickAction = () => { MessageBoxManager?.CloseMessageBox(vm); }
                });

                MessageBoxManager?.ShowMessageBox(vm);

                return;
            }

            // The title is copied only when the series is taken, so a language change while the
            // series is plotted does not update its legend entry.
            if (_seriesCache.TryPop(out var result))
            {
                gameSeriesSwitch.LineSeries = result;
                result.Title = gameSeriesSwitch.Title;
                PlotModel.Series.Add(result);
            }
        }
        else
        {
            // Points are cleared before the series goes back to the pool, so the next switch that
            // takes it starts empty.
            if (gameSeriesSwitch.LineSeries is { } seriesSwitch)
            {
                seriesSwitch.Points.Clear();
                PlotModel.Series.Remove(seriesSwitch);
                _seriesCache.Push(seriesSwitch);
                gameSeriesSwitch.LineSeries = null;
            }
        }
    }

    private void ChangeLanguage(string lan)
    {
        GameSeriesSwitches[0].Title = CrossPlatform.CurrentPlatform.GetResource("Roll") as string;
        GameSeriesSwitches[1].Title = CrossPlatform.CurrentPlatform.GetResource("LangResPitch") as string;
        GameSeriesSwitches[2].Title = CrossPlatform.CurrentPlatform.GetResource("Yaw") as string;
        GameSeriesSwitches[3].Title = CrossPlatform.CurrentPlatform.GetResource("LangResGameDataRollRate") as string;
        GameSeriesSwitches[4].Title = CrossPlatform.CurrentPlatform.GetResource("LangResGameDataPitchRate") as string;
        GameSeriesSwitches[5].Title = CrossPlatform.CurrentPlatform.GetResource("LangResGameDataYawRate") as string;
        GameSeriesSwitches[6].Title = CrossPlatform.CurrentPlatform.GetResource("LangResGameDataSurgeAcc") as string;
        GameSeriesSwitches[7].Title = CrossPlatform.CurrentPlatform.GetResource("LangResGameDataSwayAcc") as string;
        GameSeriesSwitches[8].Title = CrossPlatform.CurrentPlatform.GetResource("LangResGameDataHeaveAcc") as string;
    }

    /// <summary>
    /// InvalidatePlot(true) makes OxyPlot re-read series data, which picks up the points added
    /// since the last frame.
    /// </summary>
    private void OnFrameUpdate()
    {
        if (ViewActivated)
            if (GameSeriesSwitches.Any(static t => t.IsOn))
                PlotModel.InvalidatePlot(true);
    }

    private void GameDataViewModel_GameDataReceived(object sender, EventArgs e)
    {
        // The clock advances before the pause and visibility check, so time keeps running while
        // paused or hidden, and resumed capture leaves a gap on the x axis. Example: after 250
        // packets, time is 2.5 s.
        _x += 10;
        var time = _x / 1000.0;
        if (!ContinuousUpdates || !ViewActivated) return;

        foreach (var t in GameSeriesSwitches)
        {
            if (t is { IsOn: true })
            {
                if (t.LineSeries is { } series)
                {
                    var value = t.GetValue(_gameDataViewModel.SelectedGameSource);
                    var dataPoint = new DataPoint(time, value);
                    series.Points.Add(dataPoint);

                    // Keeps the newest 1000 points per series, which is a 10-second window of the
                    // synthetic clock at 10 ms per point.
                    if (series.Points.Count > 1000)
                        series.Points.RemoveAt(0);
                }
            }
        }
    }

    /// <summary>
    /// Unlike Clear, this turns every switch off and returns each series to the pool; _x is left
    /// unchanged.
    /// </summary>
    public void Reset()
    {
        foreach (var gameSeriesSwitch in GameSeriesSwitches)
        {
            gameSeriesSwitch.IsOn = false;

            if (gameSeriesSwitch.LineSeries is { } lineSeries)
            {
                lineSeries.Points.Clear();
                PlotModel.Series.Remove(lineSeries);
                _seriesCache.Push(lineSeries);
                gameSeriesSwitch.LineSeries = null;
            }
        }
    }

    /// <summary>
    /// Empties the points but keeps the series attached and the switches on, then restarts the
    /// clock at 0.
    /// </summary>
    public void Clear()
    {
        foreach (var gameSeriesSwitch in GameSeriesSwitches)
            if (gameSeriesSwitch.LineSeries is { } lineSeries)
                lineSeries.Points.Clear();

        _x = 0;
    }

    /// <summary>
    /// Returning true lets the region reuse this instance on every navigation, so the plotted state
    /// survives leaving and returning.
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

    private DelegateCommand _exportToExcelCommand;

    public DelegateCommand ExportToExcelCommand => _exportToExcelCommand ??= new DelegateCommand(ExportToExcel);

    private void ExportToExcel()
    {
        // Stops capture so the series cannot change while they are being exported.
        if (ContinuousUpdates) ContinuousUpdates = false;

        // GetTempFileName creates an empty temporary file; the CSV is written to a path with the
        // same name and a .csv extension.
        var path = Path.GetTempFileName();
        path = Path.ChangeExtension(path, "csv");
        var stringBuilder = new StringBuilder(2000);
        var seriesSwitches = GameSeriesSwitches.Where(static v => v.IsOn).ToArray();
        // The header row holds one column per enabled switch, in GameSeriesSwitches order,
        // matching the column order of the table filled below.
        var topLine = string.Join(",", seriesSwitches.Select(static v => v.Title));
        stringBuilder.AppendLine(topLine);
        var dataPointses = seriesSwitches.Select(static v => v.LineSeries.Points).ToArray();
        var dataPoints = dataPointses.SelectMany(static v => v).ToArray();

        // This is empty when no switch is on or when every enabled series has no points.
        if (dataPoints.Length == 0)
        {
            var vm = new MessageBoxViewModel
            {
                Title = CrossPlatform.CurrentPlatform.GetResource("InvalidOperation") as string,
                Message = CrossPlatform.CurrentPlatform.GetResource("LangResNoDataToExport") as string
            };

            vm.ButtonBehaviors.Add(new ButtonBehavior
            {
                ButtonContent = CrossPlatform.CurrentPlatform.GetResource("LangResOK") as string,
                IsDefault = true,
                ClickAction = () => { MessageBoxManager?.CloseMessageBox(vm); }
            });

            MessageBoxManager?.ShowMessageBox(vm);
            return;
        }

        // X values are in seconds; rounding them to whole milliseconds absorbs floating-point
        // error, so points from different series at the same tick land in the same row. Example:
        // points spanning 2.50 to 2.53 s give min 2500, max 2530 and length 30/10+1 = 4 rows.
        var min = (int)MathF.Round((float)(dataPoints.Min(static v => v.X) * 1000.0));
        var max = (int)MathF.Round((float)(dataPoints.Max(static v => v.X) * 1000.0));
        var length = (max - min) / 10 + 1;
        var table = new string[seriesSwitches.Length, length];

        for (var i = 0; i < dataPointses.Length; i++)
        {
            for (var j = 0; j < dataPointses[i].Count; j++)
            {
                var dataPoint = dataPointses[i][j];
                // Rows are 10 ms apart because _x advances by 10 per packet. Example: a point at
                // 2.52 s with min 2500 maps to (2520-2500)/10 = 2.
                var index = ((int)MathF.Round((float)(dataPoint.X * 1000.0)) - min) / 10;
                // Invariant culture keeps the decimal separator a period, so it cannot collide
                // with the comma field separator.
                table[i, index] = dataPoint.Y.ToString("F4", CultureInfo.InvariantCulture);
            }
        }


        for (var i = 0; i < length; i++)
        {
            for (var j = 0; j < dataPointses.Length; j++)
            {
                // A cell with no point for that series at that tick is null, and appending null
                // writes nothing, which leaves an empty field.
                stringBuilder.Append(table[j, i]);
                if (j == dataPointses.Length - 1) stringBuilder.Append(Environment.NewLine);
                else stringBuilder.Append(',');
            }
        }


        File.WriteAllText(path, stringBuilder.ToString(), Encoding.UTF8);

        // With UseShellExecute, the file opens in whatever application the operating system
        // associates with .csv.
        var process = new Process();
        var info = new ProcessStartInfo(path);
        process.StartInfo = info;
        process.StartInfo.UseShellExecute = true;
        process.Start();
    }
}
