/*
 * Shows a loaded motion script as an OxyPlot chart of eleven line series and lets the view hide or
 * show each one. The constructor builds the chart with SetupModel and adds the series in a fixed
 * order. That index is shared by SeriesSwitches, SeriesSwitchesVisible and PlotModel.Series: 0 to
 * 5 hold the six per-item values, 6 the turntable, and 7 to 10 the four optional on/off channels.
 * Prism navigation calls OnNavigatedTo, which reads the file named in the parameters and hands it
 * to LoadScript, and ToggleSwitchChanged later applies the switches to the series.
 */
using System.Collections.ObjectModel;
using System.Linq;
using MotionHost.Script;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using Prism.Navigation.Regions;

namespace MotionHost.ViewModels.Tools;

using Script = MotionHost.Script.Script;

public class ScriptViewerViewModel : MotionHost.Core.ViewModelBase, IRegionAware
{
    private PlotModel _plotModel;
    IRegionNavigationJournal _journal;

    /// <summary>
    /// Looks up a localized string through the current platform's resource delegate; when that
    /// delegate is null or returns something that is not a string, the key itself comes back, so a
    /// missing resource shows as its key rather than failing.
    /// </summary>
    private static string L(string key)
        => CrossPlatform.CurrentPlatform.GetResource?.Invoke(key) as string ?? key;

    /// <summary>
    /// One flag per series telling the view whether that series' switch should be offered;
    /// LoadScript recomputes indexes 6 to 10 from the script's content, while 0 to 5 keep their
    /// initial true.
    /// </summary>
    public ObservableCollection<bool> SeriesSwitchesVisible { get; } = new ObservableCollection<bool>
    {
        true, true, true, true, true, true, true, true, true, true, true
    };

    /// <summary>
    /// One on/off state per series, read by index in ToggleSwitchChanged, so it needs at least as
    /// many entries as PlotModel.Series has, which is eleven.
    /// </summary>
    public ObservableCollection<bool> SeriesSwitches { get; } = new ObservableCollection<bool>
    {
        true, true, true, true, true, true, true, true, true, true, true
    };

    /// <summary>
    /// Labels for the first six series only; LoadScript overwrites all six in place according to
    /// the motion mode, so the collection keeps six entries and bound views see item replacements.
    /// </summary>
    public ObservableCollection<string> SeriesName { get; } = new ObservableCollection<string>
    {
        L("LangResPitch_Caps"), L("LangResRoll_Caps"), L("LangResYaw_Caps"), L("LangResSway_Caps"), L("LangResSurge_Caps"), L("LangResHeave_Caps")
    };
    
    public ScriptViewerViewModel()
    {
        // The model has to exist before the series are added, and the order of the Add calls below
        // fixes each series' index.
        PlotModel = SetupModel();

        PlotModel.Series.Add(new LineSeries
        {
            LineStyle = LineStyle.Solid,
            Color = OxyColors.Blue,
        });

        PlotModel.Series.Add(new LineSeries
        {
            LineStyle = LineStyle.Solid,
            Color = OxyColors.LightBlue,
        });

        PlotModel.Series.Add(new LineSeries
        {
            LineStyle = LineStyle.Solid,
            Color = OxyColors.Brown,
        });

        PlotModel.Series.Add(new LineSeries
        {
            LineStyle = LineStyle.Solid,
            Color = OxyColors.BurlyWood,
        });

        PlotModel.Series.Add(new LineSeries
        {
            LineStyle = LineStyle.Solid,
            Color = OxyColors.Coral,
        });

        PlotModel.Series.Add(new LineSeries
        {
            LineStyle = LineStyle.Solid,
            Color = OxyColors.DarkGreen,
        });

        PlotModel.Series.Add(new LineSeries
        {
            LineStyle = LineStyle.Solid,
            Color = OxyColors.Firebrick,
        });

        PlotModel.Series.Add(new LineSeries
        {
            LineStyle = LineStyle.Solid,
            Color = OxyColors.CadetBlue,
        });

        PlotModel.Series.Add(new LineSeries
        {
            LineStyle = LineStyle.Solid,
            Color = OxyColors.Indigo,
        });

        PlotModel.Series.Add(new LineSeries
        {
            LineStyle = LineStyle.Solid,
            Color = OxyColors.FloralWhite,
        });

        PlotModel.Series.Add(new LineSeries
        {
            LineStyle = LineStyle.Solid,
            Color = OxyColors.SandyBrown,
        });
    }

    public string Title
    {
        get => _title;
        set
        {
            // Ordinal comparison, so a title differing only in letter case still counts as a
            // change and raises the notification.
            if (string.Equals(_title, value, System.StringComparison.Ordinal))
            {
                return;
            }

            _title = value;
            OnPropertyChanged(nameof(Title));
        }
    }

    public PlotModel PlotModel
    {
        get => _plotModel;
        set
        {
            // Assigning the same model again raises no PropertyChanged.
            if (Equals(_plotModel, value))
            {
                return;
            }

            _plotModel = value;
            OnPropertyChanged(nameof(PlotModel));
        }
    }
    private string _title = @"";

    /// <summary>
    /// Builds the empty chart: a borderless plot area, a semi-transparent horizontal legend inside
    /// the top-left corner, a left value axis and a bottom axis for item position, both drawn in
    /// white; the caller adds the series.
    /// </summary>
    private static PlotModel SetupModel()           // 图表初始化
    {
        var plotModel = new PlotModel
        {
            PlotAreaBorderThickness = new OxyThickness(0, 0, 0, 0),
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
            LegendItemAlignment = HorizontalAlignment.Left,
            LegendSymbolPlacement = LegendSymbolPlacement.Left
        };
        plotModel.Legends.Add(legend);

        plotModel.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Left,
            AxislineStyle = LineStyle.Solid,
            AxislineColor = OxyColors.White,
            AxislineThickness = 1.0,
            TextColor = OxyColors.White,
            TicklineColor = OxyColors.White,
            MinorTicklineColor = OxyColors.White
        });

        plotModel.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Bottom,
            AxislineStyle = LineStyle.Solid,
            AxislineColor = OxyColors.White,
            AxislineThickness = 1.0,
            TextColor = OxyColors.White,
            TicklineColor = OxyColors.White,
            MinorTicklineColor = OxyColors.White
        });

        return plotModel;
    }
    public void ToggleSwitchChanged()
    {
        // Copies each switch onto the series with the same index; for example SeriesSwitches[6]
        // set to false hides the turntable curve.
        for (var i = 0; i < PlotModel.Series.Count; i++)
        {
            PlotModel.Series[i].IsVisible = SeriesSwitches[i];
        }
        // Passing false redraws without re-reading the point data, since only visibility changed.
        PlotModel.InvalidatePlot(false);
    }

    public void LoadScript(Script script)            // 图表加载绘图
    {
        // Pose scripts label the first six curves with the pose-axis resources; any other mode
        // labels them with the six stroke resources.
        if (script.MotionMode == MotionModes.Pose)
        {
            SeriesName[0] = L("LangResPitch_Caps");
            SeriesName[1] = L("LangResRoll_Caps");
            SeriesName[2] = L("LangResYaw_Caps");
            SeriesName[3] = L("LangResSway_Caps");
            SeriesName[4] = L("LangResSurge_Caps");
            SeriesName[5] = L("LangResHeave_Caps");
        }
        else
        {
            SeriesName[0] = L("LangResStroke1");
            SeriesName[1] = L("LangResStroke2");
            SeriesName[2] = L("LangResStroke3");
            SeriesName[3] = L("LangResStroke4");
            SeriesName[4] = L("LangResStroke5");
            SeriesName[5] = L("LangResStroke6");
        }

        // Channels 7 to 10 are offered only if at least one item carries a value for them, so an
        // empty script turns all four off.
        SeriesSwitchesVisible[6] = script.HasTurntableData;
        SeriesSwitchesVisible[7] = script.Items.Any(i => i.Y[0].HasValue);
        SeriesSwitchesVisible[8] = script.Items.Any(i => i.Y[1].HasValue);
        SeriesSwitchesVisible[9] = script.Items.Any(i => i.Y[2].HasValue);
        SeriesSwitchesVisible[10] = script.Items.Any(i => i.Y[3].HasValue);
        // Points from any earlier script are cleared first, so loading again replaces the curves
        // instead of appending to them.
        foreach (var series in PlotModel.Series.OfType<LineSeries>())
        {
            series.Points.Clear();
        }
        for (int i = 0; i < script.Items.Count; i++)
        {
            // Items sit 0.01 apart on the x axis: item 250 is plotted at x = 2.5.
            double x = i / 100.0;
            ScriptItem scriptItem = script.Items[i];

            // Points are appended to series that were cleared at the start of LoadScript.
            var dp0 = new DataPoint(x, scriptItem.Values[0]);
            ((LineSeries)PlotModel.Series[0]).Points.Add(dp0);
            var dp1 = new DataPoint(x, scriptItem.Values[1]);
            ((LineSeries)PlotModel.Series[1]).Points.Add(dp1);
            var dp2 = new DataPoint(x, scriptItem.Values[2]);
            ((LineSeries)PlotModel.Series[2]).Points.Add(dp2);
            var dp3 = new DataPoint(x, scriptItem.Values[3]);
            ((LineSeries)PlotModel.Series[3]).Points.Add(dp3);
            var dp4 = new DataPoint(x, scriptItem.Values[4]);
            ((LineSeries)PlotModel.Series[4]).Points.Add(dp4);
            var dp5 = new DataPoint(x, scriptItem.Values[5]);
            ((LineSeries)PlotModel.Series[5]).Points.Add(dp5);
            var dp6 = new DataPoint(x, scriptItem.Turntable);
            ((LineSeries)PlotModel.Series[6]).Points.Add(dp6);

            if (scriptItem.Y[0] != null)  // 第 8 条曲线，即第 0 个视频同步数据
            {
                bool y0 = (bool)scriptItem.Y[0]!;
                LineSeries lineSerie7 = (LineSeries)PlotModel.Series[7];
                // The first value just starts the line. Each later value first repeats the
                // previous level at the new x and then adds the new level there, drawing a step:
                // with true at item 0 and false at item 50 the points are (0,1), (0.5,1), (0.5,0),
                // so the level holds flat until the change and then drops vertically.
                if (lineSerie7.Points.Count == 0)
                {
                    DataPoint dp = new(x, (y0 ? 1 : 0));
                    lineSerie7.Points.Add(dp);
                }
                else
                {
                    DataPoint dp = new(x, lineSerie7.Points.Last().Y);      // 采用最新的视频同步数据，用于补全时间戳
                    lineSerie7.Points.Add(dp);
                    dp = new(x, (y0 ? 1 : 0));
                    lineSerie7.Points.Add(dp);
                }
            }

            // Same step construction as channel 0, taking Y[1] into series 8.
            if (scriptItem.Y[1] != null)  // 第 9 条曲线，即第 1 个视频同步数据
            {
                bool y1 = (bool)scriptItem.Y[1]!;
                LineSeries lineSerie8 = (LineSeries)PlotModel.Series[8];
                if (lineSerie8.Points.Count == 0)
                {
                    DataPoint dp = new(x, (y1 ? 1 : 0));
                    lineSerie8.Points.Add(dp);
                }
                else
                {
                    DataPoint dp = new(x, lineSerie8.Points.Last().Y);
                    lineSerie8.Points.Add(dp);
                    dp = new(x, (y1 ? 1 : 0));
                    lineSerie8.Points.Add(dp);
                }
            }

            // Same step construction, taking Y[2] into series 9.
            if (scriptItem.Y[2] != null)  // 第 10 条曲线，即第 2 个视频同步数据
            {
                bool y2 = (bool)scriptItem.Y[2]!;
                LineSeries lineSerie9 = (LineSeries)PlotModel.Series[9];
                if (lineSerie9.Points.Count == 0)
                {
                    DataPoint dp = new(x, (y2 ? 1 : 0));
                    lineSerie9.Points.Add(dp);
                }
                else
                {
                    DataPoint dp = new(x, lineSerie9.Points.Last().Y);
                    lineSerie9.Points.Add(dp);
                    dp = new(x, (y2 ? 1 : 0));
                    lineSerie9.Points.Add(dp);
                }
            }

            // Same step construction, taking Y[3] into series 10.
            if (scriptItem.Y[3] != null)  // 第 11 条曲线，即第 3 个视频同步数据
            {
                bool y3 = (bool)scriptItem.Y[3]!;
                LineSeries lineSerie10 = (LineSeries)PlotModel.Series[10];
                if (lineSerie10.Points.Count == 0)
                {
                    DataPoint dp = new(x, (y3 ? 1 : 0));
                    lineSerie10.Points.Add(dp);
                }
                else
                {
                    DataPoint dp = new(x, lineSerie10.Points.Last().Y);
                    lineSerie10.Points.Add(dp);
                    dp = new(x, (y3 ? 1 : 0));
                    lineSerie10.Points.Add(dp);
                }
            }
        }
        // Passing true makes OxyPlot re-read the point lists just rebuilt before redrawing.
        PlotModel.InvalidatePlot(true);
    }
    /// <summary>
    /// Returning true lets Prism reuse this existing instance for every navigation to the view, so
    /// each visit reloads into the same chart.
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext)
    {
        return true;
    }

    /// <summary>
    /// Runs on each navigation here; when the parameters carry a string named scriptFileName that
    /// file is read and plotted, otherwise the chart keeps whatever was last loaded.
    /// </summary>
    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        _journal = navigationContext.NavigationService.Journal;

        // Read script from navigation parameters and load into ScriptViewer
        if (navigationContext.Parameters["scriptFileName"] is string scriptFileName)
        {
            var script = ScriptReader.Read(scriptFileName);
            LoadScript(script);
        }
    }

    /// <summary>
    /// Nothing is released on leaving, so the plotted script stays for the next visit.
    /// </summary>
    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
    }
}
