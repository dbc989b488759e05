// Stands in for the Prism package here; it is not Prism. Written from how MotionHost calls it.
using System.Collections;

namespace Prism.Navigation;

/// <summary>Named values handed to the navigation target; a missing name reads as null.</summary>
public class NavigationParameters : IEnumerable<KeyValuePair<string, object?>>
{
    private readonly Dictionary<string, object?> _values = new();

    public object? this[string key]
    {
        get => _values.GetValueOrDefault(key);
        set => _values[key] = value;
    }

    public void Add(string key, object? value) => _values.Add(key, value);

    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() => _values.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
