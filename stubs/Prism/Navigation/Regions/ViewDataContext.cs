// Stands in for the Prism package here; it is not Prism. Written from how MotionHost calls it.
using System.Reflection;

namespace Prism.Navigation.Regions;

/// <summary>
/// How region navigation finds a view's view model. A view is any object here; by default its
/// view model is the value of a public DataContext property if it has one (as a WPF
/// FrameworkElement does). A UI layer may set <see cref="Get"/> to read it its own way.
/// </summary>
public static class ViewDataContext
{
    public static Func<object, object?> Get { get; set; } = ReadDataContextProperty;

    private static object? ReadDataContextProperty(object view)
        => view.GetType().GetProperty("DataContext", BindingFlags.Public | BindingFlags.Instance) is { CanRead: true } property
           && property.GetIndexParameters().Length == 0
            ? property.GetValue(view)
            : null;
}
