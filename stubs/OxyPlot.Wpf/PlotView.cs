// Stands in for the OxyPlot.Wpf package here; it is not that package. Written from how MotionHost uses it.
using System.Windows;
using System.Windows.Controls;

namespace OxyPlot.Wpf;

/// <summary>
/// The view of a <see cref="PlotModel"/>. It attaches itself to its model (a model belongs to
/// one view at a time, as OxyPlot.Core checks) and updates the model when the model or the code
/// invalidates the plot, on whatever thread asks. The plain renderer here draws nothing.
/// </summary>
public abstract class PlotViewBase : Control, IPlotView
{
    public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
        nameof(Model), typeof(PlotModel), typeof(PlotViewBase), new PropertyMetadata(null, OnModelChanged));

    private readonly PlotController _defaultController = new();

    // The model for calls from other threads, which cannot read the dependency property.
    private volatile PlotModel? _actualModel;

    public PlotModel? Model
    {
        get => (PlotModel?)GetValue(ModelProperty);
        set => SetValue(ModelProperty, value);
    }

    /// <summary>The model shown: <see cref="Model"/>.</summary>
    public PlotModel? ActualModel => _actualModel;

    Model? IView.ActualModel => _actualModel;

    public IController ActualController => _defaultController;

    public OxyRect ClientArea => new(0, 0, ActualWidth, ActualHeight);

    /// <summary>Updates the model (its axes and, with <paramref name="updateData"/>, its series data).</summary>
    public void InvalidatePlot(bool updateData = true)
    {
        PlotModel? model = _actualModel;
        if (model is null)
            return;
        lock (model.SyncRoot)
            ((IPlotModel)model).Update(updateData);
    }

    public void HideTracker()
    {
    }

    public void ShowTracker(TrackerHitResult trackerHitResult)
    {
    }

    public void HideZoomRectangle()
    {
    }

    public void ShowZoomRectangle(OxyRect rectangle)
    {
    }

    public void SetCursorType(CursorType cursorType)
    {
    }

    public void SetClipboardText(string text) => Clipboard.SetText(text);

    private static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var view = (PlotViewBase)d;
        if (e.OldValue is IPlotModel oldModel)
            oldModel.AttachPlotView(null);
        view._actualModel = null;
        if (e.NewValue is PlotModel newModel)
        {
            ((IPlotModel)newModel).AttachPlotView(view);
            view._actualModel = newModel;
            view.InvalidatePlot();
        }
    }
}

/// <summary>The plot control of the XAML files.</summary>
public class PlotView : PlotViewBase
{
}
