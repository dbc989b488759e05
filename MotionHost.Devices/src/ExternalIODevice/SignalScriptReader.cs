/*
 * Parses a signal script into a list of signals, one "time, signal index, on/off" entry per line,
 * and reports the first bad line as a message. ReadSignalScriptFile reads a whole file and passes
 * its text to ReadSignalScriptText. That method resets both outputs, skips blank lines and lines
 * starting with "//", and stops at the first error. Clear resets both outputs; both outputs raise
 * change notifications through SetProperty.
 */
using System.Globalization;
using MotionHost.Core;

namespace MotionHost.Devices.ExternalIODevice;

public class SignalScriptReader : ViewModelBase
{
    /// <summary>
    /// Looked up once, when the type is first used; if GetResource is null or returns a non-string,
    /// the text is null and shows up empty in the messages below.
    /// </summary>
    private static readonly string? ErrorMsg = ResourcesProvider.GetResource?.Invoke("LangResSignalScriptDataError") as string;
    private static readonly string? UnrecognizedTimestamp = ResourcesProvider.GetResource?.Invoke("LangResUnrecognizedTimestamp") as string;
    private static readonly string? UnrecognizedSignalNumber = ResourcesProvider.GetResource?.Invoke("LangResUnrecognizedSignalNumber") as string;
    private static readonly string? UnrecognizedSignalValue = ResourcesProvider.GetResource?.Invoke("LangResUnrecognizedSignalValue") as string;
    
    public string SignalScriptFileErrorMessage
    {
        get => field;
        set => SetProperty(ref field, value);
    } = string.Empty;

    public List<Signal>? SignalList
    {
        get => field;
        private set => SetProperty(ref field, value);
    }

    /// <summary>
    /// A missing or unreadable file throws from File.ReadAllText before anything is reset, so the
    /// previous results stay.
    /// </summary>
    public void ReadSignalScriptFile(string file)
    {
        var content = File.ReadAllText(file);
        ReadSignalScriptText(content);
    }

    public void ReadSignalScriptText(string text)
    {
        // Splitting on '\n' leaves any '\r', which Trim removes.
        var lines = text.Split('\n');
        SignalScriptFileErrorMessage = string.Empty;
        // Old results are cleared first, so on any error SignalList stays null and only the
        // message is set.
        SignalList = null;

        List<Signal> list = [];
        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index].Trim();
            if (string.IsNullOrWhiteSpace(line) || line.Trim().StartsWith("//")) continue;
            Signal signal = default;
            // Fields are split without trimming; the parsers accept surrounding spaces.
            var itemStrSplit = line.Split(",");
            // Exactly three fields are required; a trailing comma makes four, and the whole line
            // is then reported.
            if (itemStrSplit.Length == 3)
            {
                //time
                if (TimeSpan.TryParse(itemStrSplit[0], CultureInfo.InvariantCulture, out TimeSpan time))
                {
                    // Time is stored in 10 ms units; the cast truncates before dividing. Example:
                    // 00:00:01.255 gives 1255 / 10 = 125.
                    signal.Time = (int)time.TotalMilliseconds / 10;
                }
                else
                {
                    // index is zero-based, so the reported line number is one less than in the
                    // file.
                    SignalScriptFileErrorMessage = $"{ErrorMsg} at line {index}:{UnrecognizedTimestamp} {itemStrSplit[0]}";
                    return;
                }

                //signalIndex
                if (byte.TryParse(itemStrSplit[1], CultureInfo.InvariantCulture, out byte signalIndex) && signalIndex <= 3)
                {
                    signal.SignalIndex = signalIndex;
                }
                else
                {
                    SignalScriptFileErrorMessage = $"{ErrorMsg} at line {index}:{UnrecognizedSignalNumber} {itemStrSplit[1]}";
                    return;
                }

                //onOrClose
                if (int.TryParse(itemStrSplit[2], NumberStyles.Integer, CultureInfo.InvariantCulture,
                        out int onOrClose) && onOrClose is 1 or 0)
                {
                    signal.OnOrClose = onOrClose != 0;
                }
                else
                {
                    SignalScriptFileErrorMessage = $"{ErrorMsg} at line {index}:{UnrecognizedSignalValue} {itemStrSplit[2]}";
                    return;
                }
            }
            else
            {
                SignalScriptFileErrorMessage = $"{ErrorMsg} at line {index}:{line}";
                return;
            }

            list.Add(signal);
        }

        // Set only after every line has passed, so text with no entries gives an empty list rather
        // than null.
        SignalList = list;
    }

    public void Clear()
    {
        SignalScriptFileErrorMessage = string.Empty;
        SignalList = null;
    }
}
