using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using ValteNo.CommonModule.Json;

namespace MotionHost.Core.Json;

/// <summary>
/// Parser configuration for inbound configuration documents. Comments and trailing commas are
/// tolerated. Duplicate keys are settled according to <see cref="DuplicateKeyPolicy"/>.
/// </summary>
public static class JsonDom
{
    /// <summary>Strict parse: comments and trailing commas allowed, duplicates rejected.</summary>
    private static readonly JsonDocumentOptions Strict = new JsonDocumentOptions
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        AllowDuplicateProperties = false
    };

    /// <summary>Lenient parse: duplicates survive so the settlement policy can see them.</summary>
    private static readonly JsonDocumentOptions Loose = new JsonDocumentOptions
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        AllowDuplicateProperties = true
    };

    /// <summary>Parses a document, settling duplicate keys according to <paramref name="policy"/>.</summary>
    public static JsonNode? Parse(string json, DuplicateKeyPolicy policy)
    {
        if (policy == DuplicateKeyPolicy.Reject)
            return JsonNode.Parse(json, documentOptions: Strict);

        using JsonDocument document = JsonDocument.Parse(json, Loose);
        // Only FirstWins and LastWins reach here; anything but FirstWins is treated as last wins.
        return FromElement(document.RootElement, policy == DuplicateKeyPolicy.FirstWins);
    }

    /// <summary>Parses a document whose root is required to be an object.</summary>
    /// <exception cref="JsonException">The root is not an object.</exception>
    public static JsonObject ParseObject(string json, DuplicateKeyPolicy policy)
    {
        return Parse(json, policy) as JsonObject
            ?? throw new JsonException("The root of the document must be an object.");
    }

    private static JsonNode? FromElement(JsonElement element, bool firstWins)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
            {
                // Rebuilt from the element rather than via JsonNode.Parse, because a JsonObject
                // rejects duplicate keys and would throw before the policy could choose.
                JsonObject connotation = new JsonObject();

                foreach (JsonProperty property in element.EnumerateObject())
                {
                    JsonNode? child = FromElement(property.Value, firstWins);

                    // First wins: a later duplicate is still converted but dropped, so
                    // {"a":1,"a":2} keeps 1.
                    if (firstWins)
                    {
                        if (!connotation.ContainsKey(property.Name))
                            connotation[property.Name] = child;

                        continue;
                    }

                    // Last wins: the indexer overwrites, so {"a":1,"a":2} keeps 2 at the position
                    // "a" first took.
                    connotation[property.Name] = child;
                }

                return connotation;
            }

            case JsonValueKind.Array:
            {
                JsonArray array = new JsonArray();

                foreach (JsonElement child in element.EnumerateArray())
                    array.Add(FromElement(child, firstWins));

                return array;
            }

            case JsonValueKind.Null:
                // A JSON null becomes a null node, which is how JsonNode represents null values.
                return null;

            default:
                // Cloned because the document is disposed when Parse returns and the element would
                // otherwise point into freed memory.
                return JsonValue.Create(element.Clone());
        }
    }

    /// <summary>Indented JSON, matching <see cref="JsonExt2.Indented"/>.</summary>
    public static string ToIndentedString(this JsonNode node) => node.ToJsonString(JsonExt2.Indented);

    /// <summary>Compact JSON; a null node yields <c>null</c>.</summary>
    public static string ToCompactString(this JsonNode node) => node?.ToJsonString(JsonExt2.Compact) ?? "null";

    /// <summary>Index of the first key equal to <paramref name="name"/> ignoring case, or -1.</summary>
    public static int IndexOfIgnoreCase(this JsonObject owner, string name)
    {
        // Counts position in insertion order, so the result is the ordinal of the key within the
        // object.
        int index = 0;

        foreach (KeyValuePair<string, JsonNode?> property in owner)
        {
            if (string.Equals(property.Key, name, StringComparison.OrdinalIgnoreCase))
                return index;

            index++;
        }

        return -1;
    }

    /// <summary>Kind of a node, distinguishing integer from fractional numbers.</summary>
    public static JsonScalarKind Classify(JsonNode? node)
    {
        if (node is null)
            return JsonScalarKind.Null;

        switch (node!.GetValueKind())
        {
            case JsonValueKind.Object:
                return JsonScalarKind.Object;
            case JsonValueKind.Array:
                return JsonScalarKind.Array;
            case JsonValueKind.String:
                return JsonScalarKind.String;
            case JsonValueKind.True:
            case JsonValueKind.False:
                return JsonScalarKind.Bool;
            case JsonValueKind.Number:
                // Decided from the raw text, so 2.0 and 1e3 count as fractional even though they
                // hold whole values.
                return IsIntegerText(RawText(node)) ? JsonScalarKind.Integer : JsonScalarKind.Float;
            default:
                return JsonScalarKind.Null;
        }
    }

    private static string RawText(JsonNode node)
    {
        // Nodes built in code may not wrap a JsonElement; their serialised text serves as the raw
        // text instead.
        if (!node.AsValue().TryGetValue<JsonElement>(out JsonElement element))
            return node.ToJsonString();

        return element.GetRawText();
    }

    private static bool IsIntegerText(string text)
    {
        // A minus sign is allowed, so -5 is integral; only a point or exponent marks a fractional
        // reading.
        return text.IndexOfAny(new[] { '.', 'e', 'E' }) < 0;
    }

    /// <summary>Builds an integral JSON number.</summary>
    public static JsonNode Number(long value) => JsonNode.Parse(value.ToString(CultureInfo.InvariantCulture))!;

    /// <summary>Builds a double, keeping a decimal point so the reading stays fractional.</summary>
    public static JsonNode Number(double value)
    {
        // Round-trip format: 3 gives "3", which would read back as an integer, so ".0" is appended
        // to make "3.0". Exponent forms such as "1E+20" already count as fractional.
        string text = value.ToString("R", CultureInfo.InvariantCulture);

        if (IsIntegerText(text))
            text += ".0";

        return JsonNode.Parse(text)!;
    }
}
