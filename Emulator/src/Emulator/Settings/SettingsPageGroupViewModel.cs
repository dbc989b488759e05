/*
 * Groups several settings pages, each backed by one JSON file, and loads, checks and saves them
 * together in either a simple per-field mode or a raw JSON text mode. Load reads every file into
 * its page's JsonText and records that text as the last synced copy. Read and Save first commit
 * simple-mode field edits back into JSON, then compare against or write the files. Save checks
 * every non-blank page (JSON syntax, then the optional semantic probe) before writing any file,
 * and writes each one through a temporary file that replaces the target. Every prompt goes through
 * the injected notify delegate.
 */
using System.IO;
using System.Text;
using System.Windows;
using MotionHost.Core;
using MotionHost.ViewModels.MotionSettings;
using Prism.Commands;
using Serilog;

namespace Emulator.Settings;

public sealed class SettingsPageGroupViewModel : ViewModelBase
{
    /// <summary>
    /// One entry per page, in the order given to the constructor; each pairs a page view model with
    /// its file path and the text last read from or written to that file.
    /// </summary>
    private readonly List<PageFile> _files;
    /// <summary>
    /// Every dialog goes through this callback (text, title, buttons, icon); Read uses its result
    /// to decide whether to discard unsaved edits.
    /// </summary>
    private readonly Func<string, string, MessageBoxButton, MessageBoxImage, MessageBoxResult> _notify;

    /// <summary>
    /// Filled by Load, which clears it first; Read shows the collected messages in one dialog and
    /// then clears them.
    /// </summary>
    public List<string> Warnings { get; } = new();

    public SettingsPageGroupViewModel(string headerResourceKey,
        IReadOnlyList<(string PageKey, string FilePath, Action<string>? SemanticProbe)> pages,
        Func<string, string, MessageBoxButton, MessageBoxImage, MessageBoxResult> notify)
    {
        HeaderResourceKey = headerResourceKey;
        _notify = notify;

        // Each page starts with an empty field metadata set; its fields are built from its JSON
        // text later, through RebuildFieldsIfNeeded.
        _files = pages.Select(p => new PageFile
        {
            PageKey = p.PageKey,
            Page = new MotionSettingsPageViewModel(p.PageKey, FieldMetadataSet.Empty),
            FilePath = p.FilePath,
            SemanticProbe = p.SemanticProbe
        }).ToList();
        // Same order as _files, so Pages[i] is _files[i].Page.
        Pages = _files.Select(f => f.Page).ToArray();

        ToggleSimpleModeCommand = new DelegateCommand(ToggleSimpleMode);
        ReadCommand = new DelegateCommand(Read);
        SaveCommand = new DelegateCommand(Save);
    }

    public string HeaderResourceKey { get; }

    public string Header => LanguageChanger.Text(HeaderResourceKey);

    public IReadOnlyList<MotionSettingsPageViewModel> Pages { get; }

    /// <summary>
    /// Call after the UI language changes so the header and every page's field names are read again
    /// from resources.
    /// </summary>
    public void RefreshLocalizedText()
    {
        OnPropertyChanged(nameof(Header));
        foreach (var page in Pages)
            page.RefreshDisplayNames();
    }

    /// <summary>
    /// Starts in simple mode; Load leaves it when any file fails to parse.
    /// </summary>
    private bool _isSimpleMode = true;

    public bool IsSimpleMode
    {
        get => _isSimpleMode;
        private set
        {
            if (_isSimpleMode == value) return;
            _isSimpleMode = value;
            OnPropertyChanged(nameof(IsSimpleMode));
        }
    }

    public DelegateCommand ToggleSimpleModeCommand { get; }
    public DelegateCommand ReadCommand { get; }
    public DelegateCommand SaveCommand { get; }

    #region 读取/保存

    /// <summary>
    /// A missing file or a read exception yields empty text plus a warning instead of throwing, and
    /// the loop goes on to the remaining files.
    /// </summary>
    public void Load()
    {
        Warnings.Clear();
        var formatConversionErrors = new List<string>();

        foreach (var file in _files)
        {
            string text;
            try
            {
                if (File.Exists(file.FilePath))
                {
                    text = File.ReadAllText(file.FilePath);
                }
                else
                {
                    text = "";
                    Warnings.Add(file.Page.Title + ": " + string.Format(LanguageChanger.Text("LangResSettingsFileMissing"), file.FilePath));
                }
            }
            catch (Exception ex)
            {
                text = "";
                Warnings.Add(file.Page.Title + ": " + string.Format(LanguageChanger.Text("LangResSettingsReadFailed"), ex.Message));
                Log.Warning(ex, "Failed to read emulator settings file {File}", file.FilePath);
            }

            // LastSyncedText is set to the text just loaded, so HasUnsavedChanges stays false
            // until the page is edited.
            file.Page.JsonText = text;
            file.Page.InvalidateFields();
            file.LastSyncedText = text;

            // Parse errors are gathered only in simple mode, and blank text counts as valid.
            if (IsSimpleMode && !string.IsNullOrWhiteSpace(text))
            {
                var formatError = MotionJson.GetJsonError(text);
                if (formatError != null)
                    formatConversionErrors.Add($"{file.Page.Title} ({Path.GetFileName(file.FilePath)}): {formatError}");
            }
        }

        if (!IsSimpleMode)
            return;

        // A single unparsable file switches the whole group to JSON mode and adds its errors to
        // Warnings; the pages rebuild their fields only when every file parses.
        if (formatConversionErrors.Count > 0)
        {
            IsSimpleMode = false;
            Warnings.AddRange(formatConversionErrors);
        }
        else
        {
            foreach (var file in _files)
                file.Page.RebuildFieldsIfNeeded();
        }
    }

    private void Read()
    {
        // Committing first copies field edits into JsonText, so the unsaved-changes check below
        // sees them.
        if (IsSimpleMode && !TryCommitSimpleModeToJson(out var commitErrors))
        {
            ShowErrors(LanguageChanger.Text("LangResSettingsCannotRead"), commitErrors);
            return;
        }

        // Reloading overwrites every JsonText, so if any page differs from its last synced text
        // the user must answer Yes before continuing.
        if (HasUnsavedChanges() && _notify(LanguageChanger.Text("LangResSettingsDiscardUnsaved"),
                LanguageChanger.Text("LangResSettingsDialogReadTitle"), MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        Load();

        // Each warning from Load goes on its own line of one dialog.
        if (Warnings.Count > 0)
        {
            var details = string.Join("\r\n", Warnings);
            Warnings.Clear();
            _notify(details, LanguageChanger.Text("LangResSettingsDialogReadTitle"), MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Compares text only, so an edit that is later undone counts as unchanged.
    /// </summary>
    private bool HasUnsavedChanges() => _files.Any(f => f.Page.JsonText != f.LastSyncedText);

    private void Save()
    {
        if (IsSimpleMode && !TryCommitSimpleModeToJson(out var commitErrors))
        {
            ShowErrors(LanguageChanger.Text("LangResSettingsCannotSave"), commitErrors);
            return;
        }

        // The validation pass covers every page before anything is written, so one bad page stops
        // all files from being saved. Blank pages are skipped here and in the write pass, which
        // leaves their files untouched.
        var errors = new List<string>();
        foreach (var file in _files)
        {
            var text = file.Page.JsonText;
            if (string.IsNullOrWhiteSpace(text))
                continue;

            var jsonError = MotionJson.GetJsonError(text);
            if (jsonError != null)
            {
                errors.Add($"{file.Page.Title} ({Path.GetFileName(file.FilePath)}): {jsonError}");
                continue;
            }

            // The probe receives the JSON text and reports a problem by throwing; the exception
            // message becomes that page's error line.
            if (file.SemanticProbe == null)
                continue;

            try
            {
                file.SemanticProbe(text);
            }
            catch (Exception ex)
            {
                errors.Add($"{file.Page.Title} ({Path.GetFileName(file.FilePath)}): {ex.Message}");
            }
        }

        if (errors.Count > 0)
        {
            ShowErrors(LanguageChanger.Text("LangResSettingsCannotSave"), errors);
            return;
        }

        // Counts files written before a failure; it is passed as the second argument of the
        // save-failed format string.
        var saved = 0;
        try
        {
            foreach (var file in _files)
            {
                var text = file.Page.JsonText;
                if (string.IsNullOrWhiteSpace(text))
                    continue;

                // The target directory is created if it is missing; FilePath must contain a
                // directory part.
                Directory.CreateDirectory(Path.GetDirectoryName(file.FilePath)!);

                // Writing a sibling .tmp file and then moving it over the target with overwrite
                // means a failed write leaves the previous file content in place.
                var tempPath = file.FilePath + ".tmp";
                try
                {
                    File.WriteAllText(tempPath, text, Utf8NoBom);
                    File.Move(tempPath, file.FilePath, true);
                }
                catch
                {
                    // On failure the temp file is removed where possible and the exception is
                    // rethrown, which ends the whole loop; files already written stay written.
                    try
                    {
                        File.Delete(tempPath);
                    }
                    catch
                    {
                        /* cleanup only */
                    }

                    throw;
                }

                // Set only after a successful move, so a file that failed keeps counting as
                // unsaved.
                file.LastSyncedText = text;
                saved++;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to save emulator settings");
            _notify(string.Format(LanguageChanger.Text("LangResSettingsSaveFailed"), ex.Message, saved),
                LanguageChanger.Text("LangResSettingsDialogSaveTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        _notify(LanguageChanger.Text("LangResSettingsSaved"), LanguageChanger.Text("LangResSettingsDialogSaveTitle"),
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// UTF-8 without a byte order mark.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    #endregion

    #region 简易模式

    /// <summary>
    /// Leaving simple mode commits fields to JSON and is refused if any field is invalid. Entering
    /// it requires every non-blank page to parse, and only then rebuilds the fields.
    /// </summary>
    private void ToggleSimpleMode()
    {
        if (IsSimpleMode)
        {
            if (!TryCommitSimpleModeToJson(out var errors))
            {
                ShowErrors(LanguageChanger.Text("LangResSettingsCannotSwitchMode"), errors);
                return;
            }

            IsSimpleMode = false;
        }
        else
        {
            var errors = new List<string>();
            foreach (var file in _files)
            {
                if (string.IsNullOrWhiteSpace(file.Page.JsonText))
                    continue;

                var error = MotionJson.GetJsonError(file.Page.JsonText);
                if (error != null)
                    errors.Add(file.Page.Title + ": " + error);
            }

            if (errors.Count > 0)
            {
                ShowErrors(LanguageChanger.Text("LangResSettingsCannotSwitchSimpleMode"), errors);
                return;
            }

            foreach (var file in _files)
                file.Page.RebuildFieldsIfNeeded();

            IsSimpleMode = true;
        }
    }

    private bool TryCommitSimpleModeToJson(out IReadOnlyList<string> errors)
    {
        var errorList = new List<string>();
        var ok = true;
        // &= does not short-circuit, so every page is committed even after one fails, and
        // errorList collects the errors of all pages.
        foreach (var file in _files)
            ok &= file.Page.TryCommitToJson(errorList);
        errors = errorList;
        return ok;
    }

    private void ShowErrors(string title, IReadOnlyList<string> errors)
    {
        // The prefix comes from application resources when one is available; otherwise a built-in
        // fallback string is used.
        var prefix = Application.Current?.TryFindResource("LangResSimpleModeFieldErrors") as string ?? "以下字段的值无效:";
        _notify(prefix + "\r\n" + string.Join("\r\n", errors), title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    #endregion

    private sealed class PageFile
    {
        public required string PageKey { get; init; }
        public required MotionSettingsPageViewModel Page { get; init; }
        public required string FilePath { get; init; }
        public Action<string>? SemanticProbe { get; init; }
        public string LastSyncedText { get; set; } = "";
    }
}
