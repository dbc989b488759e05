// Stands in for the Dirkster.AvalonDock package here; it is not that package. Written from how MotionHost uses it.
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;

namespace AvalonDock.Layout.Serialization;

/// <summary>What a layout being restored asks of the application: the content for a saved id.</summary>
public class LayoutSerializationCallbackEventArgs : CancelEventArgs
{
    public LayoutSerializationCallbackEventArgs(LayoutContent model) => Model = model;

    /// <summary>The restored element; its ContentId names the content it held.</summary>
    public LayoutContent Model { get; }

    /// <summary>The content to put back; set it, or set Cancel to drop the element.</summary>
    public object? Content { get; set; }
}

/// <summary>
/// Saves a manager's layout to XML and restores it. The file holds the tree: a LayoutRoot
/// element with a RootPanel element (a LayoutPanel) and an optional FloatingWindows element;
/// below them LayoutPanel, LayoutAnchorablePane, LayoutDocumentPaneGroup, LayoutDocumentPane,
/// LayoutAnchorableFloatingWindow, LayoutAnchorable and LayoutDocument elements, with the
/// attributes Orientation, Name, DockWidth and DockHeight (grid lengths such as "650" or
/// "0.727*"), ContentId, Title and IsHidden. Contents are not saved: on restore each
/// LayoutAnchorable and LayoutDocument raises <see cref="LayoutSerializationCallback"/> to get its
/// content back by its ContentId.
/// </summary>
public class XmlLayoutSerializer
{
    private static readonly GridLengthConverter GridLengths = new();

    public XmlLayoutSerializer(DockingManager manager)
        => Manager = manager ?? throw new ArgumentNullException(nameof(manager));

    public DockingManager Manager { get; }

    public event EventHandler<LayoutSerializationCallbackEventArgs>? LayoutSerializationCallback;

    public void Serialize(string filepath)
    {
        LayoutRoot layout = Manager.Layout;
        var root = new XElement(nameof(LayoutRoot), Write(layout.RootPanel, "RootPanel"));
        if (layout.FloatingWindows.Count > 0)
            root.Add(new XElement(nameof(LayoutRoot.FloatingWindows), layout.FloatingWindows.Select(w => Write(w))));
        new XDocument(root).Save(filepath);
    }

    /// <summary>
    /// Reads a layout and makes it the manager's. A file that is not such a layout throws
    /// (InvalidDataException or XmlException) and leaves the manager's layout as it was.
    /// </summary>
    public void Deserialize(Stream stream)
    {
        XElement rootElement = XDocument.Load(stream).Root ?? throw new InvalidDataException("The layout file is empty.");
        if (rootElement.Name.LocalName != nameof(LayoutRoot))
            throw new InvalidDataException($"A layout starts with {nameof(LayoutRoot)}, not {rootElement.Name.LocalName}.");

        var layout = new LayoutRoot();
        foreach (XElement child in rootElement.Elements())
        {
            switch (child.Name.LocalName)
            {
                case "RootPanel":
                    layout.RootPanel = (LayoutPanel)Read(child, nameof(LayoutPanel));
                    break;
                case nameof(LayoutRoot.FloatingWindows):
                    foreach (XElement window in child.Elements())
                        layout.FloatingWindows.Add((LayoutFloatingWindow)Read(window));
                    break;
                default:
                    throw new InvalidDataException($"A layout root holds no {child.Name.LocalName}.");
            }
        }

        foreach (LayoutContent content in layout.Descendents().OfType<LayoutContent>().ToList())
        {
            var args = new LayoutSerializationCallbackEventArgs(content);
            LayoutSerializationCallback?.Invoke(this, args);
            if (args.Cancel)
                content.Parent?.RemoveChild(content);
            else
                content.Content = args.Content;
        }

        Manager.Layout = layout;
    }

    private static XElement Write(LayoutElement element, string? name = null)
    {
        var xml = new XElement(name ?? element.GetType().Name);
        switch (element)
        {
            case LayoutPanel panel:
                xml.SetAttributeValue(nameof(panel.Orientation), panel.Orientation);
                break;
            case LayoutDocumentPaneGroup group:
                xml.SetAttributeValue(nameof(group.Orientation), group.Orientation);
                break;
            case LayoutAnchorablePane pane:
                xml.SetAttributeValue(nameof(pane.Name), pane.Name);
                break;
            case LayoutContent content:
                xml.SetAttributeValue(nameof(content.ContentId), content.ContentId);
                xml.SetAttributeValue(nameof(content.Title), content.Title);
                if (content is LayoutAnchorable { IsHidden: true })
                    xml.SetAttributeValue(nameof(LayoutAnchorable.IsHidden), true);
                break;
        }

        if (element is ILayoutPositionable sized)
        {
            xml.SetAttributeValue(nameof(sized.DockWidth), GridLengths.ConvertToInvariantString(sized.DockWidth));
            xml.SetAttributeValue(nameof(sized.DockHeight), GridLengths.ConvertToInvariantString(sized.DockHeight));
        }

        if (element is ILayoutContainer container)
            xml.Add(container.Children.Select(c => Write(c)));
        return xml;
    }

    // The element named by its tag, or by typeName for the RootPanel tag.
    private static LayoutElement Read(XElement xml, string? typeName = null)
    {
        LayoutElement element = (typeName ?? xml.Name.LocalName) switch
        {
            nameof(LayoutPanel) => new LayoutPanel(),
            nameof(LayoutAnchorablePane) => new LayoutAnchorablePane(),
            nameof(LayoutDocumentPaneGroup) => new LayoutDocumentPaneGroup(),
            nameof(LayoutDocumentPane) => new LayoutDocumentPane(),
            nameof(LayoutAnchorableFloatingWindow) => new LayoutAnchorableFloatingWindow(),
            nameof(LayoutAnchorable) => new LayoutAnchorable(),
            nameof(LayoutDocument) => new LayoutDocument(),
            _ => throw new InvalidDataException($"{xml.Name.LocalName} is no layout element."),
        };

        if (element is ILayoutPositionable sized)
        {
            sized.DockWidth = ReadLength(xml, nameof(sized.DockWidth));
            sized.DockHeight = ReadLength(xml, nameof(sized.DockHeight));
        }

        switch (element)
        {
            case LayoutPanel panel:
                panel.Orientation = ReadOrientation(xml);
                AddChildren<ILayoutPanelElement>(panel, xml);
                break;
            case LayoutDocumentPaneGroup group:
                group.Orientation = ReadOrientation(xml);
                AddChildren<LayoutDocumentPane>(group, xml);
                break;
            case LayoutAnchorablePane pane:
                pane.Name = (string?)xml.Attribute(nameof(pane.Name));
                AddChildren<LayoutAnchorable>(pane, xml);
                break;
            case LayoutDocumentPane documentPane:
                AddChildren<LayoutContent>(documentPane, xml);
                break;
            case LayoutFloatingWindow window:
                AddChildren<LayoutAnchorablePane>(window, xml);
                break;
            case LayoutContent content:
                content.ContentId = (string?)xml.Attribute(nameof(content.ContentId));
                content.Title = (string?)xml.Attribute(nameof(content.Title));
                if (content is LayoutAnchorable anchorable)
                    anchorable.IsHidden = (bool?)xml.Attribute(nameof(LayoutAnchorable.IsHidden)) ?? false;
                break;
        }
        return element;
    }

    private static void AddChildren<T>(LayoutGroup<T> group, XElement xml) where T : class
    {
        foreach (XElement child in xml.Elements())
        {
            if (Read(child) is not T item)
                throw new InvalidDataException($"{xml.Name.LocalName} cannot hold {child.Name.LocalName}.");
            group.Children.Add(item);
        }
    }

    private static Orientation ReadOrientation(XElement xml)
        => Enum.TryParse((string?)xml.Attribute("Orientation"), out Orientation orientation) ? orientation : Orientation.Horizontal;

    private static GridLength ReadLength(XElement xml, string name)
        => xml.Attribute(name) is { } attribute
            ? (GridLength)GridLengths.ConvertFromInvariantString(attribute.Value)!
            : new GridLength(1, GridUnitType.Star);
}
