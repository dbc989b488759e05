/*
 * Builds the settings window's tabs: one page group per device, each listing its parameter files
 * with an optional parser that loads the file into its settings class, plus a language page. The
 * constructor loads both groups at once. Whatever they record waits in each group's Warnings until
 * ReportLoadWarnings shows it all in one dialog. A language change switches the language first,
 * then refreshes the groups' texts and the language page header.
 */
using System.IO;
using System.Windows;
using Emulator.Parameters.Dofs;
using Emulator.Parameters.Turntable;
using MotionHost.Core;
using ValteNo.CommonModule.Json;

namespace Emulator.Settings;

//设置窗口视图模型：持有六维/转台两组页面组、语言页，以及统一的加载警告汇总弹窗
public sealed class SettingsWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Shaped like a MessageBox.Show call (text, caption, buttons, icon) and also passed on to both
    /// page groups.
    /// </summary>
    private readonly Func<string, string, MessageBoxButton, MessageBoxImage, MessageBoxResult> _notify;
    private readonly List<SettingsPageGroupViewModel> _groups;
    private int _selectedIndex;

    public SettingsWindowViewModel(Func<string, string, MessageBoxButton, MessageBoxImage, MessageBoxResult> notify)
    {
        _notify = notify;
        var sixAxisDir = JsonStorage.DefaultStorageDirectory;
        var turntableDir = Parameters.Turntable.TurntableIPAddressSettings.ParameterDirectory;

        // Each entry is a display key, a full file path and a parser; Washout is given no parser.
        var sixAxisGroup = new SettingsPageGroupViewModel("LangResSettingsGroupSixAxis",
        [
            ("GeneralParas", Path.Combine(sixAxisDir, "GeneralParas.json"), json => new GeneralParasSettings().LoadFromJson(json)),
            ("Hardware", Path.Combine(sixAxisDir, "Hardware.json"), json => new HardwareSettings().LoadFromJson(json)),
            ("IPAddress", Path.Combine(sixAxisDir, "IPAddress.json"), json => new IPAddressSettings().LoadFromJson(json)),
            ("Washout", Path.Combine(sixAxisDir, "Washout.json"), null),
            ("HomePulse", Path.Combine(sixAxisDir, "HomePulse.json"), json => new HomePulseSettings().LoadFromJson(json)),
            ("License", Path.Combine(sixAxisDir, "License.json"), json => new LicenseSettings().LoadFromJson(json)),
        ], notify);

        // The turntable IP file path uses the six-axis directory, while the other two turntable
        // files come from the turntable folder.
        var turntableGroup = new SettingsPageGroupViewModel("LangResSettingsGroupTurntable",
        [
            ("GeneralParas", Path.Combine(turntableDir, "GeneralParas.json"), json => new TurntableGeneralParasSettings().LoadFromJson(json)),
            ("Hardware", Path.Combine(turntableDir, "Hardware.json"), json => new TurntableHardwareSettings().LoadFromJson(json)),
            ("TurntableIPAddress", Path.Combine(sixAxisDir, "TurntableIPAddress.json"), json => new TurntableIPAddressSettings().LoadFromJson(json)),
        ], notify);

        // Only the two page groups are kept, for loading, warnings and relabeling; the language
        // page is handled on its own.
        _groups = [sixAxisGroup, turntableGroup];
        LanguagePage = new LanguageSettingsPageViewModel(ApplyLanguage);
        // The tab order fixes what SelectedIndex means: 0 six-axis, 1 turntable, 2 language.
        Tabs = [sixAxisGroup, turntableGroup, LanguagePage];

        foreach (var group in _groups)
            group.Load();
    }

    //选项卡：三个选项卡（六维级页面组 / 转台级页面组 / 语言页）
    public IReadOnlyList<object> Tabs { get; }

    public LanguageSettingsPageViewModel LanguagePage { get; }

    public int SelectedIndex
    {
        get => _selectedIndex;
        // PropertyChanged is raised only on a real change, so setting the same index twice
        // notifies once.
        set { if (_selectedIndex == value) return; _selectedIndex = value; OnPropertyChanged(nameof(SelectedIndex)); }
    }

    //合并两个页面组的加载警告，统一弹窗展示后清空，杜绝信息遗漏
    public void ReportLoadWarnings()
    {
        var messages = _groups.SelectMany(g => g.Warnings).ToList();
        // Shows no dialog when neither group has warnings.
        if (messages.Count == 0) return;
        // The messages were already copied by ToList, so clearing here does not empty the dialog
        // text, and a repeated call finds nothing to show.
        foreach (var group in _groups)
            group.Warnings.Clear();
        // Messages are joined with CRLF, one per line; for example, two six-axis warnings and one
        // turntable warning give a three-line body.
        _notify(string.Join("\r\n", messages), LanguageChanger.Text("LangResSettingsDialogReadTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void ApplyLanguage(string lang)
    {
        // The language is switched first, so the refresh calls below read the new texts.
        LanguageChanger.ChangeLanguage(lang);
        foreach (var group in _groups) group.RefreshLocalizedText();
        LanguagePage.RefreshHeader();
    }
}
