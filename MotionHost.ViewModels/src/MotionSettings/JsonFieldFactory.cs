using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using MotionHost.Core.Json;

namespace MotionHost.ViewModels.MotionSettings;

/// <summary>
/// Converts a device-returned configuration object into self-describing, self-updating
/// view-models - one <see cref="JsonFieldViewModel"/> per top-level member, with a kind
/// chosen by the value's runtime JSON type. No per-page field catalogue exists, so a new
/// firmware key surfaces as an editable field with zero application changes, and a key
/// the device stops reporting simply disappears.
/// </summary>
public static class JsonFieldFactory
{
    /// <summary>
    /// Builds one field per top-level member in the document's own order; metadata is looked up per
    /// page and key, and a key without metadata still gets a field.
    /// </summary>
    public static ObservableCollection<JsonFieldViewModel> BuildFields(
        JsonObject root,
        string pageKey,
        FieldMetadataSet metadata)
    {
        var fields = new ObservableCollection<JsonFieldViewModel>();
        foreach (var (key, value) in root)
        {
            var meta = metadata.Find(pageKey, key);
            // Each field holds a slot into this same root, so a later commit writes into the
            // document being edited rather than into a copy.
            fields.Add(CreateField(JsonSlot.For(root, key), key, value, meta));
        }
        return fields;
    }

    public static ObservableCollection<JsonFieldGroupViewModel> BuildGroups(
        IReadOnlyList<JsonFieldViewModel> fields,
        IReadOnlyList<FieldGroupDefinition> definitions)
    {
        var groups = new ObservableCollection<JsonFieldGroupViewModel>();

        // Lookup is case-insensitive; if two members differ only in case, only the first one seen
        // can be claimed by a group, and the other ends up in the untitled card.
        var byKey = new Dictionary<string, JsonFieldViewModel>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var field in fields)
            byKey.TryAdd(field.JsonKey, field);

        // Compared by reference, so membership tracks the exact field instances shared with the
        // page's flat list.
        var consumed = new HashSet<JsonFieldViewModel>(ReferenceEqualityComparer.Instance);
        foreach (var definition in definitions)
        {
            var members = new ObservableCollection<JsonFieldViewModel>();
            foreach (var key in definition.FieldKeys)
            {
                // A group may name keys the device did not send; those are skipped silently.
                if (!byKey.TryGetValue(key, out var member)) continue;
                if (!consumed.Add(member))
                {
                    // Already claimed by an earlier group: the later group does without it,
                    // so a field is never edited in two places at once.
                    Serilog.Log.Warning("ParasMeta group '{Group}' lists '{Key}', already claimed by an earlier group; ignored",
                        definition.Id, key);
                    continue;
                }
                members.Add(member);
            }
            // A group whose keys all turned out absent or already claimed produces no card at all.
            if (members.Count > 0)
                groups.Add(new JsonFieldGroupViewModel(definition, members));
        }

        // Declaration order is the page design; whatever no group claimed keeps the
        // device's own order at the end, in a card with no title.
        var unclaimed = new ObservableCollection<JsonFieldViewModel>(
            fields.Where(f => !consumed.Contains(f)));
        if (unclaimed.Count > 0)
            groups.Add(new JsonFieldGroupViewModel(null, unclaimed));

        return groups;
    }

    /// <summary>
    /// The kind is chosen from the value's runtime JSON type; metadata only decides between IP and
    /// plain text for strings.
    /// </summary>
    private static JsonFieldViewModel CreateField(
        JsonSlot slot,
        string jsonKey,
        JsonNode? value,
        FieldMetadata? meta) => JsonDom.Classify(value) switch
    {
        JsonScalarKind.Bool => new JsonBoolFieldViewModel(jsonKey, slot, meta),
        JsonScalarKind.Integer or JsonScalarKind.Float => new JsonNumberFieldViewModel(jsonKey, slot, meta),
        JsonScalarKind.String when meta?.ValueType == FieldValueType.Ip
            => new JsonIpFieldViewModel(jsonKey, slot, meta),
        JsonScalarKind.String => new JsonStringFieldViewModel(jsonKey, slot, meta),
        // Non-empty arrays of numbers are edited inline; an empty array is shown
        // read-only (no element to take a type from, and nothing to show anyway).
        JsonScalarKind.Array when value is JsonArray { Count: > 0 } array
            && array.All(t => JsonDom.Classify(t) is JsonScalarKind.Integer or JsonScalarKind.Float)
            => new JsonNumberArrayFieldViewModel(jsonKey, array, meta),
        // Objects and other arrays are shown, never editable, never losing their raw form.
        _ => new JsonRawFieldViewModel(jsonKey, value, meta),
    };
}
