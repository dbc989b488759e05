/*
 * Loads a comma-separated motion script fully into memory as rows of eleven floats, then hands
 * rows out through a cursor. Open reads the file and treats the first line as a header when it
 * holds any character other than digits, sign, dot, comma or space. Header cells are mapped to
 * Functions values, and each remaining line is parsed into a row. Lines, Index and Length raise
 * their change events on every set, so observers see opening, closing and cursor moves. The Read
 * methods throw until Open has assigned Lines, and Close sets Lines back to null.
 */
using System.Globalization;
using Serilog;

namespace MotionHost.Script;

/// <summary>
/// 这个类用来读取csv脚本
/// </summary>
public class CsvReader
{
    /// <summary>
    /// Null means no file is open; IsOpened and every Read method test this.
    /// </summary>
    private float[][]? _lines;

    public bool IsOpened => Lines != null;

    public event EventHandler? IsOpenedChanged;

    /// <summary>
    /// 按csv得到的各行数据。外部不可修改此字段。
    /// </summary>
    public float[][]? Lines
    {
        get => _lines;
        set
        {
            _lines = value;
            // Raised on every assignment, even when the value is unchanged, including Close
            // setting null.
            IsOpenedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? IndexChanged;
    private int _index;

    /// <summary>
    /// 当前读取的行索引。
    /// </summary>
    public int Index
    {
        get => _index;
        set
        {
            _index = value;
            // Raised on every set, including the reset in Open and each step of ReadNextLine.
            IndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? LengthChanged;
    private int _length;

    /// <summary>
    /// 数据行数，不包含表头行。
    /// </summary>
    public int Length
    {
        get => _length;
        private set
        {
            _length = value;
            LengthChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public List<Functions> ColumnsFunction { get; } = [];
    public bool HasTitle { get; private set; }

    /// <summary>
    /// 打开CSV文件。
    /// </summary>
    /// <param name="filePath">CSV文件路径。</param>
    /// <exception cref="ApplicationException">表头列名无法识别</exception>
    public void Open(string filePath)
    {
        Index = 0;
        Length = 0;
        ColumnsFunction.Clear();
        // An empty file gives an empty array, and indexing lineTexts[0] on the next line then
        // throws IndexOutOfRangeException.
        string[] lineTexts = File.ReadAllLines(filePath);
        // A first line such as "1,2.5,-3" counts as data, and "Pitch,Roll" counts as a header; an
        // empty first line counts as data.
        HasTitle = !AllCharsInSet(lineTexts[0]);
        if (HasTitle)
        {
            // Each header cell adds one ColumnsFunction entry in column order. The first
            // unrecognised name, or "Unset", aborts Open with ApplicationException.
            var titles = lineTexts[0].Split(',');
            foreach (string txt in titles)
            {
                // Header names are matched to Functions case-insensitively by enum name after spaces
                // are removed, so spaced display names such as "Stroke 1" are accepted.
                if (Enum.TryParse(txt.Replace(" ", ""), true, out Functions func) && func != Functions.Unset)
                {
                    ColumnsFunction.Add(func);
                }
                else
                {
                    throw new ApplicationException($"Invalid column header '{txt}'.");
                }
            }

            // Drops the header row, so Lines and Length count data rows only.
            var newLineTexts = new string[lineTexts.Length - 1];
            Array.Copy(lineTexts, 1, newLineTexts, 0, newLineTexts.Length);
            lineTexts = newLineTexts;
        }

        // Every remaining line becomes one 11-element row, blank lines included.
        Lines = lineTexts.Select(ParseScriptLine).ToArray();
        Length = Lines.Length;
        Log.Information("CsvReader opened file {filePath}  IsOpened={IsOpened}", filePath, IsOpened);
    }

    /// <summary>
    /// 脚本必须固定为 11 列。为空或无法解析的单元格按 NaN 处理，
    /// 但空列仍然不能被压缩掉，否则 Turntable/External IO 会错列。
    /// </summary>
    private static float[] ParseScriptLine(string text)
    {
        // The slots start as NaN, so a short line like "1,2" gives [1, 2, then nine NaN]. Cells
        // past the eleventh are dropped, and empty cells keep their position because Split keeps
        // empty entries.
        var values = new float[11];
        Array.Fill(values, float.NaN);

        float[] parsed = text.Split(',')
            .Take(11)
            .Select(ParseScriptCell)
            .ToArray();
        Array.Copy(parsed, values, parsed.Length);
        return values;
    }

    private static float ParseScriptCell(string text)
    {
        // Uses the invariant culture, so "0.5" parses the same on every machine locale and
        // exponents like "1e3" are accepted; any other text yields NaN.
        return float.TryParse(
            text,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out float value)
            ? value
            : float.NaN;
    }

    /// <summary>
    /// 判断输入字符串是否只包含允许的字符（默认允许数字、负号、小数点、逗号、空格）
    /// </summary>
    /// <param name="input">待检查的字符串</param>
    /// <param name="validChars">有效字符集合，默认为 "-0123456789., "</param>
    private static bool AllCharsInSet(string input, string validChars = "-0123456789., ")
    {
        if (string.IsNullOrEmpty(input))
        {
            return true; // 空串认为“所有字符均合法”（没有非法字符）
        }

        var validSet = new HashSet<char>(validChars);
        foreach (char c in input)
        {
            if (!validSet.Contains(c))
            {
                return false; // 发现非法字符
            }
        }

        return true;
    }


    /// <summary>
    /// 读取当前行数据，但是不增加行索引。
    /// </summary>
    public float[]? ReadCurrentLine()
    {
        if (Lines == null)
        {
            throw new InvalidOperationException("File is not opened.");
        }

        // Past the last row this returns null instead of throwing, and Index is left unchanged.
        return Index >= Lines.Length ? null : Lines[Index];
    }

    /// <summary>
    /// 读取下一行，不进行插值和过渡期处理
    /// </summary>
    public float[]? ReadNextLine()
    {
        if (Lines == null)
        {
            throw new InvalidOperationException("File is not opened.");
        }

        // At the end Index stays at Lines.Length, so repeated calls keep returning null.
        if (Index >= Lines.Length)
            return null;
        float[] currentLine = Lines[Index];

        // Advancing through the setter raises IndexChanged once for each row read.
        Index++;

        return currentLine;
    }

    public float[]? ReadFirstLine()
    {
        if (Lines == null)
        {
            throw new InvalidOperationException("File is not opened.");
        }

        // Ignores Index; returns null when the file had no data rows.
        return Lines.FirstOrDefault();
    }

    public float[]? ReadLastLine()
    {
        if (Lines == null)
        {
            throw new InvalidOperationException("File is not opened.");
        }

        return Lines.LastOrDefault();
    }

    /// <summary>
    /// 关闭
    /// </summary>
    public void Close()
    {
        // Only Lines is cleared; Index, Length, HasTitle and ColumnsFunction keep their values
        // until the next Open.
        Lines = null;
    }
}
