// Stands in for the Dirkster.AvalonDock package here; it is not that package. Written from how MotionHost uses it.
using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using AvalonDock.Controls;
using AvalonDock.Layout;
using AvalonDock.Themes;

namespace AvalonDock;

/// <summary>
/// Holds a <see cref="LayoutRoot"/> and keeps it in step with <see cref="AnchorablesSource"/>:
/// each item of the source gets an anchorable with the item as content (placed by the
/// <see cref="LayoutUpdateStrategy"/> when there is one, else into the first anchorable pane),
/// and an item that leaves the source takes its anchorable with it. The plain view here shows
/// the anchorables that are not hidden as tabs of one tab control, in layout order; each tab's
/// header is its item's Title and its body the content shown through
/// <see cref="LayoutItemTemplate"/>.
/// </summary>
[ContentProperty(nameof(Layout))]
public class DockingManager : Control
{
    public static readonly DependencyProperty LayoutProperty = DependencyProperty.Register(
        nameof(Layout), typeof(LayoutRoot), typeof(DockingManager), new PropertyMetadata(null, (d, e) => ((DockingManager)d).OnLayoutChanged((LayoutRoot?)e.OldValue)));

    public static readonly DependencyProperty AnchorablesSourceProperty = DependencyProperty.Register(
        nameof(AnchorablesSource), typeof(IEnumerable), typeof(DockingManager), new PropertyMetadata(null, (d, e) => ((DockingManager)d).OnAnchorablesSourceChanged(e.OldValue as IEnumerable)));

    public static readonly DependencyProperty LayoutItemContainerStyleProperty = DependencyProperty.Register(
        nameof(LayoutItemContainerStyle), typeof(Style), typeof(DockingManager), new PropertyMetadata(null, OnItemStyleChanged));

    public static readonly DependencyProperty LayoutItemContainerStyleSelectorProperty = DependencyProperty.Register(
        nameof(LayoutItemContainerStyleSelector), typeof(StyleSelector), typeof(DockingManager), new PropertyMetadata(null, OnItemStyleChanged));

    public static readonly DependencyProperty LayoutItemTemplateProperty = DependencyProperty.Register(
        nameof(LayoutItemTemplate), typeof(DataTemplate), typeof(DockingManager), new PropertyMetadata(null, (d, _) => ((DockingManager)d).ScheduleRefresh()));

    public static readonly DependencyProperty LayoutUpdateStrategyProperty = DependencyProperty.Register(
        nameof(LayoutUpdateStrategy), typeof(ILayoutUpdateStrategy), typeof(DockingManager), new PropertyMetadata(null));

    public static readonly DependencyProperty ThemeProperty = DependencyProperty.Register(
        nameof(Theme), typeof(Theme), typeof(DockingManager), new PropertyMetadata(null));

    private readonly TabControl _tabs = new();
    private readonly Dictionary<LayoutAnchorable, (LayoutAnchorableItem Item, TabItem Tab)> _items = new();
    private bool _refreshPending;

    public DockingManager()
    {
        AddVisualChild(_tabs);
        AddLogicalChild(_tabs);
        SetCurrentValue(LayoutProperty, new LayoutRoot());
    }

    public LayoutRoot Layout
    {
        get => (LayoutRoot)GetValue(LayoutProperty);
        set => SetValue(LayoutProperty, value);
    }

    public IEnumerable? AnchorablesSource
    {
        get => (IEnumerable?)GetValue(AnchorablesSourceProperty);
        set => SetValue(AnchorablesSourceProperty, value);
    }

    public Style? LayoutItemContainerStyle
    {
        get => (Style?)GetValue(LayoutItemContainerStyleProperty);
        set => SetValue(LayoutItemContainerStyleProperty, value);
    }

    public StyleSelector? LayoutItemContainerStyleSelector
    {
        get => (StyleSelector?)GetValue(LayoutItemContainerStyleSelectorProperty);
        set => SetValue(LayoutItemContainerStyleSelectorProperty, value);
    }

    public DataTemplate? LayoutItemTemplate
    {
        get => (DataTemplate?)GetValue(LayoutItemTemplateProperty);
        set => SetValue(LayoutItemTemplateProperty, value);
    }

    public ILayoutUpdateStrategy? LayoutUpdateStrategy
    {
        get => (ILayoutUpdateStrategy?)GetValue(LayoutUpdateStrategyProperty);
        set => SetValue(LayoutUpdateStrategyProperty, value);
    }

    /// <summary>The look asked for; the plain view here keeps the system look.</summary>
    public Theme? Theme
    {
        get => (Theme?)GetValue(ThemeProperty);
        set => SetValue(ThemeProperty, value);
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index)
        => index == 0 ? _tabs : throw new ArgumentOutOfRangeException(nameof(index));

    protected override IEnumerator LogicalChildren => new object[] { _tabs }.GetEnumerator();

    protected override Size MeasureOverride(Size constraint)
    {
        _tabs.Measure(constraint);
        return _tabs.DesiredSize;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        _tabs.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }

    private void OnLayoutChanged(LayoutRoot? oldLayout)
    {
        if (oldLayout is not null)
            oldLayout.Updated -= OnLayoutUpdated;
        if (Layout is null)
        {
            SetCurrentValue(LayoutProperty, new LayoutRoot());
            return;
        }
        Layout.Updated += OnLayoutUpdated;
        SyncAnchorables();
        ScheduleRefresh();
    }

    private void OnAnchorablesSourceChanged(IEnumerable? oldSource)
    {
        if (oldSource is INotifyCollectionChanged oldObservable)
            oldObservable.CollectionChanged -= OnAnchorablesSourceCollectionChanged;
        if (AnchorablesSource is INotifyCollectionChanged observable)
            observable.CollectionChanged += OnAnchorablesSourceCollectionChanged;
        SyncAnchorables();
    }

    private void OnAnchorablesSourceCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => SyncAnchorables();

    private void OnLayoutUpdated(object? sender, EventArgs e) => ScheduleRefresh();

    // Items that left the source lose their anchorables; new items get one each, in source order.
    private void SyncAnchorables()
    {
        if (AnchorablesSource is null || Layout is null)
            return;
        List<object> source = AnchorablesSource.Cast<object>().ToList();
        List<LayoutAnchorable> anchorables = Layout.Descendents().OfType<LayoutAnchorable>().ToList();
        foreach (LayoutAnchorable anchorable in anchorables)
        {
            if (anchorable.Content is not null && !source.Contains(anchorable.Content))
                anchorable.Parent?.RemoveChild(anchorable);
        }
        foreach (object item in source)
        {
            if (!anchorables.Any(a => a.Parent is not null && Equals(a.Content, item)))
                InsertAnchorable(item);
        }
    }

    private void InsertAnchorable(object content)
    {
        LayoutRoot layout = Layout;
        var anchorable = new LayoutAnchorable { Content = content };
        LayoutAnchorablePane? pane = layout.Descendents().OfType<LayoutAnchorablePane>().FirstOrDefault();
        ILayoutContainer destination = (ILayoutContainer?)pane ?? layout.RootPanel;
        if (LayoutUpdateStrategy?.BeforeInsertAnchorable(layout, anchorable, destination) != true)
        {
            if (pane is null)
            {
                pane = new LayoutAnchorablePane();
                layout.RootPanel.Children.Add(pane);
            }
            pane.Children.Add(anchorable);
        }
        LayoutUpdateStrategy?.AfterInsertAnchorable(layout, anchorable);
    }

    private static void OnItemStyleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var manager = (DockingManager)d;
        foreach (var (item, _) in manager._items.Values)
            manager.ApplyItemStyle(item);
    }

    private void ApplyItemStyle(LayoutItem item)
        => item.Style = LayoutItemContainerStyleSelector?.SelectStyle(item.Model, item) ?? LayoutItemContainerStyle;

    // Changes come in bursts (a pane moves out of one group into another); the view follows once
    // they are done.
    private void ScheduleRefresh()
    {
        if (_refreshPending)
            return;
        _refreshPending = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(Refresh));
    }

    private void Refresh()
    {
        _refreshPending = false;
        // Only anchorables become tabs here: documents in the layout are never shown, and
        // anchorables inside floating windows join the same tab control in tree order, whereas the
        // real DockingManager shows documents in document panes and floating anchorables in
        // separate windows.
        List<LayoutAnchorable> anchorables = Layout.Descendents().OfType<LayoutAnchorable>().ToList();
        foreach (LayoutAnchorable gone in _items.Keys.Except(anchorables).ToList())
        {
            BindingOperations.ClearAllBindings(_items[gone].Tab);
            _items.Remove(gone);
        }

        foreach (LayoutAnchorable anchorable in anchorables)
        {
            if (!_items.TryGetValue(anchorable, out var entry))
            {
                bool wasHidden = anchorable.IsHidden;
                var item = new LayoutAnchorableItem(anchorable);
                ApplyItemStyle(item);
                // A hidden anchorable (for example one restored hidden) hides its item, which a
                // two-way Visibility binding in the item style hands on to the content.
                if (wasHidden)
                    item.SetCurrentValue(VisibilityProperty, Visibility.Collapsed);
                var tab = new TabItem();
                tab.SetBinding(HeaderedContentControl.HeaderProperty, new Binding(nameof(LayoutItem.Title)) { Source = item });
                tab.SetBinding(TabItem.IsSelectedProperty, new Binding(nameof(LayoutItem.IsSelected)) { Source = item, Mode = BindingMode.TwoWay });
                entry = (item, tab);
                _items.Add(anchorable, entry);
            }
            if (!ReferenceEquals(entry.Tab.Content, anchorable.Content))
                entry.Tab.Content = anchorable.Content;
            entry.Tab.ContentTemplate = LayoutItemTemplate;
        }

        List<TabItem> shown = anchorables.Where(a => !a.IsHidden).Select(a => _items[a].Tab).ToList();
        if (!shown.SequenceEqual(_tabs.Items.Cast<TabItem>()))
        {
            TabItem? selected = shown.LastOrDefault(t => t.IsSelected) ?? _tabs.SelectedItem as TabItem;
            _tabs.Items.Clear();
            foreach (TabItem tab in shown)
                _tabs.Items.Add(tab);
            if (selected is not null && shown.Contains(selected))
                _tabs.SelectedItem = selected;
        }
    }
}
