using System.Linq;
using System.Windows;
using AvalonDock.Layout;

namespace MotionHost.CustomLayout;

/// <summary>
/// Routes each pane by its ContentId to a named group at a fixed position in one of three columns. Groups and columns are created on demand with their dock sizes. A pane with no known group goes to the tools group.
/// </summary>
public class PaneLayoutUpdateStrategy : ILayoutUpdateStrategy
{
    /// <summary>
    /// Any ContentId missing from the map below, including a null one, lands in this group, so it
    /// must also appear in one of the columns or it can never be created.
    /// </summary>
    private const string FallbackPaneName = "ToolsPane";
    private static readonly Dictionary<string, string> PaneNameByContentId = new()
    {
        ["ScrollingStatus"] = "TopPane",
        ["ThreeDView"] = "MainPane",
        ["Joystick"] = "ToolsPane",
        ["RealtimePlotting"] = "ToolsPane",
        ["GameRealtimePlotting"] = "ToolsPane",
        ["Maintenance"] = "ToolsPane",
        ["P2P"] = "LeftPane",
        ["Sine"] = "LeftPane",
        ["ReversingSequence"] = "LeftPane",
        ["FilePlay"] = "LeftPane",
        ["GameData"] = "LeftPane",
        ["Gamepad"] = "LeftPane",
        ["SeaWave"] = "LeftPane",
        ["Jog"] = "LeftPane",
        ["SineActuator"] = "LeftPane",
        ["JogActuator"] = "LeftPane",
        ["StepSignal"] = "LeftPane",
        ["CommandButtons"] = "CommandsPane",
        ["Recording"] = "RecordingPane",
        ["DOFs"] = "RightPane",
        ["Actuators"] = "StrokePane",
        ["Turntable"] = "TurntablePane",
        ["ExternalIOStatus"] = "ExternalIOPane",
        ["Mtc"] = "MtcPane",
        ["Print"] = "PrintPane"
    };

    // The screen is three vertical columns, each an ordered list of group names
    // from top to bottom.
    private static readonly string[] LeftColumn = ["LeftPane", "CommandsPane", "RecordingPane"];
    private static readonly string[] MidColumn = ["TopPane", "MainPane", "ToolsPane"];
    private static readonly string[] RightColumn = ["RightPane", "StrokePane", "TurntablePane", "ExternalIOPane", "MtcPane", "PrintPane"];
    private static readonly string[][] Columns = [LeftColumn, MidColumn, RightColumn];
    /// <summary>
    /// Star heights are shares of the column's leftover space after pixel rows. In the middle
    /// column MainPane at 1 and ToolsPane at 0.916 split what remains after TopPane's 140 pixels
    /// roughly 52 to 48.
    /// </summary>
    private static readonly Dictionary<string, GridLength> PaneDockHeights = new()
    {
        ["LeftPane"] = new GridLength(3.649, GridUnitType.Star),
        ["CommandsPane"] = new GridLength(150, GridUnitType.Pixel),
        ["RecordingPane"] = new GridLength(0.479, GridUnitType.Star),
        ["TopPane"] = new GridLength(140, GridUnitType.Pixel),
        ["MainPane"] = new GridLength(1, GridUnitType.Star),
        ["ToolsPane"] = new GridLength(0.916, GridUnitType.Star),
        ["RightPane"] = new GridLength(0.785, GridUnitType.Star),
        ["StrokePane"] = new GridLength(1.424, GridUnitType.Star),
        ["TurntablePane"] = new GridLength(0.324, GridUnitType.Star),
        ["ExternalIOPane"] = new GridLength(0.442, GridUnitType.Star),
        ["MtcPane"] = new GridLength(0.352, GridUnitType.Star),
        ["PrintPane"] = new GridLength(3.184, GridUnitType.Star),
    };
    /// <summary>
    /// Only groups listed here get a dock width; the others keep the library default.
    /// </summary>
    private static readonly Dictionary<string, GridLength> PaneDockWidths = new()
    {
        ["LeftPane"] = new GridLength(650, GridUnitType.Pixel),
        ["RightPane"] = new GridLength(500, GridUnitType.Pixel),
    };

    // Column widths, keyed by the first group name of each column.
    private static readonly Dictionary<string, GridLength> ColumnDockWidths = new()
    {
        ["LeftPane"] = new GridLength(0.727, GridUnitType.Star),
        ["TopPane"] = new GridLength(1.686, GridUnitType.Star),
        ["RightPane"] = new GridLength(0.587, GridUnitType.Star),
    };

    public bool BeforeInsertAnchorable(LayoutRoot layout, LayoutAnchorable anchorableToShow, ILayoutContainer destinationContainer)
    {
        // The ContentId identifies the pane.
        if (anchorableToShow.Content is PaneViewModel paneVm)
        {
            // Copying the view model's id first means the lookup below sees it even when the
            // anchorable was created without one.
            anchorableToShow.ContentId = paneVm.ContentId;
        }

        var paneName = GetPaneName(anchorableToShow.ContentId);

        // Target the existing named group in the layout, if any.
        var targetPane = FindPane(layout, paneName);

        // Otherwise create a named group in the right column.
        // Columns are filled lazily, so a near-empty workspace only creates
        // the columns its panes actually end up in.
        targetPane ??= EnsureNamedPane(layout, paneName);

        // Null here means the name belongs to no column, which cannot happen while every mapped
        // name and the fallback are listed in Columns.
        if (targetPane is not null)
        {
            targetPane.Children.Add(anchorableToShow);
        }
        else
        {
            // The pane then joins whatever anchorable group comes first, ignoring its intended
            // group.
            var fallback = layout.Descendents().OfType<LayoutAnchorablePane>().FirstOrDefault();
            if (fallback is not null)
            {
                fallback.Children.Add(anchorableToShow);
            }
            else
            {
                // Reached only when the layout holds no anchorable group at all; the new group
                // keeps the intended name so later panes with the same name find it.
                layout.RootPanel.Children.Add(new LayoutAnchorablePane(anchorableToShow) { Name = paneName });
            }
        }

        // Returning true stops the library from placing the anchorable itself.
        return true; // handled
    }

    private static string GetPaneName(string? contentId)
    {
        return contentId is not null && PaneNameByContentId.TryGetValue(contentId, out var name)
            ? name
            : FallbackPaneName;
    }

    private static LayoutAnchorablePane? FindPane(LayoutRoot layout, string paneName)
    {
        return layout.Descendents().OfType<LayoutAnchorablePane>().FirstOrDefault(p => p.Name == paneName);
    }

    /// <summary>
    /// Gets a group by name, creating the whole column around it on demand: the root's horizontal group, the column itself, and the group, all at their ordered positions and with their dock sizes.
    /// </summary>
    private static LayoutAnchorablePane? EnsureNamedPane(LayoutRoot layout, string paneName)
    {
        // A group name must occur in only one column, since the first column containing it wins.
        var column = Columns.FirstOrDefault(c => c.Contains(paneName));
        if (column is null)
        {
            return null;
        }

        var columnPanel = EnsureColumn(layout, column);
        var newPane = MakePane(paneName);
        // Sibling groups that are not yet created are skipped when counting, so groups stay in
        // declared top-to-bottom order however late each appears.
        columnPanel.InsertChildAt(IndexInGroup(columnPanel, column, paneName), newPane);
        return newPane;
    }

    private static LayoutAnchorablePane MakePane(string name)
    {
        var pane = new LayoutAnchorablePane { Name = name };
        if (PaneDockHeights.TryGetValue(name, out var height))
        {
            pane.DockHeight = height;
        }
        if (PaneDockWidths.TryGetValue(name, out var width))
        {
            pane.DockWidth = width;
        }
        return pane;
    }

    /// <summary>
    /// The horizontal group the three columns go in. An existing one is reused;
    /// empty document panes are removed from it.
    /// </summary>
    private static LayoutPanel EnsureHorizontalGroup(LayoutRoot layout)
    {
        // The first horizontal panel anywhere in the tree is taken, not necessarily a direct child
        // of the root.
        var horizontalGroup = layout.Descendents().OfType<LayoutPanel>()
            .FirstOrDefault(p => p.Orientation == System.Windows.Controls.Orientation.Horizontal);
        if (horizontalGroup is null)
        {
            horizontalGroup = new LayoutPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            layout.RootPanel.Children.Add(horizontalGroup);
        }
        // Empty document panes would otherwise take up a slot beside the columns and shift their
        // positions.
        PruneEmptyDocumentPanes(horizontalGroup);
        return horizontalGroup;
    }

    /// <summary>
    /// Removes empty document panes and empty document pane groups from the horizontal group.
    /// </summary>
    private static void PruneEmptyDocumentPanes(LayoutPanel horizontalGroup)
    {
        // The copy lets children be removed while iterating.
        foreach (var child in horizontalGroup.Children.ToList())
        {
            var isEmptyDocumentPane = ((child as LayoutDocumentPane)?.ChildrenCount == 0)
                || ((child as LayoutDocumentPaneGroup)?.ChildrenCount == 0);
            if (isEmptyDocumentPane)
            {
                horizontalGroup.RemoveChild(child);
            }
        }
    }

    /// <summary>
    /// Gets a column by its pane names, creating it on demand next to the columns that already exist.
    /// </summary>
    private static LayoutPanel EnsureColumn(LayoutRoot layout, string[] column)
    {
        var columnPanel = FindColumn(layout, column);
        if (columnPanel is not null)
        {
            return columnPanel;
        }

        // A fresh column goes into the existing horizontal group (or a new one).
        // It lands next to the columns that already exist, so the columns always
        // keep their left-to-right order even though they're filled lazily.
        var horizontalGroup = EnsureHorizontalGroup(layout);

        var fresh = new LayoutPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
        // ColumnDockWidths needs an entry for the first name of every column, or this indexer
        // throws.
        fresh.DockWidth = ColumnDockWidths[column[0]];

        // Counting only earlier columns that already exist gives the insert index; with just the
        // right column present, the middle column goes in at 0.
        var position = 0;
        foreach (var other in Columns)
        {
            if (other == column)
            {
                break;
            }

            if (FindColumn(layout, other) is not null)
            {
                position++;
            }
        }

        // Clamping guards against an index past the end when the group holds fewer children than
        // counted.
        horizontalGroup.InsertChildAt(Math.Min(position, horizontalGroup.ChildrenCount), fresh);
        return fresh;
    }

    /// <summary>
    /// Finds a vertical panel holding at least one group whose name belongs to the given column.
    /// </summary>
    private static LayoutPanel? FindColumn(LayoutRoot layout, string[] column)
    {
        // A column is recognised by its groups, so a vertical panel whose groups were all closed
        // is no longer found and a new one gets created.
        return layout.Descendents().OfType<LayoutPanel>()
            .FirstOrDefault(p => p.Orientation == System.Windows.Controls.Orientation.Vertical
                                 && p.Children.OfType<LayoutAnchorablePane>().Any(c => c.Name is not null && column.Contains(c.Name)));
    }

    private static int IndexInGroup(LayoutPanel group, string[] order, string name)
    {
        var index = 0;
        foreach (var sibling in order)
        {
            if (sibling == name)
            {
                break;
            }
            if (group.Children.OfType<LayoutAnchorablePane>().Any(c => c.Name == sibling))
            {
                index++;
            }
        }
        // The clamp keeps the index valid if names repeat or the panel holds other children.
        return Math.Min(index, group.ChildrenCount);
    }

    public void AfterInsertAnchorable(LayoutRoot layout, LayoutAnchorable anchorableShown)
    {
    }

    /// <summary>
    /// False leaves document placement to the library's default.
    /// </summary>
    public bool BeforeInsertDocument(LayoutRoot layout, LayoutDocument anchorableToShow, ILayoutContainer destinationContainer)
    {
        // Documents keep the default placement.
        return false;
    }

    public void AfterInsertDocument(LayoutRoot layout, LayoutDocument anchorableShown) { }
}
