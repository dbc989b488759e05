/*
 * Holds field metadata per page, plus optional group layouts per page, both looked up by
 * case-insensitive keys. Unknown pages or fields give null or empty collections instead of
 * throwing. Same-assembly code can take mutable copies through the copy helpers, change them, and
 * pass them to the internal constructor to build a new set. Edits to a copy's dictionaries do not
 * reach this instance.
 */
namespace MotionHost.ViewModels.MotionSettings;

/// <summary>不可变的全局字段元数据集合：按 pageKey 与 jsonKey 索引。
/// 可选地按页持有一组 <see cref="FieldGroupDefinition"/>；未登记的页（<see cref="GroupsOf"/>）返回空列表，
/// 前端按"该页无组"处理即回落到原先单组布局。</summary>
public sealed class FieldMetadataSet
{
    private readonly Dictionary<string, Dictionary<string, FieldMetadata>> _byPage;
    private readonly Dictionary<string, IReadOnlyList<FieldGroupDefinition>> _groupsByPage;

    public static FieldMetadataSet Empty { get; } = new(NewPageDictionary(), NewGroupDictionary());

    /// <summary>
    /// Stores the given dictionaries without copying; build them with the New*Dictionary helpers so
    /// lookups stay case-insensitive.
    /// </summary>
    internal FieldMetadataSet(
        Dictionary<string, Dictionary<string, FieldMetadata>> byPage,
        Dictionary<string, IReadOnlyList<FieldGroupDefinition>> groupsByPage)
    {
        _byPage = byPage;
        _groupsByPage = groupsByPage;
    }

    /// <summary>
    /// Returns null when either the page or the field is missing; keys match ignoring case, so
    /// "Surge" finds "surge".
    /// </summary>
    public FieldMetadata? Find(string pageKey, string jsonKey) =>
        _byPage.TryGetValue(pageKey, out var page) && page.TryGetValue(jsonKey, out var meta)
            ? meta
            : null;

    public int PageCount => _byPage.Count;

    /// <summary>
    /// Yields (pageKey, jsonKey, metadata) triples, page by page.
    /// </summary>
    public IEnumerable<(string, string, FieldMetadata)> EnumerateAll() =>
        _byPage.SelectMany(page => page.Value.Select(field => (page.Key, field.Key, field.Value)));

    /// <summary>
    /// For a known page this is the page dictionary's own key collection; for an unknown page it is
    /// an empty array.
    /// </summary>
    public IReadOnlyCollection<string> KeysOf(string pageKey) =>
        _byPage.TryGetValue(pageKey, out var page) ? page.Keys : Array.Empty<string>();

    public IReadOnlyList<FieldGroupDefinition> GroupsOf(string pageKey) =>
        _groupsByPage.TryGetValue(pageKey, out var groups) ? groups : Array.Empty<FieldGroupDefinition>();

    public int GroupedPageCount => _groupsByPage.Count;

    internal static Dictionary<string, Dictionary<string, FieldMetadata>> NewPageDictionary() =>
        new(StringComparer.OrdinalIgnoreCase);

    internal static Dictionary<string, FieldMetadata> NewFieldDictionary() =>
        new(StringComparer.OrdinalIgnoreCase);

    internal static Dictionary<string, IReadOnlyList<FieldGroupDefinition>> NewGroupDictionary() =>
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Copies both dictionary levels but shares the FieldMetadata records; they are init-only, so
    /// change a field by replacing its entry.
    /// </summary>
    internal Dictionary<string, Dictionary<string, FieldMetadata>> ToMutableCopy()
    {
        var copy = NewPageDictionary();
        foreach (var (pageKey, fields) in _byPage)
        {
            var fieldCopy = NewFieldDictionary();
            foreach (var (key, meta) in fields) fieldCopy[key] = meta;
            copy[pageKey] = fieldCopy;
        }
        return copy;
    }

    internal Dictionary<string, IReadOnlyList<FieldGroupDefinition>> ToMutableGroupCopy()
    {
        var copy = NewGroupDictionary();
        // Group lists are shared by reference; to change a page's groups, assign a new list to
        // that key.
        foreach (var (pageKey, groups) in _groupsByPage) copy[pageKey] = groups;
        return copy;
    }
}
