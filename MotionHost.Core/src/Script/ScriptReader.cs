/*
 * Loads a motion script from a file and chooses the parser by extension: .csv goes through
 * CsvReader and then one of two column layouts, .dpsf goes to ReadFromDpsf, and anything else
 * throws. Both CSV paths check every row before building the item list, so a NaN motion cell
 * throws ApplicationException and no partial Script is returned. Read then makes one backward pass
 * that turns each external output value equal to the one before it into null, so items keep only
 * the output states that change. A headerless CSV takes its motion mode from its values; a titled
 * CSV takes it from which axis columns are present.
 */
using System.IO;

namespace MotionHost.Core.Script;

public static partial class ScriptReader
{
    /// <summary>
    /// read script files, support formats as follows
    /// 1, csv file that exported by "椅玩儿（Propedia）"；
    /// 2, csv file for this application；
    /// 3, dpsf file.
    /// </summary>
    /// <param name="fileName"></param>
    /// <returns></returns>
    public static Script Read(string fileName)
    {
        // Path.GetExtension includes the dot, and the comparisons ignore case, so "a.CSV" takes
        // the CSV path. A name without an extension reaches the exception.
        string fileExtension = Path.GetExtension(fileName);
        Script script;
        if (String.Equals(fileExtension, ".csv", StringComparison.OrdinalIgnoreCase))
        {
            script = ReadFromCsv(fileName);
        }
        else if (String.Equals(fileExtension, ".dpsf", StringComparison.OrdinalIgnoreCase))
        {
            script = ReadFromDpsf(fileName);
        }
        else
        {
            // The extension check happens before any file access, so an unsupported name fails
            // without opening anything.
            throw new ApplicationException("Unknown script file format.");
        }

        // 倒序，删除相同的值，以优化运行时的性能
        for (var i = script.Items.Count-1; i>0; i--)
        {
            // Only the first four output slots are compared; motion values and turntable stay as
            // read. A list of zero or one item is returned unchanged.
            for (var index = 0; index < 4; index++)
            {
                // Walking backwards compares each item with its predecessor before the predecessor
                // itself is nulled. So true,true,true becomes true,null,null, whereas a forward
                // pass would compare the third value with the nulled second and keep true. Two
                // nulls compare equal and stay null.
                if (script.Items[i].Y[index] == script.Items[i-1].Y[index])
                {
                    script.Items[i].Y[index] = null;
                }
            }
        }
        
        return script;
    }

    private static Script ReadFromCsv(string fileName)
    {
        var csvReader = new CsvReader();
        csvReader.Open(fileName);
        // A null Lines array is treated as unusable input; the reader is closed before the
        // exception is thrown.
        if (csvReader.Lines == null)
        {
            csvReader.Close();
            throw new ApplicationException("Incomplete data.");
        }

        // An empty ColumnsFunction selects the headerless layout with fixed column positions;
        // otherwise columns are located by their recognized functions.
        if (csvReader.ColumnsFunction.Count == 0)
        {
            return ReadFromCsvWithoutTitle(csvReader);
        }
        
        return ReadFromCsvWithTitle(csvReader);
    }

    /// <summary>
    /// 读取没有标题行的CSV文件
    /// </summary>
    /// <param name="csvReader"></param>
    /// <returns></returns>
    /// <exception cref="ApplicationException"></exception>
    private static Script ReadFromCsvWithoutTitle(CsvReader csvReader)
    {
        var script = new Script();
        // Every row must have numbers in columns 0 to 5. The reported line here is the zero-based
        // row index, while the titled path adds one.
        for (var i = 0; i < csvReader.Lines.Length; i++)
        {
            var values = csvReader.Lines[i];
            if (float.IsNaN(values[0]))
            {
                throw new ApplicationException($"Invalid data at line {i}, column {0}");
            }
            if (float.IsNaN(values[1]))
            {
                throw new ApplicationException($"Invalid data at line {i}, column {1}");
            }
            if (float.IsNaN(values[2]))
            {
                throw new ApplicationException($"Invalid data at line {i}, column {2}");
            }
            if (float.IsNaN(values[3]))
            {
                throw new ApplicationException($"Invalid data at line {i}, column {3}");
            }
            if (float.IsNaN(values[4]))
            {
                throw new ApplicationException($"Invalid data at line {i}, column {4}");
            }
            if (float.IsNaN(values[5]))
            {
                throw new ApplicationException($"Invalid data at line {i}, column {5}");
            }
        }
        // The turntable column must be empty in every row or filled in every row. The distinct set
        // of IsNaN flags has two entries only when rows are mixed, and an empty Lines array gives
        // zero entries and passes.
        if (csvReader.Lines.Select(v => float.IsNaN(v[6])).Distinct().ToArray().Length > 1)
        {
            throw new ApplicationException($"Invalid turntable data at column 6");
        }
        
        // Columns 0 to 5 become the six motion values in order, and a NaN in column 6 becomes a
        // null turntable.
        script.Items = csvReader.Lines.Select(v=>new ScriptItem
        {
            Values = [v[0], v[1], v[2], v[3], v[4], v[5]],
            Turntable = float.IsNaN(v[6]) ? null : v[6]
        }).ToList();
        // The mode starts as stroke percentage and switches to pose as soon as any value in any
        // row falls outside 0..100. One row containing -5 or 120 makes the whole script a pose
        // script, while a file whose values all lie between 0 and 100 stays stroke percent.
        script.MotionMode = MotionModes.StrokePercent;
        foreach (var item in script.Items)
        {
            if (item.Values[0] is < 0 or > 100 ||
                item.Values[1] is < 0 or > 100 ||
                item.Values[2] is < 0 or > 100 ||
                item.Values[3] is < 0 or > 100 ||
                item.Values[4] is < 0 or > 100 ||
                item.Values[5] is < 0 or > 100)
            {
                script.MotionMode = MotionModes.Pose;
                break;
            }
        }

        return script;
    }
    
    /// <summary>
    /// 读取含有标题行的CSV文件
    /// </summary>
    /// <param name="csvReader"></param>
    /// <returns></returns>
    /// <exception cref="ApplicationException"></exception>
    private static Script ReadFromCsvWithTitle(CsvReader csvReader)
    {
        var script = new Script();

        int v1Index;
        int v2Index;
        int v3Index;
        int v4Index;
        int v5Index;
        int v6Index;
        // 读取数据轴
        if (csvReader.ColumnsFunction.Contains(Functions.Pitch) || 
            csvReader.ColumnsFunction.Contains(Functions.Roll) || 
            csvReader.ColumnsFunction.Contains(Functions.Yaw) || 
            csvReader.ColumnsFunction.Contains(Functions.Sway) || 
            csvReader.ColumnsFunction.Contains(Functions.Surge) || 
            csvReader.ColumnsFunction.Contains(Functions.Heave))
        {
            // Once any pose column is present, all six pose columns are required and no stroke
            // column may appear. A file that mixes the two families, or has only some pose axes,
            // fails here.
            if (
                !csvReader.ColumnsFunction.Contains(Functions.Pitch) || 
                !csvReader.ColumnsFunction.Contains(Functions.Roll) || 
                !csvReader.ColumnsFunction.Contains(Functions.Yaw) || 
                !csvReader.ColumnsFunction.Contains(Functions.Sway) || 
                !csvReader.ColumnsFunction.Contains(Functions.Surge) || 
                !csvReader.ColumnsFunction.Contains(Functions.Heave) || 
                csvReader.ColumnsFunction.Contains(Functions.Stroke1) ||
                csvReader.ColumnsFunction.Contains(Functions.Stroke2) ||
                csvReader.ColumnsFunction.Contains(Functions.Stroke3) ||
                csvReader.ColumnsFunction.Contains(Functions.Stroke4) ||
                csvReader.ColumnsFunction.Contains(Functions.Stroke5) ||
                csvReader.ColumnsFunction.Contains(Functions.Stroke6))
            {
                throw new ApplicationException("Incomplete data.");
            }
            script.MotionMode = MotionModes.Pose;
            // Value slots 0 to 5 take Pitch, Roll, Yaw, Sway, Surge and Heave in that order,
            // whatever order the file's columns are in.
            v1Index = csvReader.ColumnsFunction.IndexOf(Functions.Pitch);
            v2Index = csvReader.ColumnsFunction.IndexOf(Functions.Roll);
            v3Index = csvReader.ColumnsFunction.IndexOf(Functions.Yaw);
            v4Index = csvReader.ColumnsFunction.IndexOf(Functions.Sway); 
            v5Index = csvReader.ColumnsFunction.IndexOf(Functions.Surge);
            v6Index = csvReader.ColumnsFunction.IndexOf(Functions.Heave);
        }
        else if (csvReader.ColumnsFunction.Contains(Functions.Stroke1) || 
                 csvReader.ColumnsFunction.Contains(Functions.Stroke2) || 
                 csvReader.ColumnsFunction.Contains(Functions.Stroke3) || 
                 csvReader.ColumnsFunction.Contains(Functions.Stroke4) || 
                 csvReader.ColumnsFunction.Contains(Functions.Stroke5) || 
                 csvReader.ColumnsFunction.Contains(Functions.Stroke6))
        {
            // The stroke branch mirrors the pose branch: all six stroke columns are required and
            // no pose column may appear.
            if (
                !csvReader.ColumnsFunction.Contains(Functions.Stroke1) ||
                !csvReader.ColumnsFunction.Contains(Functions.Stroke2) ||
                !csvReader.ColumnsFunction.Contains(Functions.Stroke3) ||
                !csvReader.ColumnsFunction.Contains(Functions.Stroke4) ||
                !csvReader.ColumnsFunction.Contains(Functions.Stroke5) ||
                !csvReader.ColumnsFunction.Contains(Functions.Stroke6) ||
                csvReader.ColumnsFunction.Contains(Functions.Pitch) ||
                csvReader.ColumnsFunction.Contains(Functions.Roll) ||
                csvReader.ColumnsFunction.Contains(Functions.Yaw) ||
                csvReader.ColumnsFunction.Contains(Functions.Sway) ||
                csvReader.ColumnsFunction.Contains(Functions.Surge) ||
                csvReader.ColumnsFunction.Contains(Functions.Heave))
            {
                throw new ApplicationException("Incomplete data.");
            }
            // Here the header fixes the mode, unlike the headerless path, which infers it from the
            // values.
            script.MotionMode = MotionModes.StrokePercent;
            // Slots 0 to 5 take Stroke1 to Stroke6 in order, independent of column order in the
            // file.
            v1Index = csvReader.ColumnsFunction.IndexOf(Functions.Stroke1);
            v2Index = csvReader.ColumnsFunction.IndexOf(Functions.Stroke2);
            v3Index = csvReader.ColumnsFunction.IndexOf(Functions.Stroke3);
            v4Index = csvReader.ColumnsFunction.IndexOf(Functions.Stroke4); 
            v5Index = csvReader.ColumnsFunction.IndexOf(Functions.Stroke5);
            v6Index = csvReader.ColumnsFunction.IndexOf(Functions.Stroke6);
        }
        else
        {
            // A header with neither family of axis columns, for example only turntable or output
            // columns, is rejected.
            throw new ApplicationException("Incomplete data.");
        }

        // IndexOf gives -1 when the turntable column is absent, and every use below checks for
        // that before indexing.
        var turntableIndex = csvReader.ColumnsFunction.IndexOf(Functions.Turntable);
        // The external output columns are optional; an absent column or an empty cell gives null.
        var y1Index = csvReader.ColumnsFunction.IndexOf(Functions.ExternalIOY1);
        var y2Index = csvReader.ColumnsFunction.IndexOf(Functions.ExternalIOY2);
        var y3Index = csvReader.ColumnsFunction.IndexOf(Functions.ExternalIOY3);
        var y4Index = csvReader.ColumnsFunction.IndexOf(Functions.ExternalIOY4);

        for (var i = 0; i < csvReader.Lines.Length; i++)
        {
            var values = csvReader.Lines[i];
            // All rows are checked before any item is built, so one NaN motion cell throws and no
            // partial script is produced. The message gives the one-based position in Lines and
            // the column's position in the file.
            if (float.IsNaN(values[v1Index]))
            {
                throw new ApplicationException($"Invalid data at line {i + 1}, column {v1Index}");
            }
            if (float.IsNaN(values[v2Index]))
            {
                throw new ApplicationException($"Invalid data at line {i + 1}, column {v2Index}");
            }
            if (float.IsNaN(values[v3Index]))
            {
                throw new ApplicationException($"Invalid data at line {i + 1}, column {v3Index}");
            }
            if (float.IsNaN(values[v4Index]))
            {
                throw new ApplicationException($"Invalid data at line {i + 1}, column {v4Index}");
            }
            if (float.IsNaN(values[v5Index]))
            {
                throw new ApplicationException($"Invalid data at line {i + 1}, column {v5Index}");
            }
            if (float.IsNaN(values[v6Index]))
            {
                throw new ApplicationException($"Invalid data at line {i + 1}, column {v6Index}");
            }
        }

        // The same all-or-none rule for turntable cells as in the headerless path, applied only
        // when the column exists.
        if (turntableIndex != -1 && csvReader.Lines.Select(v => float.IsNaN(v[turntableIndex])).Distinct().ToArray().Length > 1)
        {
            throw new ApplicationException($"Invalid data at column {turntableIndex}");
        }
        
        // Each item takes its six motion values from the located columns. Each of the four output
        // states becomes true for any number other than zero, so cells of 1, 0 and 0.5 give true,
        // false and true.
        script.Items = csvReader.Lines.Select(v => new ScriptItem
        {
            Values =
            [
                v[v1Index],
                v[v2Index],
                v[v3Index],
                v[v4Index],
                v[v5Index],
                v[v6Index]
            ],
            Turntable = turntableIndex == -1 || float.IsNaN(v[turntableIndex]) ? null : v[turntableIndex],
            Y =
            [
                y1Index == -1 || float.IsNaN(v[y1Index]) ? null : v[y1Index] != 0,
                y2Index == -1 || float.IsNaN(v[y2Index]) ? null : v[y2Index] != 0,
                y3Index == -1 || float.IsNaN(v[y3Index]) ? null : v[y3Index] != 0,
                y4Index == -1 || float.IsNaN(v[y4Index]) ? null : v[y4Index] != 0
            ],
        }).ToList();

        return script;
    }
}
