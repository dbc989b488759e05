/*
 * Edits a signal script file: assigning FileName loads that file's text and title, assigning
 * ScriptContent re-parses the text through the shared SignalScriptReader, and SaveCommand writes
 * the text back to FileName. The save command can execute once FileName is non-empty.
 */
using Prism.Commands;
using MotionHost.Core;
using MotionHost.Devices.ExternalIODevice;
using System.IO;

namespace MotionHost.ViewModels.Tools.Signal;

public class SignalScriptViewModel : ViewModelBase
{
    public string FileName
    {
        get => fileName;
        set
        {
            // Ordinal comparison; assigning the same path again does not reload the file.
            if (string.Equals(fileName, value))
                return;

            fileName = value;
            OnPropertyChanged(nameof(SaveCommand));
            _saveCommand?.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(FileName));

            // A path that does not exist clears content and title instead of throwing; the reader
            // re-parses the empty text only if the content was not already empty.
            if (File.Exists(fileName))
            {
                ScriptContent = File.ReadAllText(fileName);
                Title = Path.GetFileName(FileName);
            }
            else
            {
                ScriptContent = string.Empty;
                Title = string.Empty;
            }
        }
    }

    public SignalScriptReader SignalScriptReader { get; } = new();

    public string Title
    {
        get => title;
        set
        {
            if (string.Equals(title, value))
                return;

            title = value;
            OnPropertyChanged(nameof(Title));
        }
    }

    public string ScriptContent
    {
        get => scriptContent;
        set
        {
            if (string.Equals(scriptContent, value))
                return;

            scriptContent = value;
            OnPropertyChanged(nameof(SaveCommand));
            OnPropertyChanged(nameof(ScriptContent));

            // Runs on every content change, including loads through FileName, so the reader's
            // result matches the text shown.
            SignalScriptReader.ReadSignalScriptText(ScriptContent);
        }
    }

    private string fileName = string.Empty;
    private string title = string.Empty;
    private string scriptContent = string.Empty;
    private DelegateCommand? _saveCommand;

    /// <summary>
    /// Created lazily on first access; the FileName setter raises CanExecuteChanged only once the
    /// command exists, and the view picks up the new state when it reads the command.
    /// </summary>
    public DelegateCommand SaveCommand => _saveCommand ??= new(Save, () => !string.IsNullOrEmpty(FileName));

    private void Save()
    {
        // Overwrites the file at FileName; the command is only executable once FileName is set.
        File.WriteAllText(FileName, ScriptContent);
    }
}
