/*
 * Splits a 32-bit warning or error code into display lines. Each table entry whose bits are all
 * set adds its text in the current language, and set bits outside the table's covered mask show as
 * their raw hex value. DescribeInline joins those lines with commas for single-string bindings,
 * and ResolveLanguage can be replaced to change the language choice.
 */
using System;
using System.Collections.Generic;
using MotionHost.Core;
using MotionHost.Core.DeviceCodes;
using MotionHost.ViewModels.Settings;

namespace MotionHost.ViewModels
{
    /// <summary>
    /// 把 32 位按位设备代码编码(warning / error)拆成"国际化文案列表"。
    ///
    /// 设计:
    ///  - 命中具名码(表里); 未知位兜底 0x{hex8} (诚实降级 — 单位含义未知,只能露出原始位,不幻造提示)
    ///  - 文案随语言: Message / MessageCn 双列,IsChinese 决定优先取哪侧,都为空时回退 Name 或 0x{hex8}.
    /// </summary>
    public static class DeviceCodeFormatter
    {
        public static IReadOnlyList<string> Describe(uint raw, DeviceCodeTable table)
        {
            // Zero means no bits are set, so the table is never read.
            if (raw == 0) return Array.Empty<string>();

            var lines = new List<string>();
            // The language is read once, so every line of one call uses the same language.
            var cn = IsChinese;

            // 1) 命中具名码
            foreach (var entry in table.Entries)
            {
                // An entry matches only if all of its bits are set: code 0x6 matches raw 0x7 but
                // not raw 0x4.
                if ((raw & entry.Code) != entry.Code) continue;
                lines.Add(PickText(entry, cn));
            }

            // 2) 未知位兜底
            var unknown = raw & ~table.CoveredMask;
            // Each uncovered set bit becomes its own line. For example, an unknown value of 0x30
            // yields 0x00000010 and then 0x00000020.
            for (var bit = 0; unknown != 0 && bit < 32; bit++)
            {
                var one = 1u << bit;
                if ((unknown & one) == 0) continue;
                lines.Add($"0x{one:x8}");
            }

            return lines;
        }

        /// <summary>多行压成单行,用于字符串绑定场景(GenericStatus 面板).</summary>
        public static string DescribeInline(uint raw, DeviceCodeTable table) =>
            string.Join(", ", Describe(raw, table));

        private static string PickText(DeviceCodeEntry entry, bool chinese)
        {
            var primary = chinese ? entry.MessageCn : entry.Message;
            // Text is picked in this order: the chosen language, then the other language, then
            // Name, then the hex code.
            if (primary.Length > 0) return primary;
            var fallback = chinese ? entry.Message : entry.MessageCn;
            if (fallback.Length > 0) return fallback;
            return entry.Name.Length == 0 ? $"0x{entry.Code:x8}" : entry.Name;
        }

        private static bool IsChinese => ResolveLanguage() == "chs";

        /// <summary>
        /// 解析"当前语言"的代码(返回 "chs"/"en"). 默认读 LanguageSettingsViewModel.ResolveCurrentLang,可按需替换.
        /// </summary>
        public static Func<string> ResolveLanguage { get; set; } = LanguageSettingsViewModel.ResolveCurrentLang;
    }
}
