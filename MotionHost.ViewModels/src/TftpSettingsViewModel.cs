/*
 * Lets a user view and edit six JSON configuration sections of a motion base: general parameters,
 * hardware, IP address, washout, home pulse and license. It fetches them from and sends them to
 * the device through TftpSettings, exports them to a folder, and applies washout parameters
 * through MotionBase. The raw texts are the source of truth: simple mode loads them into
 * per-section view models with JsonToDataVM, and DataVMtoJson writes edits back by replacing only
 * keys already present. Writing, exporting and entering simple mode syntax-check the texts first
 * and stop at the first failing section. Export stays disabled until a read has finished, and read
 * and write need MotionBase to be connected.
 */
using MessageBox.Shared;
using MotionHost.Core;
using MotionHost.Core.DataStruct;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ValteNo.CommonModule;
using System.Reflection;
using Serilog;

namespace MotionHost.ViewModels
{
    /// <summary>
    /// Implements IDataErrorInfo so bound editors for the six text properties can show a JSON
    /// syntax error inline; the indexer does the lookup.
    /// </summary>
    public class TftpSettingsViewModel : ViewModelBase,
        IDataErrorInfo
    {
        /// <summary>
        /// Recreated for every read and write with the current IP and TFTP port, and disposed after
        /// a successful transfer.
        /// </summary>
        private TftpSettings? _tftpSettings;
        public MotionBase MotionBase { get; }

        /// <summary>
        /// Raw JSON for each section, empty until ReadAsync assigns the texts read from the device.
        /// </summary>
        private string generalParasText = "";
        private string hardwareText = "";
        private string iPAddressText = "";
        private string washoutText = "";
        private string homePulseText = "";
        private string licenseText = "";
        private double fontSize = 14;

        /// <summary>
        /// 通用参数
        /// </summary>
        public string GeneralParasText
        {
            get => generalParasText;
            set
            {
                // The ordinal comparison suppresses notifications when the text is unchanged,
                // which matters because DataVMtoJson reassigns every non-blank text.
                if (string.Equals(generalParasText, value, StringComparison.Ordinal))
                {
                    return;
                }

                generalParasText = value;
                // Also raises a notification for ExportCommand, so bindings to that property are
                // refreshed whenever a section's text changes.
                OnPropertyChanged(nameof(ExportCommand));
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// 硬件参数
        /// </summary>
        public string HardwareText
        {
            get => hardwareText;
            set
            {
                if (string.Equals(hardwareText, value, StringComparison.Ordinal))
                {
                    return;
                }

                hardwareText = value;
                OnPropertyChanged(nameof(ExportCommand));
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// IP 地址
        /// </summary>
        public string IPAddressText
        {
            get => iPAddressText;
            set
            {
                if (string.Equals(iPAddressText, value, StringComparison.Ordinal))
                {
                    return;
                }

                iPAddressText = value;
                OnPropertyChanged(nameof(ExportCommand));
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// 洗出参数
        /// </summary>
        public string WashoutText
        {
            get => washoutText;
            set
            {
                if (string.Equals(washoutText, value, StringComparison.Ordinal))
                {
                    return;
                }

                washoutText = value;
                OnPropertyChanged(nameof(ExportCommand));
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// 零位脉冲
        /// </summary>
        public string HomePulseText
        {
            get => homePulseText;
            set
            {
                if (string.Equals(homePulseText, value, StringComparison.Ordinal))
                {
                    return;
                }

                homePulseText = value;
                OnPropertyChanged(nameof(ExportCommand));
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// License
        /// </summary>
        public string LicenseText
        {
            get => licenseText;
            set
            {
                if (string.Equals(licenseText, value, StringComparison.Ordinal))
                {
                    return;
                }

                licenseText = value;
                OnPropertyChanged(nameof(ExportCommand));
                OnPropertyChanged();
            }
        }

        public double FontSize
        {
            get => fontSize;
            set
            {
                // Exact double equality, so any different value, however small the difference,
                // raises PropertyChanged.
                if (fontSize == value)
                {
                    return;
                }

                fontSize = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// MotionBase supplies the device IP, the TFTP port, the connection state and the washout
        /// apply call used below.
        /// </summary>
        public TftpSettingsViewModel(MotionBase motionBase)
        {
            MotionBase = motionBase;
        }

        private int selectedIndex;

        public int SelectedIndex
        {
            get => selectedIndex;
            set
            {
                if (selectedIndex == value) { return; }
                selectedIndex = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The object-level error is always null; errors are reported per property through the
        /// indexer.
        /// </summary>
        public string Error { get; } = null!;

        /// <summary>
        /// Names other than the six text properties return null, and those six are passed to
        /// Validate. Example: this["WashoutText"] with the text {"a": returns the localized
        /// syntax-error text plus the parser message, while this["FontSize"] returns null.
        /// </summary>
        public string? this[string name]
        {
            get
            {
                var ret = (string?)null;
                var json = (string?)null;
                switch (name)
                {
                    case nameof(GeneralParasText): json = GeneralParasText; break;
                    case nameof(HardwareText): json = HardwareText; break;
                    case nameof(IPAddressText): json = IPAddressText; break;
                    case nameof(WashoutText): json = WashoutText; break;
                    case nameof(HomePulseText): json = HomePulseText; break;
                    case nameof(LicenseText): json = LicenseText; break;
                    default: return ret;
                }

                return Validate(name, json);
            }
        }

        private string? Validate(string name, string? json)
        {
            // Blank text is not flagged here, although CheckJsonAndShowMessage rejects it when the
            // user writes, exports or enters simple mode.
            if (string.IsNullOrWhiteSpace(json)) { return null; }
            try
            {
                CheckJson(json);
            }
            catch (JsonReaderException e)
            {
                // If the resource lookup yields null, C# string concatenation treats it as empty,
                // so the message then starts with the period.
                return (CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResJsonSyntaxError") as string) + ".\r\n" + e.Message;
            }

            return null;
        }

        private bool _isSimpleMode;

        /// <summary>
        /// Toggles between editing raw JSON and editing the section view models; the backing field
        /// changes only after the conversion has succeeded.
        /// </summary>
        public bool IsSimpleMode
        {
            get => _isSimpleMode;
            set
            {
                if (_isSimpleMode == value) { return; }

                if (!value)
                {
                    // Leaving simple mode copies the view-model values into the texts before the
                    // raw editors are shown.
                    DataVMtoJson();
                }
                else
                {
                    // Entering simple mode needs all six sections to be non-blank, valid JSON. The
                    // first failure shows a message and returns without changing the mode, so
                    // before any read, with all texts empty, the switch is refused with the
                    // GeneralParas no-content message.
                    if (!CheckJsonAndShowMessage("GeneralParas", GeneralParasText)) { return; }
                    if (!CheckJsonAndShowMessage("Hardware", HardwareText)) { return; }
                    if (!CheckJsonAndShowMessage("IPAddress", IPAddressText)) { return; }
                    if (!CheckJsonAndShowMessage("Washout", WashoutText)) { return; }
                    if (!CheckJsonAndShowMessage("HomePulse", HomePulseText)) { return; }
                    if (!CheckJsonAndShowMessage("License", LicenseText)) { return; }

                    JsonToDataVM();
                }
                // Set after the conversion, so DataVMtoJson and JsonToDataVM run while the old
                // mode is still reported.
                _isSimpleMode = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Each section view model starts empty and is refilled in place by LoadFromJson rather
        /// than replaced.
        /// </summary>
        private GeneralParasVM generalParasVM = new GeneralParasVM();

        public GeneralParasVM GeneralParasVM
        {
            get => generalParasVM;
            set
            {
                // Equals here is object.Equals, so assigning the same instance, or one that
                // compares equal, raises no notification.
                if (Equals(generalParasVM, value))
                {
                    return;
                }

                generalParasVM = value;
                OnPropertyChanged();
            }
        }
        private HardwareVM hardwareVM = new HardwareVM();

        public HardwareVM HardwareVM
        {
            get => hardwareVM;
            set
            {
                if (Equals(hardwareVM, value))
                {
                    return;
                }

                hardwareVM = value;
                OnPropertyChanged();
            }
        }
        private IPAddressVM iPAddressVM = new IPAddressVM();

        public IPAddressVM IPAddressVM
        {
            get => iPAddressVM;
            set
            {
                if (Equals(iPAddressVM, value))
                {
                    return;
                }

                iPAddressVM = value;
                OnPropertyChanged();
            }
        }
        private WashoutVM washoutVM = new WashoutVM();
        public WashoutVM WashoutVM
        {
            get => washoutVM;
            set
            {
                if (Equals(washoutVM, value))
                {
                    return;
                }

                washoutVM = value;
                OnPropertyChanged();
            }
        }
        private HomePulseVM homePulseVM = new HomePulseVM();

        public HomePulseVM HomePulseVM
        {
            get => homePulseVM;
            set
            {
                if (Equals(homePulseVM, value))
                {
                    return;
                }

                homePulseVM = value;
                OnPropertyChanged();
            }
        }
        private LicenseVM licenseVM = new LicenseVM();

        public LicenseVM LicenseVM
        {
            get => licenseVM;
            set
            {
                if (Equals(licenseVM, value))
                {
                    return;
                }

                licenseVM = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Blank sections are skipped, so their view models keep their previous values. The
        /// IsSimpleMode setter validates the texts before calling this, but ReadAsync calls it
        /// without validation and relies on its own catch.
        /// </summary>
        private void JsonToDataVM()
        {
            if (!string.IsNullOrWhiteSpace(GeneralParasText))
            {
                GeneralParasVM.LoadFromJson(GeneralParasText);
            }
            if (!string.IsNullOrWhiteSpace(HardwareText))
            {
                HardwareVM.LoadFromJson(HardwareText);
            }
            if (!string.IsNullOrWhiteSpace(IPAddressText))
            {
                IPAddressVM.LoadFromJson(IPAddressText);
            }
            if (!string.IsNullOrWhiteSpace(WashoutText))
            {
                WashoutVM.LoadFromJson(WashoutText);
            }
            if (!string.IsNullOrWhiteSpace(HomePulseText))
            {
                HomePulseVM.LoadFromJson(HomePulseText);
            }
            if (!string.IsNullOrWhiteSpace(LicenseText))
            {
                LicenseVM.LoadFromJson(LicenseText);
            }

        }

        /// <summary>
        /// Only non-blank texts are rewritten, so a section that was never read is not created from
        /// view-model defaults. Each assignment goes through the setter and raises a notification
        /// only if the re-serialized text differs.
        /// </summary>
        private void DataVMtoJson()
        {
            if (!string.IsNullOrWhiteSpace(GeneralParasText))
            {
                GeneralParasText = FillObjectToJson(GeneralParasVM, GeneralParasText);
            }
            if (!string.IsNullOrWhiteSpace(HardwareText))
            {
                HardwareText = FillObjectToJson(HardwareVM, HardwareText);
            }
            if (!string.IsNullOrWhiteSpace(IPAddressText))
            {
                IPAddressText = FillObjectToJson(IPAddressVM, IPAddressText);
            }
            if (!string.IsNullOrWhiteSpace(WashoutText))
            {
                WashoutText = FillObjectToJson(WashoutVM, WashoutText);
            }
            if (!string.IsNullOrWhiteSpace(HomePulseText))
            {
                HomePulseText = FillObjectToJson(HomePulseVM, HomePulseText);
            }
            if (!string.IsNullOrWhiteSpace(LicenseText))
            {
                LicenseText = FillObjectToJson(LicenseVM, LicenseText);
            }

        }

        /// <summary>
        /// Merges obj into currentJson, whose root must be an object or JObject.Parse throws. Only
        /// public properties carrying [JsonProperty] whose key already exists at the top level are
        /// replaced. Example: {"A":1,"B":2} with properties mapped to "A" (5) and "C" (7) gives
        /// {"A":5,"B":2}; "C" is dropped because Replace runs only on an existing token. The result
        /// is re-serialized with indentation, so formatting can change even when no value does.
        /// </summary>
        private static string FillObjectToJson(object obj, string currentJson)
        {
            var rootObj = JObject.Parse(currentJson);

            var props = obj.GetType().GetProperties();
            foreach (var prop in props)
            {
                var custom = prop.GetCustomAttribute<JsonPropertyAttribute>();
                if (custom is null) { continue; }

                // The alias is the name [JsonProperty] gives, in either form ([JsonProperty("x")] or
                // PropertyName = "x"). The alias must match the key in the file exactly.
                var alias = custom.PropertyName ?? prop.Name;

                var value = prop.GetValue(obj);
                // A null property value leaves the existing key untouched instead of writing null.
                if (value is null) { continue; }

                // JToken.FromObject uses the default serializer, so nested objects and lists
                // become JSON objects and arrays.
                var val = JToken.FromObject(value);

                rootObj[alias]?.Replace(val);

            }

            return rootObj.ToString();
        }

        /// <summary>
        /// Set to true only after ReadAsync completes, whether the read succeeded or failed, and
        /// never reset in this class; it gates ExportCommand.
        /// </summary>
        private bool alreadyRead;

        public bool AlreadyRead
        {
            get => alreadyRead;
            private set
            {
                if (alreadyRead == value) { return; }

                alreadyRead = value;
                OnPropertyChanged(nameof(ExportCommand));
                OnPropertyChanged();
            }
        }

        private AsyncDelegateCommand _readCommand = null!;
        public AsyncDelegateCommand ReadCommand
        {
            // Created once on first access. ObservesCanExecute ties CanExecute to
            // MotionBase.IsConnected, so reading is possible only while connected.
            get => _readCommand ?? (_readCommand = new AsyncDelegateCommand(ReadAsync).ObservesCanExecute(() => MotionBase.IsConnected));
        }

        /// <summary>
        /// Shows one progress box for the whole operation, updates its message in place, and turns
        /// it into an OK dialog once reading ends.
        /// </summary>
        public async Task ReadAsync()
        {
            var viewModel = new MessageBoxViewModel()
            {
                IsProgressVisible = true,
                IsIndeterminate = true,
                Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("Configs") as string,
                Message = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResReading") as string
            };
            MessageBoxManager.Default.ShowMessageBox(viewModel);
            try
            {
                _tftpSettings = new TftpSettings(MotionBase.MotionBaseIP, MotionBase.TFTPPort);
                // The transfer runs on a pool thread; the texts are assigned after the await,
                // outside that delegate.
                await Task.Run(() => _tftpSettings.Read());
                GeneralParasText = _tftpSettings.GeneralParasText;
                HardwareText = _tftpSettings.HardwareText;
                IPAddressText = _tftpSettings.IPAddressText;
                WashoutText = _tftpSettings.WashoutText;
                HomePulseText = _tftpSettings.HomePulseText;
                LicenseText = _tftpSettings.LicenseText;
                // In simple mode the freshly read texts are pushed into the section view models so
                // both views agree.
                if (IsSimpleMode)
                {
                    JsonToDataVM();
                }
                _tftpSettings.Dispose();
                viewModel.Message = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResSuccessToReadSettings") as string;
            }
            catch (Exception e)
            {
                // Any exception, from the transfer or from loading the view models, replaces the
                // progress text with the failure message and is logged.
                viewModel.Message = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResFailedToReadSettings") as string;
                Log.Error(e, "Failed to read TFTP settings");
            }

            // Progress is hidden and the OK button added only now, so the box offers no button
            // while the transfer runs.
            viewModel.IsProgressVisible = false;
            viewModel.ButtonBehaviors.Add(new ButtonBehavior()
            {
                ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResOK") as string,
                IsDefault = true,
                ClickAction = () =>
                {
                    MessageBoxManager.Default.CloseMessageBox(viewModel);
                }
            });
            // Reached after both success and failure, which enables export in either case.
            AlreadyRead = true;

        }


        private DelegateCommand _exportCommand = null!;
        public DelegateCommand ExportCommand
        {
            // Enabled once AlreadyRead is true; ObservesProperty re-evaluates CanExecute when
            // AlreadyRead changes.
            get => _exportCommand ?? (_exportCommand = new DelegateCommand(Export, () => AlreadyRead).ObservesProperty(() => AlreadyRead));
        }

        public void Export()
        {
            // Simple-mode edits are copied into the texts first, so the files reflect them.
            if (IsSimpleMode)
            {
                DataVMtoJson();
            }
            // Validation stops at the first blank or malformed section and shows its message; no
            // file is written in that case.
            if (!CheckJsonAndShowMessage("GeneralParas", GeneralParasText)) { return; }
            if (!CheckJsonAndShowMessage("Hardware", HardwareText)) { return; }
            if (!CheckJsonAndShowMessage("IPAddress", IPAddressText)) { return; }
            if (!CheckJsonAndShowMessage("Washout", WashoutText)) { return; }
            if (!CheckJsonAndShowMessage("HomePulse", HomePulseText)) { return; }
            if (!CheckJsonAndShowMessage("License", LicenseText)) { return; }


            // On a platform without a folder dialog, export does nothing, as it does when the
            // dialog is cancelled.
            var openFolderDialog = CrossPlatform.CurrentPlatform.CreateOpenFolderDialog?.Invoke();
            if (openFolderDialog is null)
            {
                return;
            }
            openFolderDialog.Multiselect = false;
            if (openFolderDialog.ShowDialog() != true) { return; }

            // One fixed file name per section; files of the same name in the chosen folder are
            // overwritten, and I/O exceptions are not caught here.
            File.WriteAllText(Path.Combine(openFolderDialog.FolderName, "GeneralParas.json"), GeneralParasText);
            File.WriteAllText(Path.Combine(openFolderDialog.FolderName, "Hardware.json"), HardwareText);
            File.WriteAllText(Path.Combine(openFolderDialog.FolderName, "IPAddress.json"), IPAddressText);
            File.WriteAllText(Path.Combine(openFolderDialog.FolderName, "Washout.json"), WashoutText);
            File.WriteAllText(Path.Combine(openFolderDialog.FolderName, "HomePulse.json"), HomePulseText);
            File.WriteAllText(Path.Combine(openFolderDialog.FolderName, "License.json"), LicenseText);
        }

        private AsyncDelegateCommand _writeCommand = null!;

        public AsyncDelegateCommand WriteCommand
        {
            // Enabled only while connected; ObservesProperty re-evaluates CanExecute when
            // IsConnected changes.
            get => _writeCommand ?? (_writeCommand = new AsyncDelegateCommand(WriteAsync, () => MotionBase.IsConnected).ObservesProperty(() => MotionBase.IsConnected));
        }

        /// <summary>
        /// Repeats the sync-and-validate steps of Export, then sends all six texts to the device in
        /// one Write.
        /// </summary>
        public async Task WriteAsync()
        {
            if (IsSimpleMode)
            {
                DataVMtoJson();
            }

            if (!CheckJsonAndShowMessage("GeneralParas", GeneralParasText)) { return; }
            if (!CheckJsonAndShowMessage("Hardware", HardwareText)) { return; }
            if (!CheckJsonAndShowMessage("IPAddress", IPAddressText)) { return; }
            if (!CheckJsonAndShowMessage("Washout", WashoutText)) { return; }
            if (!CheckJsonAndShowMessage("HomePulse", HomePulseText)) { return; }
            if (!CheckJsonAndShowMessage("License", LicenseText)) { return; }

            var viewModel = new MessageBoxViewModel()
            {
                IsProgressVisible = true,
                IsIndeterminate = true,
                Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("Configs") as string,
                Message = CrossPlatform.CurrentPlatform.GetResource?.Invoke("Saving") as string
            };
            MessageBoxManager.Default.ShowMessageBox(viewModel);
            try
            {
                // A new TftpSettings is loaded with the current texts before Write runs on a pool
                // thread.
                _tftpSettings = new TftpSettings(MotionBase.MotionBaseIP, MotionBase.TFTPPort)
                {
                    GeneralParasText = GeneralParasText,
                    HardwareText = HardwareText,
                    IPAddressText = IPAddressText,
                    WashoutText = WashoutText,
                    HomePulseText = HomePulseText,
                    LicenseText = LicenseText

                };
                await Task.Run(() => _tftpSettings.Write());

                _tftpSettings.Dispose();
                viewModel.Message = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResSuccessToSaveSettings") as string;
            }
            catch (Exception)
            {
                // A failure only changes the message; unlike in ReadAsync, the exception is not
                // logged.
                viewModel.Message = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResFailedToSaveSettings") as string;

            }

            viewModel.IsProgressVisible = false;
            viewModel.ButtonBehaviors.Add(new ButtonBehavior()
            {
                ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResOK") as string,
                IsDefault = true,
                ClickAction = () =>
                {
                    MessageBoxManager.Default.CloseMessageBox(viewModel);
                }
            });
        }

        private AsyncDelegateCommand _applyWashoutCommand = null!;
        public AsyncDelegateCommand ApplyWashoutCommand
        {
            // Has no CanExecute condition, so this command is enabled regardless of the connection
            // state.
            get => _applyWashoutCommand ?? (_applyWashoutCommand = new AsyncDelegateCommand(ApplyWashoutAsync));
        }

        /// <summary>
        /// Validates only the washout section and reads WashoutText directly, without calling
        /// DataVMtoJson, so it sends the text as it was last assigned.
        /// </summary>
        public async Task ApplyWashoutAsync()
        {
            if (!CheckJsonAndShowMessage("Washout", WashoutText)) { return; }
            // Deserialization happens inside the try, so a value that is valid JSON but does not
            // fit WashoutParameters shows the failure message.
            try
            {
                var washoutParameters = JsonConvert.DeserializeObject<WashoutParameters>(WashoutText)!;
                // Applies the parameters through MotionBase rather than through the TftpSettings
                // transfer that WriteAsync uses.
                await MotionBase.ApplyWashoutAsync(washoutParameters);
                var title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResWashoutParametersAppliedTitle") as string;
                var str = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResWashoutParametersApplied") as string;
                MessageBoxManagerExt.ShowOkMessage(MessageBoxManager.Default, str, title);
            }
            catch (Exception)
            {
                var title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResFailedToApplyParametersTitle") as string;
                var str = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResFailedToApplyParameters") as string;
                MessageBoxManagerExt.ShowWarningMessage(MessageBoxManager.Default, str, title);
            }

        }
        /// <summary>
        /// Returns true only for non-blank text that parses as JSON. Blank text shows a no-content
        /// box and a parse error goes to ShowJsonError. The title parameter is the section name
        /// placed in the message, not the box title. Exceptions other than JsonReaderException
        /// propagate to the caller.
        /// </summary>
        private static bool CheckJsonAndShowMessage(string title, string json)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(json))
                {
                    var viewModel = new MessageBoxViewModel()
                    {
                        Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResJsonSyntaxError") as string,
                        Message = title + " \r\n " + (CrossPlatform.CurrentPlatform.GetResource?.Invoke("NoContent") as string)
                    };
                    viewModel.ButtonBehaviors.Add(new ButtonBehavior()
                    {
                        ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResOK") as string,
                        IsDefault = true,
                        ClickAction = () =>
                        {
                            MessageBoxManager.Default.CloseMessageBox(viewModel);
                        }
                    });
                    MessageBoxManager.Default.ShowMessageBox(viewModel);
                    return false;
                }

                CheckJson(json);
                return true;
            }
            catch (JsonReaderException e)
            {
                ShowJsonError(title, e);
                return false;
            }
        }

        /// <summary>
        /// Only parse errors matter here: JToken.Parse is used as a syntax check, and callers
        /// catch only JsonReaderException.
        /// </summary>
        private static void CheckJson(string json)
        {
            JToken.Parse(json);
        }

        /// <summary>
        /// The message is the section name, a line break, then the parser message, which gives the
        /// path, line and position of the error.
        /// </summary>
        private static void ShowJsonError(string title, JsonReaderException e)
        {
            var viewModel = new MessageBoxViewModel()
            {
                Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResJsonSyntaxError") as string,
                Message = title + " \r\n " + e.Message
            };
            viewModel.ButtonBehaviors.Add(new ButtonBehavior()
            {
                ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResOK") as string,
                IsDefault = true,
                ClickAction = () =>
                {
                    MessageBoxManager.Default.CloseMessageBox(viewModel);
                }
            });
            // The OK button added above closes this same view model's box.
            MessageBoxManager.Default.ShowMessageBox(viewModel);
        }
    }

}
