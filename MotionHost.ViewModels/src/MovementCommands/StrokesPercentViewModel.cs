/*
 * Holds six percentage values bound to the view and passes them to MotionBase.FollowUp in index
 * order only when Refresh is called; editing the values alone sends nothing.
 */
using MotionHost.Core;

using System.Collections.ObjectModel;

namespace MotionHost.ViewModels.MovementCommands;

public class StrokesPercentViewModel
{
    /// <summary>
    /// 运动控制ViewModel
    /// </summary>
    public MotionBase MotionBase { get; }

    public ObservableCollection<float> Percent { get; set; } = new ObservableCollection<float>()
    {
        0.0f,
        0.0f,
        0.0f,
        0.0f,
        0.0f,
        0.0f,
    };

    public StrokesPercentViewModel(MotionBase motionBase)
    {
        MotionBase = motionBase;
    }

    public void Refresh()
    {
        MotionBase.FollowUp(Percent[0], Percent[1], Percent[2], Percent[3], Percent[4], Percent[5]);
    }
}
