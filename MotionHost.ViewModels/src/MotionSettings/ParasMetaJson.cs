/*
 * Overlays a device-supplied parameter metadata document onto a baseline FieldMetadataSet, so the
 * result holds one merged FieldMetadata per page and json key plus optional per-page group
 * layouts. TryParseDevice is the entry point: it tries a strict Parse, then a first-wins retry on
 * a JsonException, and otherwise returns the baseline. Parse walks each page object, hands its
 * fields to MergePage and MergeField, and hands its $groups value to ParseGroups. The small
 * readers (TryGet, AsString, AsBound, ParseValueType, MergeLanguageTable, ParseItemNames) turn
 * each malformed value into a warning through Skip plus a fallback value. LogTypeMismatches is a
 * separate check of live device values against the merged metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using MotionHost.Core.Json;
using Serilog;

namespace MotionHost.ViewModels.MotionSettings
{
    /// <summary>
    /// <see cref="FieldMetadata"/> sets parsed from the device-shipped <c>ParasMeta.json</c>
    /// (repo <c>Firmware/configurations/Meta/ParasMeta.json</c>), overlaid on the built-in
    /// baseline. A missing file, an unparseable file, and any single malformed entry all
    /// degrade to the affected field or page keeping its current key-based fallback. A page's
    /// own <c>$groups</c> list follows the same reduced-scope rule: a malformed list leaves that
    /// page ungrouped, and a malformed group is dropped on its own. The device metadata must
    /// never block or crash startup.
    /// </summary>
    public static class ParasMetaJson
    {
        /// <summary>Schema version this reader fully understands.</summary>
        public const int KnownSchemaVersion = 2;

        public static FieldMetadataSet TryParseDevice(string json, FieldMetadataSet baseline)
        {
            // Null, empty or whitespace-only input returns the baseline unchanged, with no parse
            // attempt and no log line.
            if (string.IsNullOrWhiteSpace(json))
                return baseline;

            try
            {
                return Parse(json, baseline);
            }
            catch (JsonException ex)
            {
                // A duplicate key or a syntax slip. The Reader keeps the first value, which
                // preserves every key before the error; losing the whole file over one key
                // would be a worse outcome than a deterministic first-wins result.
                Log.Warning(ex, "Device ParasMeta.json has duplicate keys or a syntax error; retrying with first-wins");
                // The retry runs the same Parse with a different duplicate-key policy; if it
                // throws again, the outer fallback to the baseline still applies.
                try
                {
                    return Parse(json, baseline, DuplicateKeyPolicy.FirstWins);
                }
                catch (Exception second)
                {
                    Log.Warning(second, "Device ParasMeta.json is unusable; fields fall back to raw json keys");
                    return baseline;
                }
            }
            catch (Exception ex)
            {
                // Any non-JSON failure from the strict pass skips the retry and goes straight to
                // the baseline.
                Log.Warning(ex, "Device ParasMeta.json is unusable; fields fall back to raw json keys");
                return baseline;
            }
        }

        internal static FieldMetadataSet Parse(
            string json,
            FieldMetadataSet baseline,
            DuplicateKeyPolicy duplicateKeys = DuplicateKeyPolicy.Reject)
        {
            // duplicateKeys controls how the DOM reader treats repeated keys; TryParseDevice
            // passes Reject first and FirstWins only on retry.
            var root = JsonDom.ParseObject(json, duplicateKeys);
            WarnIfNewerSchema(root);

            // pages and groups are the working maps built from the baseline; device entries are
            // written into them, and a new FieldMetadataSet is built from both at the end.
            var pages = baseline.ToMutableCopy();
            var groups = baseline.ToMutableGroupCopy();
            foreach (var (pageKey, pageNode) in root)
            {
                // '$'-prefixed keys are file-level metadata such as $schemaVersion, not page entries.
                if (pageKey.StartsWith('$'))
                    continue;

                if (pageNode is not JsonObject pageObject)
                {
                    Skip($"ParasMeta page '{pageKey}' is not an object; the whole page is ignored");
                    continue;
                }

                // A page the baseline does not know gets a fresh field dictionary, so device-only
                // pages still appear in the result.
                if (!pages.TryGetValue(pageKey, out var fields))
                {
                    fields = FieldMetadataSet.NewFieldDictionary();
                    pages[pageKey] = fields;
                }

                // Fields are merged before $groups is read, but the two are independent: groups
                // list keys only and are not checked against the merged fields.
                MergePage(pageKey, pageObject, fields);

                // '$groups' is read only inside a page object that survived the page-level checks;
                // when present it replaces that page's baseline groups wholesale.
                if (TryGet(pageObject, "$groups", out var groupsToken))
                    groups[pageKey] = ParseGroups(groupsToken, pageKey);
            }

            return new FieldMetadataSet(pages, groups);
        }

        /// <summary>
        /// Field keys starting with '$' are skipped here as well, which keeps a page's own $groups
        /// out of the field map.
        /// </summary>
        private static void MergePage(string pageKey, JsonObject pageObject, Dictionary<string, FieldMetadata> fields)
        {
            foreach (var (jsonKey, fieldNode) in pageObject)
            {
                if (jsonKey.StartsWith('$'))
                    continue;

                var context = $"{pageKey}/{jsonKey}";
                if (fieldNode is not JsonObject fieldObject)
                {
                    Skip($"ParasMeta entry '{context}' is not an object; the field is ignored");
                    continue;
                }

                // An existing baseline field is the starting point, so properties the device omits
                // keep their built-in values; a new key starts from a FieldMetadata that carries
                // only its JsonKey.
                var baseline = fields.TryGetValue(jsonKey, out var existing) ? existing : new FieldMetadata { JsonKey = jsonKey };
                fields[jsonKey] = MergeField(baseline, fieldObject, context);
            }
        }

        private static FieldMetadata MergeField(FieldMetadata baseline, JsonObject o, string context)
        {
            // FieldMetadata is a record, so each 'with' builds a new value and the baseline
            // instance passed in is never changed. Each property changes only when its key is
            // present, and keys match case-insensitively through TryGet.
            var merged = baseline;

            if (TryGet(o, "name", out var name))
                merged = merged with { DisplayNames = MergeLanguageTable(merged.DisplayNames, name, context, "name") };

            if (TryGet(o, "description", out var description))
                merged = merged with { Descriptions = MergeLanguageTable(merged.Descriptions, description, context, "description") };

            // Unlike name and description, which merge language by language, itemNames replaces
            // the baseline table as a whole, and an explicit null clears it.
            if (TryGet(o, "itemNames", out var itemNames))
                merged = merged with { ItemNames = ParseItemNames(itemNames, merged.ItemNames, context) };

            // A non-string unit, including JSON null, becomes an empty string without a warning.
            if (TryGet(o, "unit", out var unit))
                merged = merged with { Unit = AsString(unit) ?? string.Empty };

            if (TryGet(o, "type", out var type))
                merged = merged with { ValueType = ParseValueType(AsString(type), context) };

            // An explicit JSON null arrives here as a null node, and AsBound turns it into no
            // bound rather than keeping the baseline one.
            if (TryGet(o, "min", out var min))
                merged = merged with { MinValue = AsBound(min, merged.MinValue, context, "min") };

            if (TryGet(o, "max", out var max))
                merged = merged with { MaxValue = AsBound(max, merged.MaxValue, context, "max") };

            if (TryGet(o, "readOnly", out var readOnly))
            {
                // Only a real boolean is accepted; strings such as "true" and numbers leave the
                // baseline IsReadOnly as it was.
                if (JsonDom.Classify(readOnly) == JsonScalarKind.Bool)
                    merged = merged with { IsReadOnly = readOnly.GetValue<bool>() };
                else
                    Skip($"ParasMeta '{context}.readOnly' is not a boolean; it is ignored");
            }

            return merged;
        }

        /// <summary>
        /// Parses one page's <c>$groups</c> array. Each group is an object with an optional
        /// <c>id</c>, a display <c>name</c>/<c>title</c> (a translation object), and an ordered
        /// <c>fields</c> array of json keys. A malformed group is skipped wholesale rather than half-
        /// applied; a field listed twice in one group keeps its first position.
        /// </summary>
        private static IReadOnlyList<FieldGroupDefinition> ParseGroups(JsonNode? token, string pageKey)
        {
            // A $groups value that is not an array still replaces the baseline groups, with an
            // empty list, which is why the page ends up ungrouped.
            if (token is not JsonArray array)
            {
                Skip($"ParasMeta '{pageKey}.$groups' is not an array; the page falls back to a single ungrouped list");
                return [];
            }

            var result = new List<FieldGroupDefinition>();
            for (var index = 0; index < array.Count; index++)
            {
                // index counts every array slot, including skipped ones, so logged positions and
                // default ids match positions in the file.
                var context = $"{pageKey}/$groups[{index}]";
                if (array[index] is not JsonObject groupObject)
                {
                    Skip($"ParasMeta '{context}' is not an object; that group is ignored");
                    continue;
                }

                if (!TryGet(groupObject, "fields", out var fieldsToken) || fieldsToken is not JsonArray fieldsArray)
                {
                    Skip($"ParasMeta '{context}.fields' is missing or not an array; that group is ignored");
                    continue;
                }

                // An id that is missing or not a string defaults to '#' plus the array position;
                // for example the third group without an id gets "#2".
                var groupId = (TryGet(groupObject, "id", out var idToken) ? AsString(idToken) : null) ?? $"#{index}";

                IReadOnlyDictionary<string, string> titles = FieldMetadata.NoDisplayNames;
                // Because of short-circuiting, "title" is read only when "name" is absent; a
                // present but malformed name still wins and yields no titles.
                if (TryGet(groupObject, "name", out var nameToken) || TryGet(groupObject, "title", out nameToken))
                    titles = MergeLanguageTable(titles, nameToken, context, "name");

                var fieldKeys = new List<string>();
                // Duplicate detection ignores case, so "Speed" and "speed" in one group count once
                // and the first spelling is kept.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var entry in fieldsArray)
                {
                    var fieldKey = AsString(entry);
                    // Blank strings are rejected here too, under the same non-string warning.
                    if (string.IsNullOrWhiteSpace(fieldKey))
                        Skip($"ParasMeta '{context}.fields' has a non-string entry; it is ignored");
                    else if (seen.Add(fieldKey))
                        fieldKeys.Add(fieldKey);
                }

                // A group whose fields array is empty or all invalid is still added, with no field
                // keys.
                result.Add(new FieldGroupDefinition
                {
                    Id = groupId,
                    Titles = titles,
                    FieldKeys = fieldKeys,
                });
            }

            return result;
        }

        private static IReadOnlyDictionary<string, string> MergeLanguageTable(
            IReadOnlyDictionary<string, string> baseline,
            JsonNode token,
            string context,
            string keyName)
        {
            // The token can be null when the key held JSON null; that fails this check, logs a
            // warning and keeps the baseline table.
            if (token is not JsonObject languages)
            {
                Skip($"ParasMeta '{context}.{keyName}' is not an object; expected {{ \"zh\": \"...\", \"en\": \"...\" }}");
                return baseline;
            }

            // Baseline languages are copied first so device entries override them one language at
            // a time. For example baseline {en:"Speed", fr:"Vitesse"} with device {en:null,
            // de:"Tempo"} gives {fr:"Vitesse", de:"Tempo"}.
            var merged = new OrderedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (language, value) in baseline)
                merged[language] = value;

            foreach (var (language, text) in languages)
            {
                var value = AsString(text);
                if (string.IsNullOrWhiteSpace(value))
                {
                    // Only an explicit null is a legitimate removal; anything else is a typo and
                    // is reported before the language is dropped.
                    var kind = JsonDom.Classify(text);
                    if (kind != JsonScalarKind.Null && kind != JsonScalarKind.String)
                        Skip($"ParasMeta '{context}.{keyName}.{language}' is not a string; that language is dropped");
                    merged.Remove(language);
                    continue;
                }

                merged[language] = value;
            }

            // An empty result maps to the shared NoDisplayNames instance rather than to an empty
            // dictionary.
            return merged.Count == 0 ? FieldMetadata.NoDisplayNames : merged;
        }

        private static IReadOnlyList<IReadOnlyDictionary<string, string>> ParseItemNames(
            JsonNode? token,
            IReadOnlyList<IReadOnlyDictionary<string, string>> fallback,
            string context)
        {
            // An explicit JSON null clears item names instead of falling back to the baseline.
            if (token == null)
                return FieldMetadata.NoItemNames;

            if (token is not JsonObject languages)
            {
                Skip($"ParasMeta '{context}.itemNames' is not an object; expected {{ \"zh\": [...], \"en\": [...] }}");
                return fallback;
            }

            var columns = new OrderedDictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            var itemCount = 0;
            foreach (var (language, token2) in languages)
            {
                if (token2 is not JsonArray labels)
                {
                    Skip($"ParasMeta '{context}.itemNames.{language}' is not an array; that language is dropped");
                    continue;
                }

                // Non-string labels become null through AsString and are dropped later, per row.
                var labelArray = labels.Select(AsString).ToArray();
                columns[language] = labelArray;
                itemCount = Math.Max(itemCount, labelArray.Length);
            }

            // If every language was dropped or every array was empty, the result is no item names,
            // not the fallback.
            if (itemCount == 0)
                return FieldMetadata.NoItemNames;

            // Columns are transposed into one row per item, as many rows as the longest array. For
            // example en:["Off","On"] and de:["Aus"] give row 0 {en:Off, de:Aus} and row 1
            // {en:On}.
            var rows = new IReadOnlyDictionary<string, string>[itemCount];
            for (var i = 0; i < itemCount; i++)
            {
                var row = new OrderedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var (language, labelArray) in columns)
                {
                    // A short row keeps no entry rather than inventing an empty label.
                    if (i < labelArray.Length && !string.IsNullOrWhiteSpace(labelArray[i]))
                        row[language] = labelArray[i];
                }

                // An empty row is kept as NoDisplayNames so that later rows keep their item index.
                rows[i] = row.Count == 0 ? FieldMetadata.NoDisplayNames : row;
            }

            return rows;
        }

        /// <summary>
        /// This is a case-insensitive linear scan; when several keys differ only by case, the first
        /// in enumeration order wins. A true result can still carry a null value for JSON null.
        /// </summary>
        private static bool TryGet(JsonObject o, string name, out JsonNode? value)
        {
            foreach (var (key, node) in o)
            {
                if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = node;
                    return true;
                }
            }

            value = null;
            return false;
        }

        /// <summary>
        /// Logs every device value whose JSON kind disagrees with the value type the metadata
        /// declares for it; the device value is kept either way.
        /// </summary>
        public static void LogTypeMismatches(string pageKey, JsonObject root, FieldMetadataSet metadata)
        {
            // root is expected to hold one page's device values, keyed like the metadata fields.
            foreach (var (key, value) in root)
            {
                // Keys with no metadata, or with no declared type, are not checked.
                var declared = metadata.Find(pageKey, key)?.ValueType ?? FieldValueType.Unspecified;
                if (declared == FieldValueType.Unspecified)
                    continue;

                // A value may be a single scalar or a per-index array; mixed arrays report the
                // first offender only, one line is enough to find the mistake in a device file.
                JsonScalarKind? actual = value is JsonArray array
                    ? array.Where(e => e is not JsonObject and not JsonArray)
                        .Select(e => (JsonScalarKind?)JsonDom.Classify(e))
                        .FirstOrDefault()
                    : JsonDom.Classify(value);
                // A null kind means an array with no scalar elements (empty or only nested
                // values); nothing is logged for it. Only the first scalar element of an array is
                // classified.
                if (actual != null && !Matches(declared, actual.Value))
                    Log.Warning("ParasMeta declares {Page}/{Key} as {Declared} but the device sent {Actual}; the device value wins", pageKey, key, declared, actual);
            }
        }

        /// <summary>
        /// Float accepts integers, so 3 for a float field passes, but Int does not accept a float
        /// kind. Ip values are checked only as strings, and any other declared type always matches.
        /// </summary>
        private static bool Matches(FieldValueType declared, JsonScalarKind actual) => declared switch
        {
            FieldValueType.Float => actual is JsonScalarKind.Float or JsonScalarKind.Integer,
            FieldValueType.Int => actual == JsonScalarKind.Integer,
            FieldValueType.Bool => actual == JsonScalarKind.Bool,
            FieldValueType.String or FieldValueType.Ip => actual == JsonScalarKind.String,
            _ => true,
        };

        /// <summary>
        /// Only a JSON string yields text; numbers and booleans are not converted and give null.
        /// </summary>
        private static string? AsString(JsonNode? token)
            => JsonDom.Classify(token) == JsonScalarKind.String ? token!.GetValue<string>() : null;

        private static double? AsBound(JsonNode? token, double? fallback, string context, string name)
        {
            // A null token means the bound was explicitly null and is cleared; the fallback is
            // used only for wrong kinds.
            if (token == null)
                return null;

            var kind = JsonDom.Classify(token);
            // Integers and floats are both read as double.
            if (kind is JsonScalarKind.Float or JsonScalarKind.Integer)
                return token.GetValue<double>();

            Skip($"ParasMeta '{context}.{name}' is neither a number nor null; the built-in bound is kept");
            return fallback;
        }

        private static FieldValueType ParseValueType(string? raw, string context)
        {
            // A blank string reaches this branch as well, under the same not-a-string warning.
            if (string.IsNullOrWhiteSpace(raw))
            {
                Skip($"ParasMeta '{context}.type' is not a string; it is treated as unspecified");
                return FieldValueType.Unspecified;
            }

            // Matching trims and lower-cases first, so " Float " and "FLOAT" both give Float.
            return raw.Trim().ToLowerInvariant() switch
            {
                "int" or "i32" or "integer" or "int32" or "int64" or "long" or "uint" or "uint16" or "uint32" => FieldValueType.Int,
                "f32" or "f64" or "float" or "real" or "double" or "single" or "number" => FieldValueType.Float,
                "boolean" or "bool" => FieldValueType.Bool,
                "str" or "text" or "string" => FieldValueType.String,
                "ipv4" or "ip" or "ipaddress" or "ip_address" or "ip-address" => FieldValueType.Ip,
                _ => WarnUnknownValueType(raw, context),
            };
        }

        private static FieldValueType WarnUnknownValueType(string raw, string context)
        {
            Skip($"ParasMeta '{context}.type' = '{raw}' is not recognised; it is treated as unspecified");
            return FieldValueType.Unspecified;
        }

        /// <summary>
        /// The text goes in as a template property, so braces inside messages (such as the
        /// expected-shape hints) are not read as Serilog placeholders.
        /// </summary>
        private static void Skip(string message)
            => Log.Warning("{Message}", message);

        private static void WarnIfNewerSchema(JsonObject root)
        {
            var version = ReadSchemaVersion(root);
            // Only a newer version warns; an older or missing $schemaVersion is accepted without a
            // log line.
            if (version is { } value && value > KnownSchemaVersion)
                Log.Warning("Device ParasMeta.json declares $schemaVersion {Version}, newer than the known {Known}; parsing anyway, unknown keys are ignored", value, KnownSchemaVersion);
        }

        private static int? ReadSchemaVersion(JsonObject root)
        {
            // '$schemaVersion' is an integer by definition; any number kind is accepted.
            var present = TryGet(root, "$schemaVersion", out var node)
                && JsonDom.Classify(node) is JsonScalarKind.Float or JsonScalarKind.Integer;
            // The double-to-int cast truncates, so 2.9 reads as 2 and does not trigger the
            // newer-schema warning.
            return present ? (int)node!.GetValue<double>() : null;
        }
    }
}
