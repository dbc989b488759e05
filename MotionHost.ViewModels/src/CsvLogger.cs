/*
 * Writes rows of comma-separated values to a file opened for overwrite with auto-flush, so each
 * row reaches the file as soon as it is written, and counts the rows in Length. After Dispose
 * every LogData call is ignored.
 */
using System.Globalization;

namespace MotionHost.ViewModels;

public class CsvLogger
{
    private StreamWriter? _streamWriter;
    public bool IsDisposed;
    public int Length { get; private set; }

    public CsvLogger(string filePath)
    {
        _streamWriter = new StreamWriter(filePath, append: false);
        _streamWriter.AutoFlush = true;
    }

    public void LogData(string[] data)
    {
        if (IsDisposed || _streamWriter == null) return;
        // Values are written as given, with no quoting or escaping; an empty array writes nothing
        // yet still adds one to Length.
        for (int d = 0; d < data.Length; d++)
        {
            _streamWriter.Write(data[d]);
            if (d < data.Length - 1)
                _streamWriter.Write(',');
            else
                _streamWriter.Write(Environment.NewLine);
        }
        Length++;
    }

    public void LogData(float[] data)
    {
        if (IsDisposed || _streamWriter == null) return;
        for (int d = 0; d < data.Length; d++)
        {
            // Four decimals in the invariant culture, so 1.5f becomes 1.5000 with a dot whatever
            // the system locale.
            _streamWriter.Write(data[d].ToString("F4", CultureInfo.InvariantCulture));
            if (d < data.Length - 1)
                _streamWriter.Write(',');
            else
                _streamWriter.Write(Environment.NewLine);
        }
        Length++;
    }

    public void Dispose()
    {
        if (!IsDisposed)
        {
            _streamWriter?.Close();
            _streamWriter = null;
            IsDisposed = true;
        }
    }
}
