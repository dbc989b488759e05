/*
 * Builds a license request file from the module entries, and installs a chosen license file in
 * place of the one at LicenseLoader.CurrentLicenseFile. For a request, at least one entry must be
 * marked IsLicensed. A save dialog is then shown, and the JSON written holds the device id, the
 * user name and every entry. Import replaces the current license file, clearing its read-only
 * attribute first if it is set. Every outcome is reported through the current MessageBoxManager,
 * and each dialog's OK button closes that dialog. Texts come from CurrentPlatform.GetResource, and
 * any of them may be null when the resource or the delegate is missing.
 */
using System.Collections.ObjectModel;
using System;
using System.IO;
using System.Linq;
using ValteNo.CommonModule.Json;
using Prism.Commands;
using MessageBox.Shared;
using MotionHost.ViewModels.CrossPlatform;
using MotionHost.Core;
using MotionHost.Core.Json;

namespace MotionHost.ViewModels;

public class LicenseViewModel : ViewModelBase
{
    /// <summary>
    /// Every dialog in this class is shown and closed through the current value, which starts as
    /// MessageBoxManager.Default, so a replacement must be assigned before a command runs.
    /// </summary>
    public MessageBoxManager MessageBoxManager
    {
        get => _messageBoxManager;
        set 
        { 
            if (Equals(_messageBoxManager, value)) return;
            _messageBoxManager = value;
            // The commands are cached, so these notifications make bindings re-read the same
            // instances.
            OnPropertyChanged(nameof(GenerateRequestFileCommand));
            OnPropertyChanged(nameof(ImportCommand));
            OnPropertyChanged();
        }
    }

    #region Platform
    private DelegateCommand? _generateRequestFileCommand;
    private readonly IOpenFileDialog? _openFileDialog;

    public LicenseViewModel()
    {
        // When the platform provides no factory, or the factory returns null, _openFileDialog
        // stays null and PickFile does nothing.
        _openFileDialog = CurrentPlatform.CreateOpenFileDialog?.Invoke();
        if (_openFileDialog != null)
        {
            _openFileDialog.Title = CurrentPlatform.GetResource?.Invoke("LangResSelectAnyLicenseFile") as string ?? "";
            _openFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // With a missing resource the null label concatenates as empty, leaving "
            // (*.lic)|*.lic", which is still a valid label|pattern filter.
            _openFileDialog.Filter = (CurrentPlatform.GetResource?.Invoke("LangResLicenseFiles") as string) + " (*.lic)|*.lic";
            _openFileDialog.Multiselect = false;
        }
    }
    
    private MessageBoxManager _messageBoxManager = MessageBoxManager.Default;
    private string _userName = "";
    /// <summary>
    /// GenerateRequestFile reads IsLicensed on these entries, and each entry is copied into the
    /// request file.
    /// </summary>
    public ObservableCollection<ModuleLicense> ModuleLicenses { get; } =
        new (
        [
            new ModuleLicense("Joystick", "Joystick"),
            new ModuleLicense("Game Source(Microsoft Flight Simulator)", "Game Source(Microsoft Flight Simulator)"),
            new ModuleLicense("Game Source(Prepar3D v6)", "Game Source(Prepar3D v6)"),
            new ModuleLicense("Game Source(X-Plane)", "Game Source(X-Plane)"),
            new ModuleLicense("Game Source(GTA V)", "Game Source(GTA V)"),
            new ModuleLicense("Game Source(Condor 3)", "Game Source(Condor 3)"),
            new ModuleLicense("Game Source(WRC Generations)", "Game Source(WRC Generations)"),
            new ModuleLicense("Game Source(EA SPORTS WRC)", "Game Source(EA SPORTS WRC)"),
            new ModuleLicense("Game Source(DiRT 3)", "Game Source(DiRT 3)"),
            new ModuleLicense("Game Source(Forza Horizon 5)", "Game Source(Forza Horizon 5)"),
        ]);
    public string UserName
    {
        get => _userName;
        set
        {
            // The ordinal comparison skips notifications when the text is unchanged.
            if (string.Equals(_userName, value, StringComparison.Ordinal)) return;
            _userName = value;
            OnPropertyChanged(nameof(GenerateRequestFileCommand));
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// No can-execute predicate is given, so the command is always enabled and GenerateRequestFile
    /// does its own checks.
    /// </summary>
    public DelegateCommand GenerateRequestFileCommand => _generateRequestFileCommand ??= new (GenerateRequestFile);
    #endregion
    
    private void GenerateRequestFile()
    {
        // All is true when no entry is marked; for example, ten entries all false show this
        // message and return without writing anything.
        if (ModuleLicenses.All(v => !v.IsLicensed))
        {
            MessageBoxViewModel vm = new()
            {
                Title = CurrentPlatform.GetResource?.Invoke("LangResGenerateALicenseRequestFile") as string,
                Message = (CurrentPlatform.GetResource?.Invoke("LangResSelectAtLeastOneFeature") as string) + ":" +
                          LicenseFile,
            };
            vm.ButtonBehaviors.Add(new ButtonBehavior()
            {
                ButtonContent = CurrentPlatform.GetResource?.Invoke("LangResOK") as string,
                IsDefault = true,
                ClickAction = () => MessageBoxManager.CloseMessageBox(vm)
            });
            MessageBoxManager.ShowMessageBox(vm);
            return;
        }
        // If the platform gives no save dialog, the method returns silently and no completion
        // message appears.
        if (CurrentPlatform.CreateSaveFileDialog?.Invoke() is { } saveFileDialog)
        {
            saveFileDialog.Filter = (CurrentPlatform.GetResource?.Invoke("LangResLicenseRequestFile") as string) + " (*.licr)|*.licr";
            saveFileDialog.FileName = "licenseRequest";
            // ShowDialog returns bool?, so both cancel (false) and null take the else branch and
            // return.
            if (saveFileDialog.ShowDialog() == true)
            {
                // DeviceId falls back to an empty string when the platform has no GetDeviceId
                // delegate.
                LicenseStatus licenseStatus = new LicenseStatus()
                {
                    DeviceId = CurrentPlatform.GetDeviceId?.Invoke() ?? "",
                    UserName = UserName,
                };
                // Unselected entries are added too, so the file records the IsLicensed state of
                // every module.
                foreach (var module in ModuleLicenses)
                {
                    licenseStatus.ModuleLicenses.Add(module);
                }
                string json = licenseStatus.ToIndentedJson();
                // WriteAllText replaces an existing file, and write errors are not caught here.
                File.WriteAllText(saveFileDialog.FileName, json);
            }
            else
            {
                return;
            }
        }
        else
        {
            return;
        }

        // Reached only after the request file has been written.
        MessageBoxViewModel doneVm = new()
        {
            Title = CurrentPlatform.GetResource?.Invoke("LangResGenerateALicenseRequestFile") as string,
            Message = CurrentPlatform.GetResource?.Invoke("LangResPleaseSendTheLicenseRequestFileToTheSupplier") as string,
        };
        doneVm.ButtonBehaviors.Add(new ButtonBehavior()
        {
            ButtonContent = CurrentPlatform.GetResource?.Invoke("LangResOK") as string,
            IsDefault = true,
            ClickAction = () => MessageBoxManager.CloseMessageBox(doneVm)
        });
        MessageBoxManager.ShowMessageBox(doneVm);
    }

    #region LicenseFile
    /// <summary>
    /// Empty at start, so ImportCommand begins disabled.
    /// </summary>
    private string _licenseFile = string.Empty;
    public string LicenseFile
    {
        get => _licenseFile;
        set
        {
            if (string.Equals(_licenseFile, value, StringComparison.Ordinal)) return;
            _licenseFile = value;
            OnPropertyChanged(nameof(GenerateRequestFileCommand));
            OnPropertyChanged(nameof(PickFileCommand));
            OnPropertyChanged(nameof(ImportCommand));
            OnPropertyChanged();
        }
    }
    private DelegateCommand? _pickFileCommand;
    public DelegateCommand PickFileCommand => _pickFileCommand ??= new (PickFile);
    private void PickFile()
    {
        if (_openFileDialog?.ShowDialog() == true)
        {
            // The previous LicenseFile value becomes the dialog's InitialDirectory for the next
            // open; on the first pick it is the empty string.
            _openFileDialog.InitialDirectory = LicenseFile;
            LicenseFile = _openFileDialog.FileName;
        }
    }

    private DelegateCommand? _importCommand;
    /// <summary>
    /// ObservesProperty re-runs the predicate whenever LicenseFile raises PropertyChanged, so an
    /// empty or whitespace path keeps Import disabled.
    /// </summary>
    public DelegateCommand ImportCommand => _importCommand ??= new DelegateCommand(Import, () => !string.IsNullOrWhiteSpace(LicenseFile))
        .ObservesProperty(() => LicenseFile);
    private void Import()
    {
        // File.Exists is false for a missing path and for a directory, and both lead to the
        // invalid-file message.
        if (File.Exists(LicenseFile))
        {
            try
            {
                if (File.Exists(LicenseLoader.CurrentLicenseFile))
                {
                    // File.Delete refuses read-only files, so the attribute is cleared before
                    // deleting.
                    RemoveReadOnlyAttribute(LicenseLoader.CurrentLicenseFile);
                    File.Delete(LicenseLoader.CurrentLicenseFile);
                }
                // File.Copy without overwrite throws when the target exists, which is why the old
                // file is deleted first; any failure in these steps is shown by the catch below.
                File.Copy(LicenseFile, LicenseLoader.CurrentLicenseFile);
                
                MessageBoxViewModel vm = new()
                {
                    Title = CurrentPlatform.GetResource?.Invoke("LangResLicenseImported") as string,
                    Message = CurrentPlatform.GetResource?.Invoke("LangResRestartToApplyLicense") as string,
                };
                vm.ButtonBehaviors.Add(new ButtonBehavior()
                {
                    ButtonContent = CurrentPlatform.GetResource?.Invoke("LangResOK") as string,
                    IsDefault = true,
                    ClickAction = () => MessageBoxManager.CloseMessageBox(vm)
                });
                MessageBoxManager.ShowMessageBox(vm);
            }
            catch (Exception e)
            {
                // Shows the exception text with the failed-import resource text.
                MessageBoxManager.ShowOkMessage(
                    e.Message, 
                    CurrentPlatform.GetResource?.Invoke("LangResFailedToImportLicense") as string);
            }
        }
        else
        {
            MessageBoxViewModel vm = new()
            {
                Title = CurrentPlatform.GetResource?.Invoke("LangResFailedToImportLicense") as string,
                Message = (CurrentPlatform.GetResource?.Invoke("LangResInvalidLicenseFile") as string) + ":" + LicenseFile,
            };
            vm.ButtonBehaviors.Add(new ButtonBehavior()
            {
                ButtonContent = CurrentPlatform.GetResource?.Invoke("LangResOK") as string,
                IsDefault = true,
                ClickAction = () => MessageBoxManager.CloseMessageBox(vm)
            });
            MessageBoxManager.ShowMessageBox(vm);
        }
    }
    /// <summary>
    /// Clears only the ReadOnly bit and keeps the other flags; for example, ReadOnly|Archive
    /// becomes Archive. A missing file throws FileNotFoundException before any attribute is read.
    /// </summary>
    public static void RemoveReadOnlyAttribute(string filePath)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("指定的文件不存在", filePath);
        }

        try
        {
            FileAttributes attributes = File.GetAttributes(filePath);
            if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                File.SetAttributes(filePath, attributes & ~FileAttributes.ReadOnly);
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            // This clause is listed first, so access errors keep their type, while other errors
            // are rewrapped as IOException; the original is kept as the inner exception.
            throw new UnauthorizedAccessException($"没有权限修改文件: {filePath}", ex);
        }
        catch (Exception ex) when (ex is IOException || ex is SystemException)
        {
            throw new IOException($"处理文件时发生错误: {filePath}", ex);
        }
    }
    #endregion
}
