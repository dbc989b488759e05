/*
 * Keeps a bound list of script files in step with the .csv and .dpsf files in one folder, and
 * creates the folder if it is missing. If the folder cannot be read, the list is left unchanged.
 */
using System.Collections.ObjectModel;
using System.IO;
using Serilog;

namespace MotionHost.ViewModels;

public static class ScriptFileScanner
{
    /// <summary>
    /// 把某目录下的脚本文件增量补进目标集合：已有项保留（持久化绑定的是对象引用，逐个替换会把已勾选状态洗掉），
    /// 仅删除已无对应文件的项，仅新增之前没有的文件。
    /// </summary>
    public static void Reload(ObservableCollection<FileListItem> target, string directory)
    {
        List<FileInfo> files;
        try
        {
            var info = new DirectoryInfo(directory);
            if (!info.Exists)
            {
                info.Create();
            }

            files = info.EnumerateFiles()
                .Where(v => string.Equals(v.Extension, ".csv", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(v.Extension, ".dpsf", StringComparison.OrdinalIgnoreCase))
                .ToList();
        }
        catch (Exception e)
        {
            Log.Warning(e, "扫描脚本目录失败: {Directory}", directory);
            return;
        }

        // Walks backwards so RemoveAt does not shift items not yet checked. Removal compares names
        // exactly while the add check ignores case, so an item "A.csv" with a file "a.csv" is
        // removed and "a.csv" is added anew.
        for (var i = target.Count - 1; i >= 0; i--)
        {
            if (!files.Exists(v => v.Name == target[i].FileName))
            {
                target.RemoveAt(i);
            }
        }

        foreach (var fileInfo in files)
        {
            if (target.Any(v => v.FileName.Equals(fileInfo.Name, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            target.Add(new FileListItem
            {
                FileName = fileInfo.Name,
                FullName = fileInfo.FullName
            });
        }
    }
}
