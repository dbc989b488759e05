/*
 * Maps a UI language id to the set of equivalent language keys, which is then used as the priority
 * list when picking localized names.
 */
namespace MotionHost.ViewModels.MotionSettings;

/// <summary>元数据 schema 里可能用到的语言全称与短码之间的等价关系。</summary>
public static class FieldNameLanguage
{
    private static readonly Dictionary<string, string[]> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["chs"] = new[] { "chs", "zh", "zh-CN", "zh-Hans", "cn" },
        ["en"] = new[] { "en", "en-US", "eng" },
    };

    /// <summary>返回当前 UI 语言标识（可替换）。</summary>
    public static System.Func<string> Resolve { get; set; } = LanguageSettingsViewModel.ResolveCurrentLang;

    /// <summary>按当前 UI 语言给出候选名称；未知语言只按自身匹配。</summary>
    public static IReadOnlyList<string> CurrentCandidates
    {
        get
        {
            var lang = Resolve();
            // Only "chs" and "en" are alias keys, matched ignoring case: "CHS" gives five
            // candidates, but "zh-CN" as the UI language gives only itself.
            return Aliases.TryGetValue(lang, out var equivalents) ? equivalents : new[] { lang };
        }
    }
}
