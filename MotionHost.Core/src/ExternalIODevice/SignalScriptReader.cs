/*
 * Parses signal script text, made of "time,index,value" lines, into a list of Signal entries and
 * exposes the result through two notifying properties. ReadSignalScriptFile reads the whole file
 * and hands the text to ReadSignalScriptText. That method resets both properties, parses line by
 * line and stops at the first bad line, leaving SignalList null and SignalScriptFileErrorMessage
 * describing the line. Only a fully parsed script is published to SignalList; Clear returns to the
 * same state a parse starts from.
 */
using System.Globalization;
using System.IO;

namespace MotionHost.Core.ExternalIODevice;

public class SignalScriptReader : ViewModelBase
{
    /// <summary>
    /// These message parts are looked up once, when the type is first used. If no resource provider
    /// is set or the resource is not a string, they stay null and appear as empty text inside the
    /// messages.
    /// </summary>
    private static readonly string? ErrorMsg = ResourcesProvider.GetResource?.Invoke("LangResSignalScriptDataError") as string;
    private static readonly string? UnrecognizedTimestamp = ResourcesProvider.GetResource?.Invoke("LangResUnrecognizedTimestamp") as string;
    private static readonly string? UnrecognizedSignalNumber = ResourcesProvider.GetResource?.Invoke("LangResUnrecognizedSignalNumber") as string;
    private static readonly string? UnrecognizedSignalValue = ResourcesProvider.GetResource?.Invoke("LangResUnrecognizedSignalValue") as string;

    private string signalScriptFileErrorMessage = string.Empty;

    public string SignalScriptFileErrorMessage
    {
        get => signalScriptFileErrorMessage;
        set
        {
            // Ordinal comparison makes a repeated assignment of the same text skip
            // OnPropertyChanged.
            if(string.Equals(signalScriptFileErrorMessage, value, StringComparison.Ordinal)) return;
            signalScriptFileErrorMessage = value; 
            OnPropertyChanged();
        }
    }

    private List<Signal>? signalList;

    public List<Signal>? SignalList
    {
        get => signalList;
        private set
        {
            // Equals here compares list references, so each newly parsed list calls
            // OnPropertyChanged even when its contents match the previous list.
            if (Equals(signalList, value)) return;
            signalList = value;
            OnPropertyChanged();
        }
    }

    public void ReadSignalScriptFile(string file)
    {
        // Errors from ReadAllText propagate as exceptions; they are not put into
        // SignalScriptFileErrorMessage.
        var text = File.ReadAllText(file);
        ReadSignalScriptText(text);
    }

    public void ReadSignalScriptText(string text)
    {
        var allLines = text.Split('\n', StringSplitOptions.None);
        
        // Both properties are reset before parsing so that a failed parse never leaves the
        // previous script's list visible beside the new error.
        SignalScriptFileErrorMessage = string.Empty;
        SignalList = null;

        var list = new List<Signal>();
        
        for(var j = 0; j < allLines.Length; j++)
        {
            var line = allLines[j].Trim();
            // Trim removes the '\r' left by CRLF endings. Blank lines and lines starting with //
            // are skipped but still counted in j.
            if(string.IsNullOrWhiteSpace(line) || line.Trim().StartsWith("//")) continue;
            var signal = new Signal();
            var parts = line.Split(",", StringSplitOptions.None);
            
            if (parts.Length == 3)
            {
                // format 00:00
                if(TimeSpan.TryParse(parts[0], CultureInfo.InvariantCulture, out var time))
                {
                    // TimeSpan parsing reads "00:01" as one minute and "00:00:01.5" as 1.5 s. The
                    // cast truncates the milliseconds to int before the integer division, so 1500
                    // ms gives 150 and 1505 ms also gives 150.
                    signal.Time = (int)time.TotalMilliseconds / 10;
                }
                else
                {
                    SignalScriptFileErrorMessage = $"{ErrorMsg} at line {j}:{UnrecognizedTimestamp} {parts[0]}";
                    return;
                }
                
                // byte parsing already rejects negative values, so accepted indices are 0 through
                // 3.
                if(byte.TryParse(parts[1], CultureInfo.InvariantCulture, out var signalIndex) && signalIndex <= 3)
                {
                    signal.SignalIndex = signalIndex;
                }
                else
                {
                    SignalScriptFileErrorMessage = $"{ErrorMsg} at line {j}:{UnrecognizedSignalNumber} {parts[1]}";
                    return;
                }

                // Only the exact values 0 and 1 pass; 1 maps to true and 0 to false.
                if(int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) && v is 0 or 1)
                {
                    signal.OnOrClose = v == 1;
                }
                else
                {
                    SignalScriptFileErrorMessage = $"{ErrorMsg} at line {j}:{UnrecognizedSignalValue} {parts[2]}";
                    return;
                }
            }
            else
            {
                // A line without exactly three comma-separated fields, for example one with a
                // trailing comma, fails with the whole trimmed line in the message.
                SignalScriptFileErrorMessage = $"{ErrorMsg} at line {j}:{line}";
                return;
            }
            
            list.Add(signal);
        }

        // Text with no data lines publishes an empty list rather than null.
        SignalList = list;
    }

    public void Clear()
    {
        SignalScriptFileErrorMessage = string.Empty;
        SignalList = null;
    }
}
