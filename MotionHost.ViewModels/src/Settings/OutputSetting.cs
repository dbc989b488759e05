/*
 * Describes one output slot: its on flag, the signal to drive, and a slot number set by its owner.
 */
using MotionHost.ViewModels.Tools.Signal;

namespace MotionHost.ViewModels.Settings;

public class OutputSetting
{
    public bool IsOn { get; set; }
    public OutputSignals Signal { get; set; }
    public int Index { get; set; }
}
