using System.Text.Json.Nodes;

namespace MotionHost.ViewModels.MotionSettings;

/// <summary>
/// A write target inside a parsed settings document: the object member <c>key</c> or the
/// array element <c>index</c>, addressed through the DOM itself. Settings views commit an
/// edit by replacing the node at their slot, so neighbours and the rest of the document
/// stay untouched.
/// </summary>
public readonly struct JsonSlot
{
    /// <summary>
    /// Exactly one of _owner or _array is set, depending on which factory built the slot; a default
    /// instance has neither and must not be used.
    /// </summary>
    private readonly JsonObject? _owner;
    private readonly string? _key;
    private readonly JsonArray? _array;
    private readonly int _index;

    private JsonSlot(JsonObject owner, string key)
    {
        _owner = owner;
        _key = key;
    }

    private JsonSlot(JsonArray array, int index)
    {
        _array = array;
        _index = index;
    }

    public static JsonSlot For(JsonObject owner, string key) => new(owner, key);

    public static JsonSlot For(JsonArray array, int index) => new(array, index);

    public JsonNode? Node
    {
        // Read through the parent each time, so after Set the slot returns the replacement node,
        // not the original.
        get => _owner is not null ? _owner[_key!] : _array![_index];
    }

    /// <summary>
    /// Replaces the whole node at the slot; existing nodes are not mutated.
    /// </summary>
    public void Set(JsonNode? value)
    {
        if (_owner is not null)
            _owner[_key!] = value;
        else
            _array![_index] = value;
    }
}
