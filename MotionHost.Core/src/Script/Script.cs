/*
 * Ordered list of script items with the motion mode they were recorded in; GetClone deep-copies
 * the items using each item's own GetClone.
 */
namespace MotionHost.Core.Script;

public class Script {
    public List<ScriptItem> Items { get; set; } = [];

    /// <summary>
    /// 运动模式保存了角度还是位置的曲线。
    /// </summary>
    public MotionModes MotionMode { get; set; }

    public int Length => this.Items.Count;




    public Script GetClone() {
        return new Script() {
            Items = this.Items.Select(v => v.GetClone()).ToList(),
            MotionMode = MotionMode,
        };
    }
}
