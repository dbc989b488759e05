/*
 * Loads a comma-separated motion script into memory as rows of 11 floats and keeps a read cursor
 * over them. Open clears the cursor and column list, treats the first line as a header when it
 * holds any character other than digits, minus, dot, comma or space, maps each header cell to a
 * Functions value, then parses the remaining lines. Lines, Index and Length raise their change
 * events on every assignment, and IsOpened simply follows Lines being non-null, so Close only has
 * to clear Lines. Every read method throws while Lines is null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Serilog;

namespace MotionHost.Core.Script;

public class CsvReader {

    /// <summary>
    /// Has no event of its own; listeners use IsOpenedChanged, which the Lines setter raises.
    /// </summary>
    public bool IsOpened => Lines != null;

    public event EventHandler IsOpenedChanged;

    public float[][] Lines {
        get => _lines;
        set {
            _lines = value;
            // Raised on every assignment, even when the same array is set again, and also when
            // Close sets null.
            IsOpenedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private float[][] _lines;


    public event EventHandler IndexChanged;
    public int Index {
        get => _index;
        set {
            // No range check here; the read methods treat any Index at or past Lines.Length as the
            // end of data.
            _index = value;
            IndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private int _index;


    public event EventHandler LengthChanged;
    public int Length {
        get => _length;
        private set {
            _length = value;
            LengthChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private int _length;

    public bool HasTitle { get; private set; }

    public void Open(string filePath) {
        // These reset before the file is read, so if reading or header parsing throws, Index and
        // Length are already zero while Lines still holds the previous file's rows.
        Index = 0;
        Length = 0;
        ColumnsFunction.Clear();
        // An empty file makes lines[0] throw.
        var lines = File.ReadAllLines(filePath);
        // Example: "Pitch,Roll" contains letters and becomes a header, while "1.5,-2,0" counts as
        // data; an empty first line also counts as data.
        HasTitle = !AllCharsInSet(lines[0]);
        if (HasTitle) {
            var functionNames = lines[0].Split(',');
            foreach (var functionName in functionNames) {
                // Header names are parsed case-insensitively with Enum.TryParse after spaces are
                // removed, so spaced names such as "Stroke 1" are accepted; an unknown or Unset
                // name aborts the whole open.
                if (Enum.TryParse<Functions>(functionName.Replace(" ", ""), true, out var function) && function != Functions.Unset) {
                    ColumnsFunction.Add(function);
                } else {
                    throw new ApplicationException($"Invalid column header '{functionName}'.");
                }
            }

            lines = lines[1..]; // 去掉表头行
        }

        // Rows keep their file column order.
        Lines = lines.Select(ParseScriptLine).ToArray();
        Length = Lines.Length;
        Log.Information("CsvReader opened file {filePath}  IsOpened={IsOpened}", filePath, IsOpened);
    }

    private static float[] ParseScriptLine(string text) {
        // Always 11 slots: missing cells stay NaN and cells past the eleventh are dropped, so
        // "1,2,x" gives 1, 2, then NaN in the other nine.
        var values = new float[11];
        Array.Fill(values, float.NaN);
        var parsed = text.Split(',').Take(11).Select(ParseScriptCell).ToArray();
        Array.Copy(parsed, values, parsed.Length);
        return values;
    }

    private static float ParseScriptCell(string text) {
        // Invariant culture means "1.5" parses the same under any locale; text that fails to parse
        // becomes NaN instead of throwing.
        return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : float.NaN;
    }
    static bool AllCharsInSet(string input, string validChars = "-0123456789., ") {
        // A null or empty line counts as all-valid, so it is never taken as a header.
        if (string.IsNullOrEmpty(input)) return true;
        var set = new HashSet<char>(validChars);
        foreach (var c in input)
            if (!set.Contains(c))
                return false;
        return true;
    }

    /// <summary>
    ///     counters will not be incremented.
    /// </summary>
    public float[] ReadCurrentLine() {
        // Returns the row at Index without moving the cursor, or null once the cursor has passed
        // the last row.
        if (Lines == null) throw new InvalidOperationException("File is not opened.");

        if (Index >= Lines.Length) return null;

        return Lines[Index];
    }

    public float[] ReadNextLine() {
        if (Lines == null) throw new InvalidOperationException("File is not opened.");

        if (Index >= Lines.Length) return null;

        var line = Lines[Index];
        // Advances after reading, so the first call returns row 0; calls past the end keep
        // returning null without moving Index.
        Index++;
        return line;
    }



    public float[] ReadFirstLine() {
        if (Lines == null) throw new InvalidOperationException("File is not opened.");
        // For a file that had only a header this returns null instead of throwing.
        return Lines.FirstOrDefault();
    }

    public float[] ReadLastLine() {
        if (Lines == null) throw new InvalidOperationException("File is not opened.");
        return Lines.LastOrDefault();
    }


    public void Close() {
        // Index, Length, HasTitle and ColumnsFunction keep their values.
        Lines = null;
    }

    /// <summary>
    ///     每列的数据类型列表。
    /// </summary>
    public List<Functions> ColumnsFunction { get; } = [];
}
