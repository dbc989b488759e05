namespace Emulator.Settings;

/// <summary>
/// Language options of the settings dialog.
/// </summary>
public sealed class LanguageSettingsPageViewModel : MotionHost.Core.ViewModelBase
{
    private readonly Action<string> _onApplied;

    private string _lang;

    /// <summary>
    /// onApplied is invoked with the new code after the choice is saved.
    /// </summary>
    public LanguageSettingsPageViewModel(Action<string> onApplied)
    {
        _onApplied = onApplied;
        _lang = LanguageChanger.ResolveLang();
    }

    public string Header => LanguageChanger.Text("LangResMenuLanguages");

    /// <summary>
    /// True when Chinese is selected; setting to true applies Chinese.
    /// </summary>
    public bool IsChinese
    {
        get => _lang == "chs";
        set
        {
            // Setting a flag to false does not apply anything; only selecting the other language
            // changes it.
            if (IsChinese == value)
                return;

            if (value)
                Apply("chs");

            OnPropertyChanged(nameof(IsChinese));
        }
    }

    /// <summary>
    /// True when English is selected; setting to true applies English.
    /// </summary>
    public bool IsEnglish
    {
        get => _lang == "en";
        set
        {
            if (IsEnglish == value)
                return;

            if (value)
                Apply("en");

            OnPropertyChanged(nameof(IsEnglish));
        }
    }

    public void RefreshHeader() => OnPropertyChanged(nameof(Header));

    /// <summary>
    /// Saves to settings before notifying, then raises both flags so the paired radio buttons stay
    /// in sync.
    /// </summary>
    private void Apply(string lang)
    {
        if (_lang == lang)
            return;

        _lang = lang;
        EmulatorSettings.Default.Lang = lang;
        EmulatorSettings.Default.Save();
        _onApplied(lang);

        OnPropertyChanged(nameof(IsChinese));
        OnPropertyChanged(nameof(IsEnglish));
    }
}
