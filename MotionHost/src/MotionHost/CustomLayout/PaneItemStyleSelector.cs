/*
 * Returns AnchorableStyle for AvalonDock anchorable item containers and null for any other
 * container, leaving those unstyled.
 */
using System.Windows;
using System.Windows.Controls;
using AvalonDock.Controls;

namespace MotionHost.CustomLayout;

/// <summary>面板条目一律作为 AnchorableStyle 渲染（仅有锚定面板，无文档面板）。</summary>
public class PaneItemStyleSelector : StyleSelector
{
    public Style? AnchorableStyle { get; set; }

    public override Style? SelectStyle(object item, DependencyObject container) =>
        container is LayoutAnchorableItem ? AnchorableStyle : null;
}
