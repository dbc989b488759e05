/*
 * Loads a motion script from a file, choosing the parser by extension, then thins the external IO
 * flags so only changes remain. For CSV input, a CsvReader supplies parsed numeric lines and, when
 * a header was recognised, a Functions entry per column. Without a header, the layout is fixed and
 * the motion mode is inferred from value ranges. With a header, the six value columns must be all
 * pose axes or all strokes, and the mode follows from which group is present. Each row becomes a
 * ScriptItem holding six floats, four nullable IO flags and a nullable turntable value.
 */
using System.Numerics;

namespace MotionHost.Script;

public static partial class ScriptReader
{
    /// <summary>
    /// The extension test ignores case, so "a.CSV" and "a.csv" both reach the CSV parser. Any other
    /// extension throws before any parsing.
    /// </summary>
    public static Script Read(string fileName)
    {
        string ext = Path.GetExtension(fileName);

        Script script;
        if (string.Equals(ext, ".csv", StringComparison.OrdinalIgnoreCase))
            script = ReadFromCsv(fileName);
        else if (string.Equals(ext, ".dpsf", StringComparison.OrdinalIgnoreCase))
            script = ReadFromDpsf(fileName);
        else
            throw new ApplicationException("Unknown script file format.");

        // Walks backwards so that each item is compared with the unmodified value of the one
        // before it. Example: Y flags true, true, true become true, null, null. A forward pass
        // would compare item 2 with the already-nulled item 1 and keep it, giving true, null,
        // true.
        for (int i = script.Items.Count - 1; i >= 1; i--)
        {
            for (int y = 0; y < 4; y++)
            {
                // Nullable bool equality treats null == null as equal, so missing flags stay null.
                // A null next to a set flag counts as a change and is kept.
                if (script.Items[i].Y[y] == script.Items[i - 1].Y[y])
                    script.Items[i].Y[y] = null;
            }
        }

        return script;
    }

    private static Script ReadFromCsv(string fileName)
    {
        CsvReader csvReader = new CsvReader();
        csvReader.Open(fileName);

        // Without parsed lines there is nothing to convert, so the reader is closed and loading
        // fails.
        if (csvReader.Lines == null)
        {
            csvReader.Close();
            throw new ApplicationException("Incomplete data.");
        }

        // An empty column-function list means no header was recognised, so the fixed positional
        // layout is used.
        if (csvReader.ColumnsFunction.Count == 0)
            return ReadFromCsvWithoutTitle(csvReader);
        else
            return ReadFromCsvWithTitle(csvReader);
    }

    /// <summary>
    /// Expects at least seven columns per line: values at 0 to 5 and turntable at 6. IO flags are
    /// always null in this layout.
    /// </summary>
    private static Script ReadFromCsvWithoutTitle(CsvReader csvReader)
    {
        Script script = new Script();

        for (int i = 0; i < csvReader.Lines.Length; i++)
        {
            float[] line = csvReader.Lines[i];

            // A NaN in any of the six value columns rejects the whole file. The reported line
            // number is the zero-based line index.
            if (float.IsNaN(line[0])) throw new ApplicationException($"Invalid data at line {i}, column {0}");
            if (float.IsNaN(line[1])) throw new ApplicationException($"Invalid data at line {i}, column {1}");
            if (float.IsNaN(line[2])) throw new ApplicationException($"Invalid data at line {i}, column {2}");
            if (float.IsNaN(line[3])) throw new ApplicationException($"Invalid data at line {i}, column {3}");
            if (float.IsNaN(line[4])) throw new ApplicationException($"Invalid data at line {i}, column {4}");
            if (float.IsNaN(line[5])) throw new ApplicationException($"Invalid data at line {i}, column {5}");
        }
        // The turntable column must be numeric on every line or on none. Example: cells 1, NaN, 3
        // give {false, true}, two distinct results, so loading throws.
        if (csvReader.Lines.Select(v => float.IsNaN(v[6])).Distinct().ToArray().Length > 1)
            throw new ApplicationException($"Invalid turntable data at column 6");

        // The range 0..6 excludes its end, so it copies elements 0 to 5 as the six values.
        script.Items = csvReader.Lines.Select(v => new ScriptItem(v[0..6], new bool?[] {null,null,null,null}, (double?)v[6])).ToList();
        // Starts as StrokePercent and switches to Pose as soon as any value of any item lies
        // outside 0 to 100. Example: a row 50, 120, 0, 0, 0, 0 makes the whole script Pose.
        // All-in-range data stays StrokePercent.
        script.MotionMode = MotionModes.StrokePercent;
        foreach (var scriptItem in script.Items)
        {
            if (scriptItem.Values[0] < 0 || scriptItem.Values[0] > 100
                    || scriptItem.Values[1] < 0 || scriptItem.Values[1] > 100
                    || scriptItem.Values[2] < 0 || scriptItem.Values[2] > 100
                    || scriptItem.Values[3] < 0 || scriptItem.Values[3] > 100
                    || scriptItem.Values[4] < 0 || scriptItem.Values[4] > 100
                    || scriptItem.Values[5] < 0 || scriptItem.Values[5] > 100)
            {
                script.MotionMode = MotionModes.Pose;
                break;
            }
        }

        return script;
    }

    /// <summary>
    /// Uses the header to find columns, so column order in the file is free. Turntable and the four
    /// IO columns are optional.
    /// </summary>
    private static Script ReadFromCsvWithTitle(CsvReader csvReader)
    {
        int turntableIndex;
        int v1Index;
        int v2Index;
        int v3Index;
        int v4Index;
        int v5Index;
        int v6Index;
        int y1Index;
        int y2Index;
        int y3Index;
        int y4Index;

        Script script = new Script();

        // If any pose column is present, all six must be present and no stroke column may appear.
        // A mixed or partial set throws.
        if (csvReader.ColumnsFunction.Contains(Functions.Pitch)
                || csvReader.ColumnsFunction.Contains(Functions.Roll)
                || csvReader.ColumnsFunction.Contains(Functions.Yaw)
                || csvReader.ColumnsFunction.Contains(Functions.Sway)
                || csvReader.ColumnsFunction.Contains(Functions.Surge)
                || csvReader.ColumnsFunction.Contains(Functions.Heave))
        {
            if (!csvReader.ColumnsFunction.Contains(Functions.Pitch)
                || !csvReader.ColumnsFunction.Contains(Functions.Roll)
                || !csvReader.ColumnsFunction.Contains(Functions.Yaw)
                || !csvReader.ColumnsFunction.Contains(Functions.Sway)
                || !csvReader.ColumnsFunction.Contains(Functions.Surge)
                || !csvReader.ColumnsFunction.Contains(Functions.Heave)
                || csvReader.ColumnsFunction.Contains(Functions.Stroke1)
                || csvReader.ColumnsFunction.Contains(Functions.Stroke2)
                || csvReader.ColumnsFunction.Contains(Functions.Stroke3)
                || csvReader.ColumnsFunction.Contains(Functions.Stroke4)
                || csvReader.ColumnsFunction.Contains(Functions.Stroke5)
                || csvReader.ColumnsFunction.Contains(Functions.Stroke6))
            {
                throw new ApplicationException("Incomplete data.");
            }

            script.MotionMode = MotionModes.Pose;
            // Maps the axes in a fixed order onto the six values: Pitch, Roll, Yaw, Sway, Surge,
            // Heave become values 0 to 5.
            v1Index = csvReader.ColumnsFunction.IndexOf(Functions.Pitch);
            v2Index = csvReader.ColumnsFunction.IndexOf(Functions.Roll);
            v3Index = csvReader.ColumnsFunction.IndexOf(Functions.Yaw);
            v4Index = csvReader.ColumnsFunction.IndexOf(Functions.Sway);
            v5Index = csvReader.ColumnsFunction.IndexOf(Functions.Surge);
            v6Index = csvReader.ColumnsFunction.IndexOf(Functions.Heave);
        }
        else if (csvReader.ColumnsFunction.Contains(Functions.Stroke1)
                    || csvReader.ColumnsFunction.Contains(Functions.Stroke2)
                    || csvReader.ColumnsFunction.Contains(Functions.Stroke3)
                    || csvReader.ColumnsFunction.Contains(Functions.Stroke4)
                    || csvReader.ColumnsFunction.Contains(Functions.Stroke5)
                    || csvReader.ColumnsFunction.Contains(Functions.Stroke6))
        {
            if (!csvReader.ColumnsFunction.Contains(Functions.Stroke1)
                    || !csvReader.ColumnsFunction.Contains(Functions.Stroke2)
                    || !csvReader.ColumnsFunction.Contains(Functions.Stroke3)
                    || !csvReader.ColumnsFunction.Contains(Functions.Stroke4)
                    || !csvReader.ColumnsFunction.Contains(Functions.Stroke5)
                    || !csvReader.ColumnsFunction.Contains(Functions.Stroke6)
                    || csvReader.ColumnsFunction.Contains(Functions.Pitch)
                    || csvReader.ColumnsFunction.Contains(Functions.Roll)
                    || csvReader.ColumnsFunction.Contains(Functions.Yaw)
                    || csvReader.ColumnsFunction.Contains(Functions.Sway)
                    || csvReader.ColumnsFunction.Contains(Functions.Surge)
                    || csvReader.ColumnsFunction.Contains(Functions.Heave))
            {
                throw new ApplicationException("Incomplete data.");
            }

            script.MotionMode = MotionModes.StrokePercent;
            v1Index = csvReader.ColumnsFunction.IndexOf(Functions.Stroke1);
            v2Index = csvReader.ColumnsFunction.IndexOf(Functions.Stroke2);
            v3Index = csvReader.ColumnsFunction.IndexOf(Functions.Stroke3);
            v4Index = csvReader.ColumnsFunction.IndexOf(Functions.Stroke4);
            v5Index = csvReader.ColumnsFunction.IndexOf(Functions.Stroke5);
            v6Index = csvReader.ColumnsFunction.IndexOf(Functions.Stroke6);
        }
        else
        {
            // A header with neither group leaves no values to read.
            throw new ApplicationException("Incomplete data.");
        }

        // A missing optional column yields -1, which the checks below treat as "absent".
        turntableIndex = csvReader.ColumnsFunction.IndexOf(Functions.Turntable);
        y1Index = csvReader.ColumnsFunction.IndexOf(Functions.ExternalIOY1);
        y2Index = csvReader.ColumnsFunction.IndexOf(Functions.ExternalIOY2);
        y3Index = csvReader.ColumnsFunction.IndexOf(Functions.ExternalIOY3);
        y4Index = csvReader.ColumnsFunction.IndexOf(Functions.ExternalIOY4);

        for (int i = 0; i < csvReader.Lines.Length; i++)
        {
            float[] line = csvReader.Lines[i];
            // The reported line is one-based (i + 1); the column is the zero-based index.
            if (float.IsNaN(line[v1Index])) throw new ApplicationException($"Invalid data at line {i + 1}, column {v1Index}");
            if (float.IsNaN(line[v2Index])) throw new ApplicationException($"Invalid data at line {i + 1}, column {v2Index}");
            if (float.IsNaN(line[v3Index])) throw new ApplicationException($"Invalid data at line {i + 1}, column {v3Index}");
            if (float.IsNaN(line[v4Index])) throw new ApplicationException($"Invalid data at line {i + 1}, column {v4Index}");
            if (float.IsNaN(line[v5Index])) throw new ApplicationException($"Invalid data at line {i + 1}, column {v5Index}");
            if (float.IsNaN(line[v6Index])) throw new ApplicationException($"Invalid data at line {i + 1}, column {v6Index}");
        }
        // The all-or-none turntable check applies only when a turntable column exists.
        if (turntableIndex != -1 && csvReader.Lines.Select(v => float.IsNaN(v[turntableIndex])).Distinct().ToArray().Length > 1)
            throw new ApplicationException($"Invalid data at column {turntableIndex}");

        // An IO flag is null when its column is absent or its cell is NaN. Otherwise any nonzero
        // value is true: 0 gives false, and 0.5 or 1 gives true. A NaN or absent turntable becomes
        // null; other values are widened to double.
        script.Items = csvReader.Lines.Select(v => new ScriptItem(
                                        new float[] { v[v1Index], v[v2Index], v[v3Index], v[v4Index], v[v5Index], v[v6Index] },
                                        new bool?[] {
                                            y1Index == -1 || float.IsNaN(v[y1Index]) ? null : v[y1Index] != 0,
                                            y2Index == -1 || float.IsNaN(v[y2Index]) ? null : v[y2Index] != 0,
                                            y3Index == -1 || float.IsNaN(v[y3Index]) ? null : v[y3Index] != 0,
                                            y4Index == -1 || float.IsNaN(v[y4Index]) ? null : v[y4Index] != 0
                                        },
                                        turntableIndex == -1 || float.IsNaN(v[turntableIndex]) ? null : v[turntableIndex])).ToList();

        // Unlike the headerless path, MotionMode here comes from the header alone, and values are
        // not range-checked.
        return script;
    }
}
