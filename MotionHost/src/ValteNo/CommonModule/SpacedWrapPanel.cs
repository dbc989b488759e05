/*
 * Lays children out in rows like a wrap panel, adding HorizontalSpacing between items in a row and
 * VerticalSpacing between rows. MeasureOverride and ArrangeOverride apply the same wrapping rule
 * to the same sizes, use ItemWidth and ItemHeight when they are set, and skip collapsed children,
 * so Arrange splits rows where Measure counted them. ArrangeLine then places one row at a given y.
 * A change to either spacing property triggers a new measure.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ValteNo.CommonModule;

public class SpacedWrapPanel : WrapPanel
{
    /// <summary>
    /// 水平距离
    /// </summary>
    public static readonly DependencyProperty HorizontalSpacingProperty =
        DependencyProperty.Register("HorizontalSpacing", typeof(double), typeof(SpacedWrapPanel), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>
    /// 垂直间距
    /// </summary>
    public static readonly DependencyProperty VerticalSpacingProperty =
        DependencyProperty.Register("VerticalSpacing", typeof(double), typeof(SpacedWrapPanel), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public double HorizontalSpacing
    {
        get => (double)GetValue(HorizontalSpacingProperty);
        set => SetValue(HorizontalSpacingProperty, value);
    }

    public double VerticalSpacing
    {
        get => (double)GetValue(VerticalSpacingProperty);
        set => SetValue(VerticalSpacingProperty, value);
    }

    /// <summary>
    /// 测量所有子项所需的大小，不会进行实际布局。
    //  计算每个子项的大小
    //  按照 WrapPanel 的逻辑计算行列
    //  返回这个 WrapPanel 需要多大的空间
    /// </summary>
    /// <param name="constraint">约束区域</param>
    /// <returns></returns>
    protected override Size MeasureOverride(Size constraint)
    {
        if (Children.Count == 0)
        {
            return new Size(0, 0);
        }

        double lineWidth = 0;
        double lineHeight = 0;
        double totalWidth = 0;
        double totalHeight = 0;
        bool isFirstInLine = true;

        foreach (UIElement child in Children)
        {
            // Collapsed children take no space and add no spacing, while Hidden ones still occupy
            // their slot.
            if (child.Visibility == Visibility.Collapsed) continue;

            // 测量子元素
            child.Measure(constraint);

            // 计算子元素的实际尺寸（考虑 ItemWidth/ItemHeight 设置）
            double childWidth = double.IsNaN(ItemWidth) ? child.DesiredSize.Width : ItemWidth;
            // Each child is measured against the whole constraint. A non-NaN ItemWidth or
            // ItemHeight replaces its desired size for wrapping and for row height.
            double childHeight = double.IsNaN(ItemHeight) ? child.DesiredSize.Height : ItemHeight;

            // 检查是否需要换行
            if (!isFirstInLine && lineWidth + childWidth + HorizontalSpacing > constraint.Width)
            {
                // 换行
                totalWidth = Math.Max(totalWidth, lineWidth);
                // Reached when the child plus one spacing would overflow the width. The finished
                // row adds its height plus VerticalSpacing, so spacing only separates rows.
                // Example: with width 100, spacing 10 and widths 40, 40, 40, the first two fill 40
                // + 10 + 40 = 90, and the third (90 + 10 + 40 = 140) wraps. An infinite width
                // never wraps.
                totalHeight += lineHeight + VerticalSpacing;

                // 重置行状态
                lineWidth = 0;
                lineHeight = 0;
                isFirstInLine = true;
            }

            // 添加到行中
            if (isFirstInLine)
            {
                // The first child in a row adds no leading spacing, so a row of n children carries
                // n - 1 spacings. Because it is placed unconditionally, a child wider than the
                // panel sits alone on its row.
                lineWidth += childWidth;
                isFirstInLine = false;
            }
            else
            {
                lineWidth += childWidth + HorizontalSpacing;
            }

            // 更新行高
            lineHeight = Math.Max(lineHeight, childHeight);
        }

        // 处理最后一行
        totalWidth = Math.Max(totalWidth, lineWidth);
        // The last row adds its height with no trailing spacing: rows of height 30 and 20 with
        // spacing 5 give 55.
        totalHeight += lineHeight;

        return new Size(totalWidth, totalHeight);
    }
    /// <summary>
    /// 实际布局所有子项
    // 计算每个子项的最终位置和大小
// 应用用户设置的 HorizontalSpacing 和 VerticalSpacing
// 实际移动和调整子元素
    /// </summary>
    /// <param name="finalSize"></param>
    /// <returns></returns>
    protected override Size ArrangeOverride(Size finalSize)
    {
        if (Children.Count == 0)
        {
            return finalSize;
        }

        double lineWidth = 0;
        double lineHeight = 0;
        double y = 0;
        // Children are held here until their row is complete, because a row is placed only once
        // the next child wraps or the loop ends.
        var lineChildren = new List<UIElement>();
        bool isFirstInLine = true;

        foreach (UIElement child in Children)
        {
            if (child.Visibility == Visibility.Collapsed) continue;

            // 计算子元素的实际尺寸
            double childWidth = double.IsNaN(ItemWidth) ? child.DesiredSize.Width : ItemWidth;
            // Uses the DesiredSize left by MeasureOverride, so rows break where they were measured
            // when finalSize has the measured width.
            double childHeight = double.IsNaN(ItemHeight) ? child.DesiredSize.Height : ItemHeight;

            // 检查是否需要换行
            if (!isFirstInLine && lineWidth + childWidth + HorizontalSpacing > finalSize.Width)
            {
                // 布局当前行
                ArrangeLine(lineChildren, lineHeight, y);

                // 换行
                y += lineHeight + VerticalSpacing;
                // Row state resets after the finished row was placed and y moved down by its
                // height plus VerticalSpacing. The list is cleared only after ArrangeLine has read
                // it.
                lineWidth = 0;
                lineHeight = 0;
                lineChildren.Clear();
                isFirstInLine = true;
            }

            // 添加到行中
            if (isFirstInLine)
            {
                lineWidth += childWidth;
                isFirstInLine = false;
            }
            else
            {
                lineWidth += childWidth + HorizontalSpacing;
            }

            // 更新行高
            lineHeight = Math.Max(lineHeight, childHeight);

            lineChildren.Add(child);
        }

        // 布局最后一行
        if (lineChildren.Count > 0)
        {
            ArrangeLine(lineChildren, lineHeight, y);
        }

        // Returns the whole offered size rather than the extent of the rows.
        return finalSize;
    }

    /// <summary>
    /// Places one row's children side by side from x = 0 at the given y, each at its own width and
    /// height, so shorter children align to the top of the row.
    /// </summary>
    private void ArrangeLine(List<UIElement> children, double lineHeight, double y)
    {
        // Every line starts at x = 0: WPF mirrors RightToLeft layout, so there it is already
        // right-aligned.
        double x = 0;

        // 布局行中的每个子项
        foreach (UIElement child in children)
        {
// 计算子元素的实际尺寸
            double childWidth = double.IsNaN(ItemWidth) ? child.DesiredSize.Width : ItemWidth;
            double childHeight = double.IsNaN(ItemHeight) ? child.DesiredSize.Height : ItemHeight;

            if (child.Visibility == Visibility.Collapsed) continue;

            // 实际布局子元素
            child.Arrange(new Rect(x, y, childWidth, childHeight));

            // 更新x位置
            if (FlowDirection == FlowDirection.LeftToRight)
            {
                x += childWidth + HorizontalSpacing;
            }
            else
            {
                x += childWidth + HorizontalSpacing;
            }
        }
    }
}
