/*
 * Switches the UI language between two options, "en" and "chs". It sets the thread UI culture and
 * swaps which language resource dictionary is merged into the application resources. The saved
 * setting decides the startup language, falling back to the installed UI culture. After a change,
 * listeners are told through a Prism event if an aggregator has been assigned.
 */
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using MotionHost.ViewModels;
using MotionHost.ViewModels.Settings;
using Prism.Events;

namespace MotionHost;

public static class LanguageChanger
{
    /// <summary>
    /// Must be assigned before ChangeLanguage for the LanguageChangedEvent to be published; while
    /// null the change happens silently.
    /// </summary>
    public static IEventAggregator EA { get; set; }

    public static string ResolveLang()
    {
        var lang = MainSettings.Default.Lang;
        if (string.IsNullOrWhiteSpace(lang))
        {
            // A blank setting uses the installed UI culture: LCID 2052 picks "chs", any other
            // picks "en".
            lang = CultureInfo.InstalledUICulture.LCID == 2052
                ? "chs"
                : "en";
        }

        // Anything other than exactly "en" becomes "chs", so a stored "fr" resolves to "chs".
        return lang is "en" ? "en" : "chs";
    }

    public static void ApplyUICulture(string lang)
    {
        var culture = new CultureInfo(lang == "en" ? "en-US" : "zh-CN");
        // The default covers threads created later, and the second assignment covers the thread
        // already running.
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        Thread.CurrentThread.CurrentUICulture = culture;
    }

    public static void LoadDefaultLanguage()
    {
        ChangeLanguage(ResolveLang());
    }

    public static void ChangeLanguage(string p)
    {
        ApplyUICulture(p);

        // Only the exact string "chs" takes this branch; every other value loads the English
        // dictionary.
        if (p == "chs")
        {
            // The other language's dictionary is removed first, so the two never stay merged
            // together.
            var current =
                Application.Current.Resources.MergedDictionaries.FirstOrDefault(v => v.Source.OriginalString == "/Resources/Lan/en-US.xaml");
            if (current != null)
            {
                Application.Current.Resources.MergedDictionaries.Remove(current);
            }

            var resource = Application.Current.Resources.MergedDictionaries.FirstOrDefault(v => v.Source.OriginalString == "/Resources/Lan/zh-CN.xaml");
            // The check avoids merging the same dictionary twice when the current language is
            // chosen again.
            if (resource == null)
            {
                resource = new ResourceDictionary { Source = new System.Uri("/Resources/Lan/zh-CN.xaml", System.UriKind.RelativeOrAbsolute) };
                // Inserted at the front of the merged list, so dictionaries merged after it win
                // lookups for shared keys.
                Application.Current.Resources.MergedDictionaries.Insert(0, resource);
            }
        }
        else
        {
            var current =
                 Application.Current.Resources.MergedDictionaries.FirstOrDefault(v => v.Source.OriginalString == "/Resources/Lan/zh-CN.xaml");

            if (current != null)
            {
                Application.Current.Resources.MergedDictionaries.Remove(current);
            }

            var resource = Application.Current.Resources.MergedDictionaries.FirstOrDefault(v => v.Source.OriginalString == "/Resources/Lan/en-US.xaml");
            if (resource == null)
            {
                resource = new ResourceDictionary { Source = new System.Uri("/Resources/Lan/en-US.xaml", System.UriKind.RelativeOrAbsolute) };
                Application.Current.Resources.MergedDictionaries.Insert(0, resource);
            }
        }

        EA?.GetEvent<LanguageChangedEvent>().Publish(p);
    }
}
