/*
 * Holds a motion device's seven settings files as JSON text pages, reads them from the device,
 * writes them back and exports a fresh device read to a chosen folder. Each page is a
 * MotionSettingsPageViewModel, and the <PageKey>Text string properties forward to the page's
 * JsonText. In simple mode the pages are edited as field cards, and switching views, writing and
 * exporting commit the cards to JSON first. After each successful read or write the page texts are
 * copied into _syncedTexts, which HasUnsavedChanges compares against. The IsReading, IsWriting and
 * IsExporting flags combine into IsBusy, which the read, export and write commands check before
 * they can run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using MessageBox.Shared;
using MotionHost.ViewModels.CrossPlatform;
using MotionHost.ViewModels.Toasts;
using MotionHost.Core;
using MotionHost.Core.DataStruct;
using MotionHost.Devices;
using MotionHost.Maintenance;
using MotionHost.ViewModels.MotionSettings;
using Prism.Commands;

namespace MotionHost.ViewModels
{
    /// <summary>
    /// Implements IDataErrorInfo so that a binding to one of the &lt;PageKey&gt;Text facades gets a
    /// JSON syntax error message through the indexer below.
    /// </summary>
    public class MotionSettingsViewModel : ViewModelBase, IDataErrorInfo
    {
        // One helper VM per settings file. Order matters: read / save iterate
        // Pages in this order, so JSON errors surface in a predictable sequence.
        private readonly MotionSettingsPageViewModel _generalParas = new MotionSettingsPageViewModel("GeneralParas");
        /// <summary>
        /// Each page key is also the stem of its facade property name: the constructor and the
        /// indexer append "Text", so "Hardware" maps to HardwareText. Renaming a key without
        /// renaming its property stops change relay and validation for that tab.
        /// </summary>
        private readonly MotionSettingsPageViewModel _hardware = new MotionSettingsPageViewModel("Hardware");
        private readonly MotionSettingsPageViewModel _model3D = new MotionSettingsPageViewModel("Model3D");
        private readonly MotionSettingsPageViewModel _ipAddress = new MotionSettingsPageViewModel("IPAddress");
        private readonly MotionSettingsPageViewModel _washout = new MotionSettingsPageViewModel("Washout");
        private readonly MotionSettingsPageViewModel _homePulse = new MotionSettingsPageViewModel("HomePulse");
        private readonly MotionSettingsPageViewModel _license = new MotionSettingsPageViewModel("License");

        private double fontSize = 14;
        private bool isSimpleMode = true;
        /// <summary>
        /// Keyed by PageKey with ordinal comparison. It is empty until the first successful read or
        /// write, so before then every page counts as unsaved.
        /// </summary>
        private readonly Dictionary<string, string> _syncedTexts = new(StringComparer.Ordinal);
        private ToastManager toastManager = ToastManager.Default;

        /// <summary>
        /// Pages is filled from the seven page fields in the order they are declared, and one
        /// JsonText listener is attached to each page.
        /// </summary>
        public MotionSettingsViewModel(MotionBase motionBase)
        {
            MotionBase = motionBase;
            Pages =
            [
                _generalParas,
                _hardware,
                _model3D,
                _ipAddress,
                _washout,
                _homePulse,
                _license
            ];

            // Other views still bind to the string properties
            // (GeneralParasText, IPAddressText, ...). Keep them as thin facades
            // over the helper VMs so that OnPropertyChanged(<name>Text) keeps
            // firing when a page's text changes.
            foreach (MotionSettingsPageViewModel page in Pages)
            {
                // Computed once per page and captured by the handler, so each page raises only its
                // own facade name, e.g. "Washout" raises "WashoutText".
                string facadeName = page.PageKey + "Text";
                page.PropertyChanged += (_, e) =>
                {
                    // Only JsonText changes are relayed. Other page properties, such as the field
                    // cards, do not notify the facades.
                    if (e.PropertyName == nameof(MotionSettingsPageViewModel.JsonText))
                    {
                        OnPropertyChanged(facadeName);
                    }
                };
            }
        }

        private int selectedIndex;
        /// <summary>
        /// Replaced by a new instance at the start of each ReadAsync and WriteAsync call and
        /// disposed on their success paths.
        /// </summary>
        private MotionTFTPSettings _motionTftpSettings;

        private MessageBoxManager messageBoxManager;

        private bool alreadyRead;
        private bool isReading;
        private bool isWriting;
        private bool isExporting;
        private AsyncDelegateCommand readCommand;
        private AsyncDelegateCommand exportCommand;
        /// <summary>
        /// Optional supplier used by ReadDeviceForExportAsync in place of a real device read. When
        /// it is null, export reads the device itself.
        /// </summary>
        private Func<Task<MotionTFTPSettings>> readDeviceForExport;
        private AsyncDelegateCommand writeCommand;

        /// <summary>
        /// Looks up a localized string and falls back to the key itself, so a missing entry "X"
        /// shows "X" rather than nothing. It also returns the key when the platform has no
        /// GetResource delegate or the resource is not a string.
        /// </summary>
        private static string L(string key)
        {
            Func<string, object> getResource = CrossPlatform.CurrentPlatform.GetResource;
            return getResource?.Invoke(key) as string ?? key;
        }

        /// <summary>
        /// Like L but with no fallback: it returns null when the resource is missing or not a
        /// string. String concatenation in the callers turns that null into an empty piece of text.
        /// </summary>
        private static string Res(string key)
        {
            Func<string, object> getResource = CrossPlatform.CurrentPlatform.GetResource;
            return getResource?.Invoke(key) as string;
        }
        /// <summary>Underlying device motion object (IP, port, etc.).</summary>
        public MotionBase MotionBase { get; }
        /// <summary>
        /// Every dialog in this class goes through this manager with ?., so while it is null
        /// messages are silently skipped and ConfirmExportWithoutUnsavedChangesAsync answers no.
        /// </summary>
        public MessageBoxManager MessageBoxManager
        {
            get => messageBoxManager;
            set
            {
                if (Equals(messageBoxManager, value))
                {
                    return;
                }
                messageBoxManager = value;
                OnPropertyChanged(nameof(ToggleSimpleModeCommand));
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Seven helper VMs, one per tab.
        /// </summary>
        public IReadOnlyList<MotionSettingsPageViewModel> Pages { get; }
        /// <summary>General parameter file (GeneralParas.json).</summary>
        public string GeneralParasText
        {
            get => _generalParas.JsonText;
            set
            {
                // The ordinal compare skips sets that would not change the page text, so no change
                // notification is raised for them. Every facade below follows the same pattern.
                if (string.Equals(GeneralParasText, value, StringComparison.Ordinal))
                {
                    return;
                }
                _generalParas.JsonText = value;
                OnPropertyChanged();
            }
        }
        /// <summary>Hardware parameter file (Hardware.json).</summary>
        public string HardwareText
        {
            get => _hardware.JsonText;
            set
            {
                if (string.Equals(HardwareText, value, StringComparison.Ordinal))
                {
                    return;
                }
                _hardware.JsonText = value;
                OnPropertyChanged();
            }
        }
        /// <summary>Model parameter file (Model3D.json).</summary>
        public string Model3DText
        {
            get => _model3D.JsonText;
            set
            {
                if (string.Equals(Model3DText, value, StringComparison.Ordinal))
                {
                    return;
                }
                _model3D.JsonText = value;
                OnPropertyChanged();
            }
        }
        /// <summary>Network configuration file (IPAddress.json).</summary>
        public string IPAddressText
        {
            get => _ipAddress.JsonText;
            set
            {
                if (string.Equals(IPAddressText, value, StringComparison.Ordinal))
                {
                    return;
                }
                _ipAddress.JsonText = value;
                OnPropertyChanged();
            }
        }
        /// <summary>Washout parameter file (Washout.json).</summary>
        public string WashoutText
        {
            get => _washout.JsonText;
            set
            {
                if (string.Equals(WashoutText, value, StringComparison.Ordinal))
                {
                    return;
                }
                _washout.JsonText = value;
                OnPropertyChanged();
            }
        }
        /// <summary>Home pulse parameter file (HomePulse.json).</summary>
        public string HomePulseText
        {
            get => _homePulse.JsonText;
            set
            {
                if (string.Equals(HomePulseText, value, StringComparison.Ordinal))
                {
                    return;
                }
                _homePulse.JsonText = value;
                OnPropertyChanged();
            }
        }
        /// <summary>License / authorisation file.</summary>
        public string LicenseText
        {
            get => _license.JsonText;
            set
            {
                if (string.Equals(LicenseText, value, StringComparison.Ordinal))
                {
                    return;
                }
                _license.JsonText = value;
                OnPropertyChanged();
            }
        }
        /// <summary>Font size (display preference).</summary>
        public double FontSize
        {
            get => fontSize;
            set
            {
                if (fontSize == value)
                {
                    return;
                }
                fontSize = value;
                OnPropertyChanged();
            }
        }
        public int SelectedIndex
        {
            get => selectedIndex;
            set
            {
                if (selectedIndex == value)
                {
                    return;
                }
                selectedIndex = value;
                OnPropertyChanged();
            }
        }
        /// <inheritdoc />
        public string Error { get => ""; }
        /// <inheritdoc />
        public string this[string name]
        {
            get
            {
                // The binding asks by property name, and the name is matched back to a page as
                // PageKey + "Text". Any other name, such as FontSize, gets null, which means no
                // error.
                MotionSettingsPageViewModel page = Pages.FirstOrDefault(p => p.PageKey + "Text" == name);
                // Only syntax is checked here. The page text is not committed or changed.
                return page is null ? null : Validate(page.JsonText);
            }
        }

        private static string Validate(string json)
        {
            // Blank text is not reported as an error while editing. CheckJsonAndShowMessage treats
            // blank text as an error only when the user writes.
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            try
            {
                // Invalid JSON is handled through the JsonException caught below. Exceptions of
                // any other type are not caught here.
                CheckJson(json);
                return null;
            }
            catch (JsonException e)
            {
                // Example: the localized heading, then ".", a line break and the parser's message
                // with its position. If the heading resource is missing, only "." and the parser
                // message remain.
                return Res("LangResJsonSyntaxError") + ".\r\n" + e.Message;
            }
        }

        /// <summary>
        /// True when each page is shown as field cards; false when the pages
        /// are shown as JSON text.
        /// </summary>
        public bool IsSimpleMode
        {
            get => isSimpleMode;
            private set
            {
                if (isSimpleMode == value)
                {
                    return;
                }
                isSimpleMode = value;
                // The command property is raised as well, so bindings that read
                // ToggleSimpleModeCommand are refreshed when the mode flips.
                OnPropertyChanged(nameof(ToggleSimpleModeCommand));
                OnPropertyChanged();
            }
        }

        private DelegateCommand toggleSimpleModeCommand;

        /// <summary>
        /// Created lazily on first access and then reused, so every binding gets the same command
        /// instance.
        /// </summary>
        public DelegateCommand ToggleSimpleModeCommand
            => toggleSimpleModeCommand ??= new DelegateCommand(ToggleSimpleMode);

        /// <summary>
        /// Toggles between the field-card view and the JSON text view.
        /// Leaving the field view commits the cards to JSON first; entering it
        /// is refused while any page holds invalid JSON.
        /// </summary>
        private void ToggleSimpleMode()
        {
            // When in simple mode, the cards must be written back to JSON before the text view is
            // shown. Otherwise the cards must be rebuilt from valid JSON. Either failure leaves
            // the mode unchanged.
            if (IsSimpleMode)
            {
                // Simple -> Text: commit the card values into each page's JSON text.
                if (!TryCommitSimpleModeToJson(out IReadOnlyList<string> errors))
                {
                    ShowFieldErrors(errors);
                    return;
                }
            }
            else if (!TryBuildSimpleModeFields(showMessage: true))
            {
                return;
            }

            // Reached only when the commit or the rebuild succeeded, so the view never shows a
            // mode whose content failed to prepare.
            IsSimpleMode = !IsSimpleMode;
        }

        /// <summary>
        /// Checks every page's JSON text and, only when all are valid, rebuilds
        /// the field cards. Stops at the first page whose JSON is invalid.
        /// </summary>
        private bool TryBuildSimpleModeFields(bool showMessage)
        {
            // The first pass only validates. No page is rebuilt unless every page parses, so the
            // cards never mix fresh and stale pages.
            foreach (MotionSettingsPageViewModel page in Pages)
            {
                // A null result means the text parsed. Any other value is the reason it failed.
                string error = MotionJson.GetJsonError(page.JsonText);
                if (error is not null)
                {
                    if (showMessage)
                    {
                        // Reuse the JSON error dialog (title + reason).
                        CheckJsonAndShowMessage(page.Title, page.JsonText);
                    }
                    else
                    {
                        // A read may be parsing a device's own unexpected JSON;
                        // log it rather than surprising the admin with a dialog
                        // they did not ask for. The card view simply stays off.
                        Serilog.Log.Warning(
                            "Page {Page} has invalid json, staying in raw text mode: {Error}",
                            page.PageKey, error);
                    }
                    return false;
                }
            }

            foreach (MotionSettingsPageViewModel page in Pages)
            {
                // This second pass runs only after every page passed the check above.
                page.RebuildFieldsIfNeeded();
            }

            return true;
        }

        /// <summary>
        /// Commits every page's field cards to its JSON text, collecting the
        /// per-field errors of all pages.
        /// </summary>
        public bool TryCommitSimpleModeToJson(out IReadOnlyList<string> errors)
        {
            List<string> allErrors = new List<string>();
            bool ok = true;

            foreach (MotionSettingsPageViewModel page in Pages)
            {
                // Uses &= rather than && so that every page still commits and adds its errors
                // after an earlier page fails. For example, if Hardware fails, Washout is still
                // committed, and the dialog lists the errors of both.
                ok &= page.TryCommitToJson(allErrors);
            }

            errors = allErrors;
            return ok;
        }

        private void ShowFieldErrors(IReadOnlyList<string> errors)
        {
            // The localized header comes first, followed by one line per field error collected by
            // TryCommitSimpleModeToJson.
            string header = Res("LangResSimpleModeFieldErrors");
            MessageBoxViewModel message = new()
            {
                Title = Res("LangResInvalidValue"),
                Message = header + "\r\n" + string.Join("\r\n", errors)
            };

            message.ButtonBehaviors.Add(new ButtonBehavior
            {
                ButtonContent = Res("LangResOK"),
                IsDefault = true,
                ClickAction = () => MessageBoxManager?.CloseMessageBox(message),
            });

            MessageBoxManager?.ShowMessageBox(message);
        }

        /// <summary>
        /// Rebuilds every field card's caption from the current culture's
        /// resource dictionary. Called when the language changes, because a
        /// card's display name is resolved once at build time.
        /// </summary>
        public void RefreshFieldDisplayNames()
        {
            // Must be called after the culture changes. The pages keep the captions they resolved
            // when their cards were built.
            foreach (MotionSettingsPageViewModel page in Pages)
            {
                page.RefreshDisplayNames();
            }
        }

        /// <summary>
        /// Set to true only at the end of a successful ReadAsync, and never reset in this class.
        /// ExportCommand is raised because its CanExecute depends on this flag.
        /// </summary>
        public bool AlreadyRead
        {
            get => alreadyRead;
            private set
            {
                if (alreadyRead == value) return;
                alreadyRead = value;
                // Without this notification the export button would stay disabled after the first
                // read until some other observed property changed.
                OnPropertyChanged(nameof(ExportCommand));
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Stores each page's current text as the synced baseline. It is called only after a read
        /// or a write has succeeded, and by the test hook.
        /// </summary>
        private void CaptureSyncedTexts()
        {
            foreach (MotionSettingsPageViewModel page in Pages)
            {
                _syncedTexts[page.PageKey] = page.JsonText;
            }
        }

        /// <summary>
        /// True when any tab's current text differs from the snapshot taken after
        /// the last successful read or write. Does not reparse JSON or rebuild
        /// field cards.
        /// </summary>
        internal bool HasUnsavedChanges =>
            Pages.Any(p => !_syncedTexts.TryGetValue(p.PageKey, out string synced)
                || !string.Equals(synced, p.JsonText, StringComparison.Ordinal));

        /// <summary>Test hook to simulate a post-read snapshot.</summary>
        internal void Test_MarkSynced() => CaptureSyncedTexts();

        /// <summary>Test hook to enable export without invoking <see cref="ReadAsync"/>.</summary>
        internal void Test_SetAlreadyRead(bool value = true) => AlreadyRead = value;

        public ToastManager ToastManager
        {
            get => toastManager;
            set
            {
                if (Equals(toastManager, value))
                {
                    return;
                }
                toastManager = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Each busy flag raises all three command properties and IsBusy, so every button's enabled
        /// state is re-evaluated when any operation starts or ends.
        /// </summary>
        public bool IsReading
        {
            get => isReading;
            private set
            {
                if (isReading == value)
                {
                    return;
                }

                isReading = value;
                OnPropertyChanged(nameof(IsBusy));
                OnPropertyChanged(nameof(ReadCommand));
                OnPropertyChanged(nameof(ExportCommand));
                OnPropertyChanged(nameof(WriteCommand));
                OnPropertyChanged();
            }
        }
        public bool IsWriting
        {
            get => isWriting;
            private set
            {
                if (isWriting == value)
                {
                    return;
                }

                isWriting = value;
                OnPropertyChanged(nameof(IsBusy));
                OnPropertyChanged(nameof(ReadCommand));
                OnPropertyChanged(nameof(ExportCommand));
                OnPropertyChanged(nameof(WriteCommand));
                OnPropertyChanged();
            }
        }
        public bool IsExporting
        {
            get => isExporting;
            private set
            {
                if (isExporting == value)
                {
                    return;
                }

                isExporting = value;
                OnPropertyChanged(nameof(IsBusy));
                OnPropertyChanged(nameof(ReadCommand));
                OnPropertyChanged(nameof(ExportCommand));
                OnPropertyChanged(nameof(WriteCommand));
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Any single running operation blocks the others, because each command's CanExecute
        /// requires !IsBusy.
        /// </summary>
        public bool IsBusy => IsReading || IsWriting || IsExporting;

        /// <summary>Test hook for <see cref="IsBusy"/> combinations.</summary>
        internal void Test_SetBusy(bool reading = false, bool writing = false, bool exporting = false)
        {
            // The flags are set in sequence, so each assignment raises its own notifications.
            IsReading = reading;
            IsWriting = writing;
            IsExporting = exporting;
        }

        /// <summary>
        /// Enabled only while the device reports a connection and no operation is running.
        /// </summary>
        public AsyncDelegateCommand ReadCommand
            => readCommand ??= new AsyncDelegateCommand(ReadAsync, () => MotionBase.IsConnected && !IsBusy)
               .ObservesProperty(() => MotionBase.IsConnected)
               .ObservesProperty(() => IsReading)
               .ObservesProperty(() => IsWriting);
        /// <summary>
        /// Builds a settings reader from the device address, reads all files off the UI thread,
        /// loads them into the pages and applies the device metadata. If simple mode is on, it then
        /// rebuilds the cards. It then records the synced snapshot and enables export.
        /// </summary>
        public async Task ReadAsync()
        {
            // Set before the await so that the commands are disabled for the whole read, including
            // the background part.
            IsReading = true;
            try
            {
                _motionTftpSettings = new MotionTFTPSettings(MotionBase.MotionBaseIP, MotionBase.TFTPPort, MotionBase.TftpLocalEndPoint);
                // Read runs on the thread pool so that the UI stays responsive. Its exceptions
                // still come back through the await into the catch below.
                await Task.Run(() =>
                {
                    _motionTftpSettings.Read();
                });
                GeneralParasText = _motionTftpSettings.GeneralParasText;
                HardwareText = _motionTftpSettings.HardwareText;
                // A device with a blank Model3D file gets the built-in default text. That default
                // is then part of the snapshot taken below, so it does not count as an unsaved
                // change.
                Model3DText = string.IsNullOrWhiteSpace(_motionTftpSettings.Model3DText)
                    ? MotionTFTPSettings.CreateDefaultModel3DText()
                    : _motionTftpSettings.Model3DText;
                IPAddressText = _motionTftpSettings.IPAddressText;
                WashoutText = _motionTftpSettings.WashoutText;
                HomePulseText = _motionTftpSettings.HomePulseText;
                LicenseText = _motionTftpSettings.LicenseText;

                // Hand the device's parameter metadata to every page before the
                // simple-mode cards are built. If it is missing, the empty set is
                // used and the built-in names stay in force.
                FieldMetadataSet metadata = ParasMetaJson.TryParseDevice(_motionTftpSettings.ParasMetaText, FieldMetadataSet.Empty);
                foreach (MotionSettingsPageViewModel page in Pages)
                {
                    page.ApplyMetadata(metadata);
                }

                // A device whose files fail the card parse must not leave the view
                // claiming simple mode while showing raw JSON text.
                if (IsSimpleMode && !TryBuildSimpleModeFields(showMessage: false))
                {
                    IsSimpleMode = false;
                }

                _motionTftpSettings.Dispose();
                // Taken after all texts are loaded and the Model3D default is substituted, so
                // right after a read HasUnsavedChanges is false.
                CaptureSyncedTexts();
                AlreadyRead = true;
                ToastManager.Success(L("LangResSuccessToReadSettings"));
            }
            catch (Exception ex)
            {
                // Any failure, from connecting to parsing metadata, ends up here. AlreadyRead and
                // the snapshot then stay as they were before the read.
                Serilog.Log.Error(ex, "Failed to read motion settings");
                ShowError(Res("LangResConfigs"), AppendDetail(Res("LangResFailedToReadSettings"), ex));
            }
            finally
            {
                // Always cleared, even on failure, so the commands become usable again.
                IsReading = false;
            }
        }

        /// <summary>
        /// Joins the fixed headline with the exception reason instead of
        /// discarding it, so the message box says which cause occurred.
        /// </summary>
        private static string AppendDetail(string headline, Exception e)
        {
            // Example: the headline "Failed to read" and the exception "Timed out" give "Failed to
            // read", a line break, then "Timed out". A blank headline, for example a missing
            // resource, gives just "Timed out", and a blank exception message gives just the
            // headline.
            if (string.IsNullOrWhiteSpace(headline))
            {
                return e.Message;
            }
            if (string.IsNullOrWhiteSpace(e.Message))
            {
                return headline;
            }
            return headline + Environment.NewLine + e.Message;
        }

        /// <summary>
        /// Builds a one-button dialog whose OK button closes it. Nothing is shown while
        /// MessageBoxManager is null.
        /// </summary>
        private void ShowError(string title, string message)
        {
            MessageBoxViewModel msg = new()
            {
                Title = title,
                Message = message
            };
            msg.ButtonBehaviors.Add(new ButtonBehavior
            {
                ButtonContent = Res("LangResOK"),
                IsDefault = true,
                ClickAction = () => MessageBoxManager?.CloseMessageBox(msg),
            });
            MessageBoxManager?.ShowMessageBox(msg);
        }
        /// <summary>
        /// Requires a completed read as well as a connection and no running operation. It observes
        /// IsExporting in addition to the properties that ReadCommand observes.
        /// </summary>
        public AsyncDelegateCommand ExportCommand
            => exportCommand ??= new AsyncDelegateCommand(ExportAsync, () => AlreadyRead && MotionBase.IsConnected && !IsBusy)
               .ObservesProperty(() => AlreadyRead)
               .ObservesProperty(() => MotionBase.IsConnected)
               .ObservesProperty(() => IsReading)
               .ObservesProperty(() => IsWriting)
               .ObservesProperty(() => IsExporting);
        /// <summary>
        /// Internal setter, so only this assembly, such as its tests, can replace the device read
        /// used by export.
        /// </summary>
        internal Func<Task<MotionTFTPSettings>> ReadDeviceForExport
        {
            get => readDeviceForExport;
            set
            {
                if (Equals(readDeviceForExport, value))
                {
                    return;
                }
                readDeviceForExport = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Export writes a fresh read from the device, not the page texts, so edits that were never
        /// written would be missing from the files. The user is therefore asked to confirm when the
        /// cards fail to commit or unsaved changes exist.
        /// </summary>
        public async Task ExportAsync()
        {
            // The commit runs first and can change page texts, so HasUnsavedChanges compares the
            // committed text. If the commit fails, || skips the second check and the confirmation
            // is asked anyway.
            bool cancelled =
                (IsSimpleMode && !TryCommitSimpleModeToJson(out _))
                || HasUnsavedChanges;
            if (cancelled)
            {
                // A refusal, or a missing MessageBoxManager, turns this into a cancel.
                cancelled = !await ConfirmExportWithoutUnsavedChangesAsync();
            }
            if (cancelled)
            {
                return;
            }

            // On a platform with no folder dialog factory, export quietly does nothing.
            IOpenFolderDialog folderDialog = CurrentPlatform.CreateOpenFolderDialog?.Invoke();
            if (folderDialog is null)
            {
                return;
            }

            folderDialog.Multiselect = false;
            // ShowDialog returns a nullable bool, and != true treats both false and null as a
            // cancel.
            if (folderDialog.ShowDialog() != true)
            {
                return;
            }

            // Set only after a folder is chosen, so the time spent in the dialogs does not count
            // as busy.
            IsExporting = true;
            MotionTFTPSettings exportDevice = null;
            try
            {
                exportDevice = await ReadDeviceForExportAsync();
                WriteExportFiles(folderDialog.FolderName, exportDevice);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Failed to export motion settings to {Folder}", folderDialog.FolderName);
                ShowError(Res("LangResExport"), ex.Message);
                // The return skips the success toast. The finally block still disposes the device
                // and clears IsExporting.
                return;
            }
            finally
            {
                // exportDevice is null when the read threw, because ReadDeviceForExportAsync
                // disposes its own instance before rethrowing.
                exportDevice?.Dispose();
                IsExporting = false;
            }
            ToastManager.Success(Res("LangResSuccessToExportSettings") + "\r\n" + folderDialog.FolderName);
        }

        /// <summary>
        /// Returns an instance that has already been read and that the caller then owns and must
        /// dispose. The ReadDeviceForExport supplier is used when one is set.
        /// </summary>
        private async Task<MotionTFTPSettings> ReadDeviceForExportAsync()
        {
            if (ReadDeviceForExport is not null)
            {
                return await ReadDeviceForExport();
            }

            MotionTFTPSettings device = new(MotionBase.MotionBaseIP, MotionBase.TFTPPort, MotionBase.TftpLocalEndPoint);
            try
            {
                // Read is passed as a method group and runs off the UI thread.
                await Task.Run(device.Read);
                return device;
            }
            catch
            {
                // Disposed before rethrowing so that a failed read never leaves an open instance
                // behind with no owner.
                device.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Asks whether to export the device's files although a field card could
        /// not be committed or some edits were never written to the device.
        /// </summary>
        private async Task<bool> ConfirmExportWithoutUnsavedChangesAsync()
        {
            // Without a dialog manager the user cannot be asked, so the answer is no and the
            // export is cancelled.
            if (MessageBoxManager is null)
            {
                return false;
            }

            return await MessageBoxManager.ConfirmAsync(
                L("LangResExportUnsavedChanges"),
                L("LangResNotice"),
                L("LangResExport"),
                L("LangResCancel"));
        }

        /// <summary>
        /// Writes fixed file names into the folder, and File.WriteAllText replaces files of the
        /// same name. If one write throws, the files written before it stay and the exception goes
        /// to ExportAsync.
        /// </summary>
        private static void WriteExportFiles(string folder, MotionTFTPSettings device)
        {
            File.WriteAllText(Path.Combine(folder, "GeneralParas.json"), device.GeneralParasText);
            File.WriteAllText(Path.Combine(folder, "Hardware.json"), device.HardwareText);
            // A blank Model3D file is skipped here, although ReadAsync replaces a blank one with a
            // default. An export of such a device therefore has no Model3D.json.
            if (!string.IsNullOrWhiteSpace(device.Model3DText))
            {
                File.WriteAllText(Path.Combine(folder, "Model3D.json"), device.Model3DText);
            }
            File.WriteAllText(Path.Combine(folder, "IPAddress.json"), device.IPAddressText);
            File.WriteAllText(Path.Combine(folder, "Washout.json"), device.WashoutText);
            File.WriteAllText(Path.Combine(folder, "HomePulse.json"), device.HomePulseText);
            File.WriteAllText(Path.Combine(folder, "License.json"), device.LicenseText);
            // Info.json is always written, even though it is not one of the seven pages.
            File.WriteAllText(Path.Combine(folder, "Info.json"), device.InfoText);

            // The parameter metadata and the two code tables are part of what a
            // read brings in. Skip those that came back blank rather than
            // writing empty files.
            if (!string.IsNullOrWhiteSpace(device.ParasMetaText))
            {
                File.WriteAllText(Path.Combine(folder, "ParasMeta.json"), device.ParasMetaText);
            }
            if (!string.IsNullOrWhiteSpace(device.FaultCodesText))
            {
                File.WriteAllText(Path.Combine(folder, "FaultCodes.json"), device.FaultCodesText);
            }
            if (!string.IsNullOrWhiteSpace(device.WarningCodesText))
            {
                File.WriteAllText(Path.Combine(folder, "WarningCodes.json"), device.WarningCodesText);
            }
        }

        /// <summary>
        /// Decides whether the page texts can be written to the device, and
        /// shows the matching message when not:
        /// <para/>
        /// <list type="bullet">
        ///   <item><description>Simple mode — the field cards are committed to
        ///   each page's JSON text first. A failed commit is refused
        ///   outright.</description></item>
        ///   <item><description>Every page is then checked for valid
        ///   JSON.</description></item>
        /// </list>
        /// </summary>
        private bool TryPrepareJsonForOutput()
        {
            // All card errors are collected and shown together, while the JSON check below stops
            // at the first bad page.
            if (IsSimpleMode
                && !TryCommitSimpleModeToJson(out IReadOnlyList<string> errors))
            {
                ShowFieldErrors(errors);
                return false;
            }

            // Stop at the first invalid page and tell the admin which one needs
            // fixing.
            foreach (MotionSettingsPageViewModel page in Pages)
            {
                // Unlike the indexer's Validate, this also refuses a blank page, so an empty tab
                // blocks the write.
                if (!CheckJsonAndShowMessage(page.Title, page.JsonText))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Adds the device's write permission to the checks made by ReadCommand and observes it, so
        /// the button turns off when the device stops allowing writes.
        /// </summary>
        public AsyncDelegateCommand WriteCommand
            => writeCommand ??= new AsyncDelegateCommand(WriteAsync, () => MotionBase.IsConnected && MotionBase.IsDeviceWriteAllowed && !IsBusy)
               .ObservesProperty(() => MotionBase.IsConnected)
               .ObservesProperty(() => MotionBase.IsDeviceWriteAllowed)
               .ObservesProperty(() => IsReading)
               .ObservesProperty(() => IsWriting);
        public async Task WriteAsync()
        {
            // Checked again because WriteAsync is public and can be called without going through
            // the command's CanExecute.
            if (!MotionBase.IsDeviceWriteAllowed)
            {
                // The refusal message is built from the device's current status word.
                ShowError(Res("LangResConfigs"), DeviceWritePolicy.BuildWriteDeniedMessage(MotionBase.StatusWord));
                return;
            }

            // Runs before IsWriting is set, so any card-error or JSON-error dialog appears while
            // the commands are still idle.
            if (!TryPrepareJsonForOutput())
            {
                return;
            }

            IsWriting = true;
            try
            {
                // Copies the page texts as they stand after TryPrepareJsonForOutput, which
                // includes the cards committed in simple mode.
                _motionTftpSettings = new MotionTFTPSettings(MotionBase.MotionBaseIP, MotionBase.TFTPPort, MotionBase.TftpLocalEndPoint)
                {
                    GeneralParasText = GeneralParasText,
                    HardwareText = HardwareText,
                    Model3DText = Model3DText,
                    IPAddressText = IPAddressText,
                    WashoutText = WashoutText,
                    HomePulseText = HomePulseText,
                    LicenseText = LicenseText
                };
                // Write runs on the thread pool, and any failure comes back through the await into
                // the catch below.
                await Task.Run(() =>
                {
                    _motionTftpSettings.Write();
                });
                _motionTftpSettings.Dispose();
                // After a successful write the device holds the page texts, so they become the new
                // baseline. AlreadyRead is not set by a write.
                CaptureSyncedTexts();
                ToastManager.Success(L("LangResSuccessToSaveSettings"));
            }
            catch (Exception ex)
            {
                // On failure the snapshot is left unchanged, so the edits still count as unsaved.
                Serilog.Log.Error(ex, "Failed to write motion settings");
                ShowError(Res("LangResConfigs"), AppendDetail(Res("LangResFailedToSaveSettings"), ex));
            }
            finally
            {
                IsWriting = false;
            }
        }

        // Validates a single <c>(title, json)</c> pair and displays a message-box error if needed.
        private bool CheckJsonAndShowMessage(string title, string json)
        {
            try
            {
                // Blank text gets its own "no content" dialog naming the page, because a blank
                // page is refused here even though the parser is never run on it.
                if (string.IsNullOrWhiteSpace(json))
                {
                    MessageBoxViewModel messageBoxViewModel = new()
                    {
                        Title = Res("LangResJsonSyntaxError"),
                        Message = title + " " + "\r\n" + " " + Res("LangResNoContent"),
                    };
                    messageBoxViewModel.ButtonBehaviors.Add(new ButtonBehavior
                    {
                        ButtonContent = Res("LangResOK"),
                        IsDefault = true,
                        ClickAction = () => MessageBoxManager?.CloseMessageBox(messageBoxViewModel),
                    });
                    MessageBoxManager?.ShowMessageBox(messageBoxViewModel);
                    return false;
                }
                // A parse failure arrives as the JsonException caught below. Exceptions of any
                // other type are not caught by this method.
                CheckJson(json);
                return true;
            }
            catch (JsonException ex)
            {
                ShowJsonError(title, ex);
                return false;
            }
        }

        /// <summary>
        /// The single parse entry point shared by Validate and CheckJsonAndShowMessage.
        /// </summary>
        private static void CheckJson(string json)
        {
            MotionJson.CheckJson(json);
        }

        /// <summary>
        /// Like the blank-text dialog, it puts the page title and a line break before the parser
        /// message.
        /// </summary>
        private void ShowJsonError(string title, JsonException e)
        {
            MessageBoxViewModel messageBoxViewModel = new()
            {
                Title = Res("LangResJsonSyntaxError"),
                Message = title + " " + "\r\n" + " " + e.Message,
            };
            messageBoxViewModel.ButtonBehaviors.Add(new ButtonBehavior
            {
                ButtonContent = Res("LangResOK"),
                IsDefault = true,
                ClickAction = () => MessageBoxManager?.CloseMessageBox(messageBoxViewModel),
            });
            MessageBoxManager?.ShowMessageBox(messageBoxViewModel);
        }

        /// <summary>
        /// Built once, when the type is first used, from the names of the public fields of
        /// WashoutParameters.
        /// </summary>
        public static IReadOnlyList<string> WashoutParameterKeys { get; } =
            typeof(WashoutParameters).GetFields().Select(f => f.Name).ToArray();
    }
}
