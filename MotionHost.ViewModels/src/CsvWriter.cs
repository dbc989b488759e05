/*
 * Writes comma-separated rows to a file that is overwritten on open. AutoFlush pushes each write
 * through at once, and Length counts LogData calls made while open. Once Dispose runs, both
 * overloads return without writing.
 */
using System.Globalization;

namespace MotionHost.ViewModels;

public class CsvWriter
{
    StreamWriter? _streamWriter;
    public bool IsDisposed;
    public int Length { get; private set; }

    public CsvWriter(string filePath)
    {
        // The false argument truncates any existing file instead of appending.
        _streamWriter = new StreamWriter(filePath, false);
        _streamWriter.AutoFlush = true;
    }

    public void LogData(string[] data)
    {
        if (IsDisposed || _streamWriter == null)
        {
            return;
        }

        // Values are written as given. An empty array writes nothing, not even a newline, yet
        // Length still increments.
        for (int i = 0; i < data.Length; i++)
        {
            _streamWriter.Write(data[i]);
            if (i < data.Length - 1)
            {
                _streamWriter.Write(',');
            }
            else
            {
                _streamWriter.Write(Environment.NewLine);
            }
        }
        ++Length;
    }

    public void LogData(ReadOnlySpan<float> data)
    {
        if (IsDisposed || _streamWriter == null)
        {
            return;
        }

        for (int i = 0; i < data.Length; i++)
        {
            // "F4" with invariant culture: 1.5f becomes "1.5000", always using '.' as the decimal
            // separator.
            _streamWriter.Write(data[i].ToString("F4", CultureInfo.InvariantCulture));
            if (i < data.Length - 1)
            {
                _streamWriter.Write(',');
            }
            else
            {
                _streamWriter.Write(Environment.NewLine);
            }
        }
        ++Length;
    }

    public void Dispose()
    {
        // The guard makes repeated Dispose calls harmless after the first.
        if (!IsDisposed)
        {
            _streamWriter?.Close();
            _streamWriter = null;
            IsDisposed = true;
        }
    }
}
