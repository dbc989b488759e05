namespace MotionHost.Script;

public class Script
{
    public MotionModes MotionMode { get; set; }
    public int Length => Items.Count;

    /// <summary>
    /// NaN marks "no turntable value", so any real number counts as data.
    /// </summary>
    public bool HasTurntableData => Items.Any(i => !float.IsNaN(i.Turntable));

    /// <summary>
    /// A null Y entry means no IO command for that port.
    /// </summary>
    public bool HasExternalIOData => Items.Any(i => i.Y.Any(y => y.HasValue));

    public List<ScriptItem> Items { get; set; } = [];

    public Script GetClone()
    {
        return new Script
        {
            Items = Items.Select(v => v.GetClone()).ToList(),
            MotionMode = MotionMode
        };
    }
}

public class ScriptItem
{
    /// <summary>
    /// 六自由度运动电缸运动的目标百分比值
    /// </summary>
    public float[] Values = new float[6];

    /// <summary>
    /// 电动转台运动的目标值
    /// </summary>
    public float Turntable;

    /// <summary>
    /// 外部IO控制命令，表示 IO口 Y1~Y4 的控制状态。
    /// </summary>
    public bool?[] Y = new bool?[4];

    public ScriptItem()
    {
    }

    /// <summary>
    /// A null turntable value becomes NaN, the "no turntable value" mark that Script.HasTurntableData tests.
    /// </summary>
    public ScriptItem(float[] values, bool?[] y, double? turntable)
    {
        Values = values;
        Y = y;
        Turntable = (float)(turntable ?? double.NaN);
    }

    /// <summary>
    /// New arrays are built so the clone can be edited without changing the source item.
    /// </summary>
    public ScriptItem GetClone()
    {
        return new ScriptItem
        {
            Values = Values.Select(v => v).ToArray(),
            Turntable = Turntable,
            Y = Y.Select(v => v).ToArray()
        };
    }
}
