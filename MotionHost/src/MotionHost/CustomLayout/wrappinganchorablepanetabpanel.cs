using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using AvalonDock.Controls;

namespace MotionHost.CustomLayout;

public sealed class WrappingAnchorablePaneTabPanel : AnchorablePaneTabPanel
{
    // MaxRows: the most tab rows the panel wraps into. Tabs that do not fit
    // into the earlier rows all go into the last row, which is then
    // compressed so that its tabs share the available width equally.
    public int MaxRows
    {
        get => (int)GetValue(MaxRowsProperty);
        set => SetValue(MaxRowsProperty, value);
    }

    /// <summary>
    /// The validation callback rejects values below 1, so there is always at least one row.
    /// </summary>
    public static readonly DependencyProperty MaxRowsProperty = DependencyProperty.Register(
        nameof(MaxRows), typeof(int), typeof(WrappingAnchorablePaneTabPanel),
        new FrameworkPropertyMetadata(3, FrameworkPropertyMetadataOptions.AffectsMeasure),
        value => value is >= 1);

    // Natural layout width of each visible child, measured at the beginning of the measure pass.
    private readonly Dictionary<UIElement, Size> _naturalSizes = new();

    protected override Size MeasureOverride(Size availableSize)
    {
        // Sizes from an earlier pass are dropped so removed or collapsed tabs leave no stale
        // entries.
        _naturalSizes.Clear();

        // Measure all children with unbounded width to obtain natural width.
        var visible = new List<UIElement>();
        foreach (UIElement child in InternalChildren)
        {
            if (child.Visibility == Visibility.Collapsed)
            {
                // Collapsed tabs should not affect layout; measure it at zero size.
                child.Measure(new Size(0, 0));
                continue;
            }

            // Infinite width yields the unwrapped width that row building compares against the
            // limit.
            child.Measure(new Size(double.PositiveInfinity, availableSize.Height));
            _naturalSizes[child] = child.DesiredSize;
            visible.Add(child);
        }

        if (visible.Count == 0)
        {
            return new Size(0, 0);
        }

        var rows = BuildRows(availableSize.Width, visible);

        // Re-measure all items in compressed rows, with their new width.
        var index = 0;
        foreach (var row in rows)
        {
            if (row.IsCompressed)
            {
                // Each compressed tab gets an equal share; with 600 available and 4 tabs, each is
                // 150 wide.
                var slotWidth = availableSize.Width / row.Count;
                for (var i = 0; i < row.Count; i++)
                {
                    visible[index + i].Measure(new Size(slotWidth, availableSize.Height));
                }
            }
            // The index walks visible in step with the rows, which depends on BuildRows keeping
            // child order.
            index += row.Count;
        }

        // The panel's desired size needs to be at least as high as the height of all rows
        // and as wide as the widest row, otherwise there may be clipping of the tab items.
        double maxRowWidth = 0, totalHeight = 0;
        foreach (var row in rows)
        {
            maxRowWidth = Math.Max(maxRowWidth, row.Width);
            totalHeight += row.Height;
        }

        // The desired width can at most be the available width; when the available width
        // is unbounded, it is the width of the widest row.
        return new Size(IsUnbounded(availableSize.Width) ? maxRowWidth : Math.Min(maxRowWidth, availableSize.Width), totalHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var visible = new List<UIElement>();
        foreach (UIElement child in InternalChildren)
        {
            if (child.Visibility == Visibility.Collapsed)
            {
                child.Arrange(new Rect());
                continue;
            }

            visible.Add(child);
        }

        if (visible.Count == 0)
        {
            return finalSize;
        }

        // Rows are rebuilt from the natural sizes kept during measure, so measure and arrange wrap
        // the same way as long as the widths agree.
        var rows = BuildRows(finalSize.Width, visible);

        // Arrange tabs in greedy rows: each row as high as its tallest tab, each tab
        // in the row the greedy algorithm assigned it to.
        double y = 0;
        var index = 0;

        foreach (var row in rows)
        {
            // In a compressed row, all tabs get an equal share of the width.
            var slotWidth = row.IsCompressed ? finalSize.Width / row.Count : 0;

            double x = 0;
            for (var i = 0; i < row.Count; i++, index++)
            {
                var child = visible[index];
                var width = row.IsCompressed
                    ? slotWidth
                    : Math.Min(NaturalSize(child).Width, finalSize.Width);

                child.Arrange(new Rect(x, y, width, row.Height));
                x += width;
            }

            y += row.Height;
        }

        return finalSize;
    }

    /// <summary>
    /// Tabs keep their order; the last allowed row takes every remaining tab and is marked
    /// compressed instead of wrapping again.
    /// </summary>
    private List<Row> BuildRows(double maxWidth, List<UIElement> visible)
    {
        var rows = new List<Row>();

        // No wrapping for unbounded width, i.e. just one row with all items.
        if (IsUnbounded(maxWidth))
        {
            var row = new Row();
            foreach (var child in visible)
            {
                row.Add(NaturalSize(child));
            }
            rows.Add(row);
            return rows;
        }

        // Greedy assignment of tabs to rows based on their natural width and the available maximum width.
        var current = new Row();
        foreach (var child in visible)
        {
            var natural = NaturalSize(child);
            // The first tab always goes in, so an oversized tab still gets a row of its own.
            if (current.Count > 0 && current.Width + natural.Width > maxWidth)
            {
                // With MaxRows 3, once two rows are closed the current row is the last and absorbs
                // all further tabs.
                if (rows.Count + 1 >= MaxRows)
                {
                    current.IsCompressed = true;
                }
                else
                {
                    rows.Add(current);
                    current = new Row();
                }
            }

            current.Add(natural);
        }
        rows.Add(current);

        return rows;
    }

    private Size NaturalSize(UIElement child)
    {
        // A child missing from the dictionary falls back to its current desired size.
        return _naturalSizes.TryGetValue(child, out var natural) ? natural : child.DesiredSize;
    }

    private static bool IsUnbounded(double width)
    {
        // NaN is treated as unbounded, like infinity, so no wrapping happens then.
        return double.IsInfinity(width) || double.IsNaN(width);
    }

    // A sequence of tabs filling one row.
    private sealed class Row
    {
        /// <summary>
        /// Width is the plain sum of natural widths even after compression, so it can exceed the
        /// panel.
        /// </summary>
        public int Count { get; private set; }
        // Accumulated natural width of all tabs in the row.
        public double Width { get; private set; }

        // Row height: the tallest tab in the row.
        public double Height { get; private set; }

        /// <summary>
        /// Whether the tabs in this row don't fit at their natural widths and are divided into equal widths.
        /// </summary>
        public bool IsCompressed { get; set; }

        public void Add(Size size)
        {
            Count++;
            Width += size.Width;
            Height = Math.Max(Height, size.Height);
        }
    }
}
