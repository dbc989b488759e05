using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using Serilog;

namespace Emulator
{
    /// <summary>
    /// English/Chinese resources of the emulator: switches the own dictionary
    /// (/Resources/Lan/*.xaml) and the MotionHost.Core dictionary (MotionHost.* keys)
    /// together, and reports the switch so the runtime logger can re-apply its
    /// message templates.
    /// </summary>
    public static class LanguageChanger
    {
        public const string Chinese = "chs";
        public const string English = "en";

        private const string OwnFormat = "/Resources/Lan/{0}.xaml";
        private const string MotionHostFormat = "/Resources/Lan/MotionHost.{0}.xaml";

        /// <summary>
        /// Fires after the dictionaries are switched, with the runtime logger key.
        /// </summary>
        public static event Action<string>? LanguageChanged;

        /// <summary>
        /// Saved selection, or the machine UI culture when nothing is stored yet.
        /// </summary>
        public static string ResolveLang()
        {
            var lang = EmulatorSettings.Default.Lang;
            if (string.IsNullOrWhiteSpace(lang))
                lang = CultureInfo.InstalledUICulture.LCID == 0x0804 ? Chinese : English;
            // Any stored value other than "en", including an unknown one, resolves to Chinese.
            return lang == English ? English : Chinese;
        }

        /// <summary>
        /// Switches the visible dictionaries and the runtime logger text.
        /// </summary>
        public static void ChangeLanguage(string lang)
        {
            // Every value except "en" is treated as Chinese, the same rule as ResolveLang.
            var chinese = lang != English;
            var culture = new CultureInfo(chinese ? "zh-CN" : "en-US");
            // Sets the UI culture both for new threads and for the current thread.
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
            SwapDictionary(OwnFormat, chinese);
            SwapDictionary(MotionHostFormat, chinese);
            // Raised only after both dictionaries are swapped, so handlers see the new resources.
            LanguageChanged?.Invoke(chinese ? Chinese : English);
        }

        /// <summary>
        /// Localized text by resource key (the App points the provider at its resources); the key
        /// itself when missing.
        /// </summary>
        public static string Text(string key) =>
            MotionHost.Core.ResourcesProvider.GetResource?.Invoke(key) as string ?? key;

        /// <summary>
        /// Removes the other language first, then inserts the wanted one at index 0 unless it is
        /// already present. The newest dictionary goes first, so repeated calls add no duplicates.
        /// </summary>
        private static void SwapDictionary(string format, bool chinese)
        {
            var merged = Application.Current.Resources.MergedDictionaries;
            var wanted = string.Format(format, chinese ? "zh-CN" : "en-US");
            var unwanted = string.Format(format, chinese ? "en-US" : "zh-CN");
            // Walks backwards so RemoveAt does not skip entries.
            for (var i = merged.Count - 1; i >= 0; i--)
            {
                if (merged[i].Source?.OriginalString == unwanted)
                    merged.RemoveAt(i);
            }
            if (merged.Any(d => d.Source?.OriginalString == wanted))
                return;
            merged.Insert(0, new ResourceDictionary
            {
                Source = new Uri(wanted, UriKind.RelativeOrAbsolute)
            });
        }
    }
}
