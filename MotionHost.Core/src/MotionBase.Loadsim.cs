/*
 * Holds the actuator load sink and the kinematics workspaces. The sink's session is ended when the
 * main link disconnects. Reachability checks get their own workspace and leg buffer, so they never
 * share scratch state with the bottom-pose computation.
 */
using System;
using IOPath = System.IO.Path;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra.Single;
using MotionHost.Core.DataStruct;
using MotionHost.Core.Diagnostics;
using MotionHost.Core.Enums;
using MotionHost.Core.kinematic;
using ValteNo.CommonModule;
using static MotionHost.Core.kinematic.StewartKinematicV2;

namespace MotionHost.Core;

public partial class MotionBase
{
    private IActuatorLoadSink _actuatorLoadSink;

    /// <summary>执行器负载数据的接收端; 断链时结束它的会话.</summary>
    public IActuatorLoadSink ActuatorLoadSink
    {
        get => _actuatorLoadSink;
        set
        {
            // Reference or Equals comparison decides whether a new sink counts as a change.
            if (object.Equals(_actuatorLoadSink, value))
            {
                return;
            }
            _actuatorLoadSink = value;
            OnPropertyChanged(nameof(ActuatorLoadSink));
        }
    }

    // 底部位姿等运动学计算用的工作区.
    private readonly StewartKinematicV2.FkWorkspace _ws = new StewartKinematicV2.FkWorkspace();

    // 可达性检查专用的工作区与腿长缓冲, 与 _ws 分开.
    private readonly StewartKinematicV2.FkWorkspace _reachWs = new StewartKinematicV2.FkWorkspace();
    /// <summary>
    /// Overwritten on every AreStrokePercentsReachable call; its contents mean something only
    /// during that call.
    /// </summary>
    private readonly float[] _reachLegs = new float[6];
}
