/*
 * Describes one display group of a page: its id, titles keyed by language, and ordered field keys;
 * FindTitle uses the same language fallback as field display names.
 */
namespace MotionHost.ViewModels.MotionSettings;

/// <summary>
/// 某一页的一个信息组（仅用于前端按组渲染）：组自身的多语言标题 + 属于该组的字段键序列
/// （与 FieldMetadataSet 的 jsonKey 对齐）。
/// </summary>
public sealed record FieldGroupDefinition
{
    public required string Id { get; init; }

    public IReadOnlyDictionary<string, string> Titles { get; init; } = FieldMetadata.NoDisplayNames;

    public IReadOnlyList<string> FieldKeys { get; init; } = Array.Empty<string>();

    public string? FindTitle(IReadOnlyList<string> languagePriority) =>
        FieldMetadata.Pick(Titles, languagePriority);
}
