/*
 * Tracks which of two languages is selected, stored as "chs" or "en", starting from the saved
 * setting or else the installed UI culture. IsChinese and IsEnglish work as a pair of exclusive
 * toggles. Setting either one to true calls Apply, which stores and saves the code, runs the
 * platform switch if one is registered, raises LanguageApplied, and refreshes both flags.
 */
using System;
using System.Globalization;
using MotionHost.ViewModels.CrossPlatform;
using MotionHost.ViewModels.Settings;

namespace MotionHost.ViewModels
{
    /// <summary>
    /// 语言切换。resx 资源在编译期烧入程序集，运行时换语言需要：
    ///   1. 写入 MainSettings.Lang + Save（下次启动按此语言加载）；
    ///   2. 调用 CurrentPlatform.ChangeLanguage，由具体平台重建 DataTemplate / 重绑定
    ///      正在显示的资源。
    /// </summary>
    public class LanguageSettingsViewModel : MotionHost.Core.ViewModelBase
    {
        public const string Chinese = "chs";
        public const string English = "en";

        private string _lang;

        public LanguageSettingsViewModel()
        {
            _lang = ResolveCurrentLang();
        }

        /// <summary>
        /// A saved "en" gives English, and any other non-blank saved value, such as "fr", gives
        /// Chinese. With nothing saved, an installed UI culture LCID of 2052 gives Chinese and any
        /// other value gives English.
        /// </summary>
        public static string ResolveCurrentLang()
        {
            var saved = MainSettings.Default.Lang;
            if (!string.IsNullOrWhiteSpace(saved))
            {
                return saved == English ? English : Chinese;
            }

            return CultureInfo.InstalledUICulture.LCID == 2052 ? Chinese : English;
        }

        /// <summary>
        /// "当前语言"指示。setter 走两件事：
        ///   1. 仅在确实发生变化时推到 ChangeLanguage（避免无谓重灌）；
        ///   2. 通知自己的绑定方刷新。
        /// </summary>
        public bool IsChinese
        {
            get => _lang == Chinese;
            set
            {
                // Setting the flag to false never changes the language. It only re-raises the
                // notification, so a bound toggle returns to the current state.
                if (IsChinese == value) return;
                if (value) Apply(Chinese);
                OnPropertyChanged(nameof(IsChinese));
            }
        }

        public bool IsEnglish
        {
            get => _lang == English;
            set
            {
                if (IsEnglish == value) return;
                if (value) Apply(English);
                OnPropertyChanged(nameof(IsEnglish));
            }
        }

        /// <summary>语言被真正应用后的回调。</summary>
        public event Action<string> LanguageApplied;

        private void Apply(string lang)
        {
            if (_lang == lang) return;
            _lang = lang;

            // The setting is saved before the platform switch and the event run, so their handlers
            // already see the new Lang.
            MainSettings.Default.Lang = lang;
            MainSettings.Default.Save();

            CurrentPlatform.ChangeLanguage?.Invoke(lang);
            LanguageApplied?.Invoke(lang);

            OnPropertyChanged(nameof(IsChinese));
            OnPropertyChanged(nameof(IsEnglish));
        }
    }
}
