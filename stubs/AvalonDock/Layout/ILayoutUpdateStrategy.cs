// Stands in for the Dirkster.AvalonDock package here; it is not that package. Written from how MotionHost uses it.
namespace AvalonDock.Layout;

/// <summary>
/// Places new content in the layout. Before* returning true means the strategy has put the
/// content somewhere itself; false leaves it to the manager, which puts it into the destination
/// container it offered.
/// </summary>
public interface ILayoutUpdateStrategy
{
    bool BeforeInsertAnchorable(LayoutRoot layout, LayoutAnchorable anchorableToShow, ILayoutContainer destinationContainer);

    void AfterInsertAnchorable(LayoutRoot layout, LayoutAnchorable anchorableShown);

    bool BeforeInsertDocument(LayoutRoot layout, LayoutDocument anchorableToShow, ILayoutContainer destinationContainer);

    void AfterInsertDocument(LayoutRoot layout, LayoutDocument anchorableShown);
}
