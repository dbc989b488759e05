// Stands in for the Dirkster.AvalonDock package here; it is not that package. Written from how MotionHost uses it.
using System.Windows;
using AvalonDock.Layout;

namespace AvalonDock.Controls;

/// <summary>
/// The manager's item for one piece of content. It takes the manager's LayoutItemContainerStyle
/// and is its own DataContext, so the style binds Model.* (the content). Its Title and ContentId
/// go to the layout element; Collapsed or Hidden hides the element, Visible shows it; IsSelected
/// follows the tab that shows it.
/// </summary>
public abstract class LayoutItem : FrameworkElement
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(LayoutItem), new PropertyMetadata(null, (d, e) => ((LayoutItem)d).LayoutElement.Title = (string?)e.NewValue));

    public static readonly DependencyProperty ContentIdProperty = DependencyProperty.Register(
        nameof(ContentId), typeof(string), typeof(LayoutItem), new PropertyMetadata(null, (d, e) => ((LayoutItem)d).LayoutElement.ContentId = (string?)e.NewValue));

    public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register(
        nameof(IsSelected), typeof(bool), typeof(LayoutItem), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    private protected LayoutItem(LayoutContent layoutElement)
    {
        LayoutElement = layoutElement;
        Model = layoutElement.Content;
        SetCurrentValue(TitleProperty, layoutElement.Title);
        SetCurrentValue(ContentIdProperty, layoutElement.ContentId);
        DataContext = this;
    }

    public LayoutContent LayoutElement { get; }

    /// <summary>The content the item shows (the view model, for MVVM layouts).</summary>
    public object? Model { get; }

    public string? Title
    {
        get => (string?)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string? ContentId
    {
        get => (string?)GetValue(ContentIdProperty);
        set => SetValue(ContentIdProperty, value);
    }

    public bool IsSelected
    {
        get => (bool)GetValue(IsSelectedProperty);
        set => SetValue(IsSelectedProperty, value);
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == VisibilityProperty && LayoutElement is LayoutAnchorable anchorable)
            anchorable.IsHidden = (Visibility)e.NewValue != Visibility.Visible;
    }
}

/// <summary>The item of an anchorable.</summary>
public class LayoutAnchorableItem : LayoutItem
{
    internal LayoutAnchorableItem(LayoutAnchorable anchorable) : base(anchorable)
    {
    }
}
