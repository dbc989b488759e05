// Stands in for the Dirkster.AvalonDock package here; it is not that package. Written from how MotionHost uses it.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace AvalonDock.Layout;

/// <summary>A node of the layout tree.</summary>
public abstract class LayoutElement
{
    /// <summary>The container holding this element; null while it is in none.</summary>
    public ILayoutContainer? Parent { get; internal set; }

    /// <summary>The root of the tree this element is in; null while it is in none.</summary>
    public LayoutRoot? Root
    {
        get
        {
            LayoutElement? element = this;
            while (element.Parent is LayoutElement parent)
                element = parent;
            return element as LayoutRoot;
        }
    }

    /// <summary>The nearest container above this element that is a <typeparamref name="T"/>.</summary>
    public T? FindParent<T>() where T : class
    {
        for (ILayoutContainer? container = Parent; container is not null; container = (container as LayoutElement)?.Parent)
        {
            if (container is T match)
                return match;
        }
        return null;
    }

    // Tells the root (and so the manager showing it) that the tree or a shown value changed.
    internal void OnTreeChanged() => Root?.RaiseUpdated();
}

/// <summary>An element that holds others.</summary>
public interface ILayoutContainer
{
    IEnumerable<LayoutElement> Children { get; }

    int ChildrenCount { get; }

    void RemoveChild(LayoutElement element);
}

/// <summary>An element that may sit in a <see cref="LayoutPanel"/>.</summary>
public interface ILayoutPanelElement
{
}

/// <summary>
/// The children of a container: adding an element moves it out of the container it was in and
/// makes this container its parent.
/// </summary>
public sealed class LayoutElementCollection<T> : ObservableCollection<T> where T : class
{
    private readonly LayoutElement _owner;

    internal LayoutElementCollection(LayoutElement owner) => _owner = owner;

    protected override void InsertItem(int index, T item)
    {
        var element = AsElement(item);
        if (element.Parent is { } previous && !ReferenceEquals(previous, _owner))
            previous.RemoveChild(element);
        else if (ReferenceEquals(element.Parent, _owner) && Contains(item))
            Remove(item);
        index = Math.Min(index, Count);
        element.Parent = (ILayoutContainer)_owner;
        base.InsertItem(index, item);
        _owner.OnTreeChanged();
    }

    protected override void RemoveItem(int index)
    {
        AsElement(this[index]).Parent = null;
        base.RemoveItem(index);
        _owner.OnTreeChanged();
    }

    protected override void SetItem(int index, T item)
    {
        RemoveItem(index);
        InsertItem(index, item);
    }

    protected override void ClearItems()
    {
        foreach (var item in this)
            AsElement(item).Parent = null;
        base.ClearItems();
        _owner.OnTreeChanged();
    }

    private static LayoutElement AsElement(T item)
        => item as LayoutElement ?? throw new ArgumentException($"{item?.GetType()} is not a layout element.", nameof(item));
}

/// <summary>A container whose children are kept in order.</summary>
[ContentProperty(nameof(Children))]
public abstract class LayoutGroup<T> : LayoutElement, ILayoutContainer where T : class
{
    protected LayoutGroup() => Children = new LayoutElementCollection<T>(this);

    public LayoutElementCollection<T> Children { get; }

    IEnumerable<LayoutElement> ILayoutContainer.Children => Children.Cast<LayoutElement>();

    public int ChildrenCount => Children.Count;

    /// <summary>Inserts <paramref name="element"/> at <paramref name="index"/> (moving it from where it was).</summary>
    public void InsertChildAt(int index, T element) => Children.Insert(index, element);

    public void RemoveChild(T element) => Children.Remove(element);

    void ILayoutContainer.RemoveChild(LayoutElement element)
    {
        if (element is T child)
            Children.Remove(child);
    }
}

// Elements with a size in the panel they sit in.
internal interface ILayoutPositionable
{
    GridLength DockWidth { get; set; }

    GridLength DockHeight { get; set; }
}

/// <summary>A group with a size in the panel it sits in (star or pixel lengths).</summary>
public abstract class LayoutPositionableGroup<T> : LayoutGroup<T>, ILayoutPositionable where T : class
{
    public GridLength DockWidth { get; set; } = new(1, GridUnitType.Star);

    public GridLength DockHeight { get; set; } = new(1, GridUnitType.Star);
}

/// <summary>Panels and panes side by side (horizontal) or stacked (vertical).</summary>
public class LayoutPanel : LayoutPositionableGroup<ILayoutPanelElement>, ILayoutPanelElement
{
    public Orientation Orientation { get; set; }
}

/// <summary>A group of anchorables shown as tabs; its name lets a layout strategy find it again.</summary>
public class LayoutAnchorablePane : LayoutPositionableGroup<LayoutAnchorable>, ILayoutPanelElement
{
    public LayoutAnchorablePane()
    {
    }

    public LayoutAnchorablePane(LayoutAnchorable anchorable) => Children.Add(anchorable);

    public string? Name { get; set; }
}

/// <summary>A group of documents.</summary>
public class LayoutDocumentPane : LayoutPositionableGroup<LayoutContent>, ILayoutPanelElement
{
}

/// <summary>Document panes side by side.</summary>
public class LayoutDocumentPaneGroup : LayoutPositionableGroup<LayoutDocumentPane>, ILayoutPanelElement
{
    public Orientation Orientation { get; set; }
}

/// <summary>A floating window; its panes stay in the layout tree under the root.</summary>
public abstract class LayoutFloatingWindow : LayoutGroup<LayoutAnchorablePane>
{
}

/// <summary>A floating window of anchorables.</summary>
public class LayoutAnchorableFloatingWindow : LayoutFloatingWindow
{
}

/// <summary>
/// The top of the layout tree: the root panel and the floating windows.
/// <see cref="Updated"/> is raised after any change below it.
/// </summary>
[ContentProperty(nameof(RootPanel))]
public class LayoutRoot : LayoutElement, ILayoutContainer
{
    private LayoutPanel _rootPanel;

    public LayoutRoot()
    {
        FloatingWindows = new LayoutElementCollection<LayoutFloatingWindow>(this);
        _rootPanel = new LayoutPanel { Orientation = Orientation.Horizontal, Parent = this };
    }

    public event EventHandler? Updated;

    public LayoutPanel RootPanel
    {
        get => _rootPanel;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            if (ReferenceEquals(_rootPanel, value))
                return;
            _rootPanel.Parent = null;
            value.Parent?.RemoveChild(value);
            _rootPanel = value;
            value.Parent = this;
            RaiseUpdated();
        }
    }

    public LayoutElementCollection<LayoutFloatingWindow> FloatingWindows { get; }

    IEnumerable<LayoutElement> ILayoutContainer.Children => new LayoutElement[] { RootPanel }.Concat(FloatingWindows);

    int ILayoutContainer.ChildrenCount => 1 + FloatingWindows.Count;

    void ILayoutContainer.RemoveChild(LayoutElement element)
    {
        if (element is LayoutFloatingWindow window)
            FloatingWindows.Remove(window);
    }

    /// <summary>Every element below the root, depth first, in order.</summary>
    public IEnumerable<LayoutElement> Descendents()
    {
        var stack = new Stack<IEnumerator<LayoutElement>>();
        stack.Push(((ILayoutContainer)this).Children.ToList().GetEnumerator());
        while (stack.Count > 0)
        {
            if (!stack.Peek().MoveNext())
            {
                stack.Pop();
                continue;
            }
            LayoutElement element = stack.Peek().Current;
            yield return element;
            if (element is ILayoutContainer container)
                stack.Push(container.Children.ToList().GetEnumerator());
        }
    }

    internal void RaiseUpdated() => Updated?.Invoke(this, EventArgs.Empty);
}

/// <summary>Something shown in a pane: its content (a view model or a view), title and id.</summary>
public abstract class LayoutContent : LayoutElement
{
    public string? Title
    {
        get;
        set
        {
            if (field == value)
                return;
            field = value;
            OnTreeChanged();
        }
    }

    /// <summary>The id a saved layout knows the content by.</summary>
    public string? ContentId { get; set; }

    public object? Content
    {
        get;
        set
        {
            if (ReferenceEquals(field, value))
                return;
            field = value;
            OnTreeChanged();
        }
    }
}

/// <summary>A tool pane's content. Hidden ones stay in the tree but are not shown.</summary>
public class LayoutAnchorable : LayoutContent
{
    public bool IsHidden
    {
        get;
        internal set
        {
            if (field == value)
                return;
            field = value;
            OnTreeChanged();
        }
    }

    /// <summary>Moves the anchorable into a new floating window; one already floating stays put.</summary>
    public void Float()
    {
        LayoutRoot root = Root ?? throw new InvalidOperationException("Only an anchorable in a layout can float.");
        if (FindParent<LayoutFloatingWindow>() is not null)
            return;
        var window = new LayoutAnchorableFloatingWindow();
        window.Children.Add(new LayoutAnchorablePane(this));
        root.FloatingWindows.Add(window);
    }
}

/// <summary>A document's content.</summary>
public class LayoutDocument : LayoutContent
{
}
