namespace MotionHost.Core.Script;

/// <summary>
/// 脚本项
/// </summary>
public class ScriptItem
{
    /// <summary>
    /// 位姿
    /// </summary>
    public float[] Values = new float[6];

    /// <summary>
    /// 转台
    /// </summary>
    public float Turntable;

    /// <summary>
    /// 逻辑输出
    /// </summary>
    public bool?[] Y = new bool?[4];

    public ScriptItem GetClone()
    {
        // The arrays are copied, so edits to the clone never write into this item's Values or Y.
        return new ScriptItem
        {
            Values = [.. Values],
            Turntable = Turntable,
            Y = [.. Y]
        };
    }
}
