namespace MotionHost.ViewModels.MotionSettings;

/// <summary>一个设置项的元数据描述：多语言显示信息与值域、显示协议。</summary>
public sealed record FieldMetadata
{
    /// <summary>JSON 文件里该字段的属性名，同时也是该字段的稳定键。</summary>
    public required string JsonKey { get; init; }

    /// <summary>
    /// UI 专用展示名字典，key 是语言标识（例如 "chs" / "en"）。这样字段层就不绑死某一种语言，任意数量/命名的语言都能用。
    /// </summary>
    public IReadOnlyDictionary<string, string> DisplayNames { get; init; } = NoDisplayNames;

    /// <summary>
    /// 可选的字段说明，同样按语言标识索引；优先语言里没有的会在查找时回落到其余语言。
    /// </summary>
    public IReadOnlyDictionary<string, string> Descriptions { get; init; } = NoDisplayNames;

    /// <summary>
    /// JSON 数组项目的人可读名称：第 i 项对应各语言标识下的名称。
    /// </summary>
    public IReadOnlyList<IReadOnlyDictionary<string, string>> ItemNames { get; init; } = NoItemNames;

    /// <summary>挑出某个语言下的字段显示名，挑不到再回落到任一非空值，都没有则返回 null。</summary>
    public string? FindDisplayName(IReadOnlyList<string> languagePriority) =>
        Pick(DisplayNames, languagePriority);

    public string? FindDescription(IReadOnlyList<string> languagePriority) =>
        Pick(Descriptions, languagePriority);

    /// <summary>挑出第 <paramref name="index"/> 个数组项目的人可读名称，挑不到则返回 null。</summary>
    public string? FindItemName(int index, IReadOnlyList<string> languagePriority) =>
        (uint)index < (uint)ItemNames.Count ? Pick(ItemNames[index], languagePriority) : null;

    /// <summary>
    /// Blank or whitespace entries count as missing, both in the priority pass and in the fallback
    /// pass.
    /// </summary>
    internal static string? Pick(IReadOnlyDictionary<string, string> table,
        IReadOnlyList<string> languagePriority)
    {
        foreach (var lang in languagePriority)
        {
            if (table.TryGetValue(lang, out var name) && !string.IsNullOrWhiteSpace(name)) return name;
        }
        // 语言优先列表完全不匹配时，任取一个非空值，总好过显示一个裸露的字段名。
        foreach (var (_, name) in table)
        {
            if (!string.IsNullOrWhiteSpace(name)) return name;
        }
        return null;
    }

    // ---- 值域与显示协议（兼容旧 YAML 的 Units / Range / ReadOnly）----------------------

    /// <summary>单位（原 YAML "Units"），仅供说明文本里引用，不做任何换算。</summary>
    public string Unit { get; init; } = "";

    /// <summary>数值轴方向的最小值（原 YAML Range 的第一项）；无值域约束时为 null。</summary>
    public double? MinValue { get; init; }

    /// <summary>数值轴方向的最大值（原 YAML Range 的第二项）；无值域约束时为 null。</summary>
    public double? MaxValue { get; init; }

    /// <summary>是否只读展示（原 YAML ReadOnly 列表的成员身份）。</summary>
    public bool IsReadOnly { get; init; }

    /// <summary>
    /// 前端输入控件的显示提示，仅用于渲染。
    /// </summary>
    public FieldValueType ValueType { get; init; }

    /// <summary>
    /// This is a shared empty default. The case-insensitive comparer makes language lookups ignore
    /// case when a table uses it.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> NoDisplayNames =
        new OrderedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// This is a shared empty default, so records without item names need no allocation.
    /// </summary>
    public static readonly IReadOnlyList<IReadOnlyDictionary<string, string>> NoItemNames =
        Array.Empty<IReadOnlyDictionary<string, string>>();
}
