using System.Windows;
using System.Windows.Media;

namespace Valteno.ScreenshotKit;

/// <summary>
/// Finds a named <see cref="FrameworkElement"/> anywhere in an already
/// populated visual tree. Returns the first depth-first match; no match
/// returns null rather than throwing.
/// </summary>
public static class VisualTreeSearch
{
    /// <summary>
    /// Depth-first, checking each child before descending into it, so shallower siblings earlier in
    /// order win.
    /// </summary>
    public static FrameworkElement? FindDescendant(this Visual root, string name)
    {
        var childCount = VisualTreeHelper.GetChildrenCount(root);
        for (var index = 0; index < childCount; index++)
        {
            // Non-Visual children such as 3D visuals are skipped and not searched.
            if (VisualTreeHelper.GetChild(root, index) is not Visual child)
            {
                continue;
            }

            // Matches by Name only; the root itself is never tested.
            if (child is FrameworkElement element && element.Name == name)
            {
                return element;
            }

            if (child.FindDescendant(name) is { } nested)
            {
                return nested;
            }
        }

        return null;
    }
}
