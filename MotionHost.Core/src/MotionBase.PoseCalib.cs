/*
 * Covers the pose side of the model: the bottom pose computed from the geometry, the pose shown in
 * 3-D, a reachability test for six stroke percentages, and hold-to-jog on a single pose axis. The
 * reachability test turns percentages into leg lengths and solves forward kinematics from the
 * current pose and, failing that, from the bottom pose. It accepts a result only if the pose is
 * finite, reproduces the legs within 0.1, and stays on the bottom pose's branch. Pose jogging
 * works like actuator jogging: key-down records axis, sign and velocity, and SendDaTa adds one
 * tick's travel while Running.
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
    // ---------------- 位姿 ----------------

    public float[] Actual_pos = new float[6];

    /// <summary>
    /// Backing store of RRP; ZAxisAngle reads and writes element 2 of this array directly.
    /// </summary>
    private float[] _RRP = new float[6];
    private float[] legs = new float[6];

    /// <summary>坐标变换参考 (roll, pitch, yaw, x, y, z); <see cref="ZAxisAngle"/> 是其中的 z 轴角.</summary>
    public float[] RRP => _RRP;

    /// <summary>
    /// A change is announced only when a different array instance is assigned; editing elements in
    /// place raises nothing.
    /// </summary>
    public float[] NewNeutral
    {
        get => NewNeutral_;
        set
        {
            if (object.Equals(NewNeutral_, value))
            {
                return;
            }
            NewNeutral_ = value;
            OnPropertyChanged(nameof(NewNeutral));
        }
    }

    /// <summary>所有腿都在最短行程时的位姿.</summary>
    public float[] BottomPose
    {
        get => BottomPose_;
        private set
        {
            if (object.Equals(BottomPose_, value))
            {
                return;
            }
            BottomPose_ = value;
            OnPropertyChanged(nameof(BottomPose));
        }
    }

    /// <summary>用于三维显示的位姿; 位姿无效且未发散时退回底部位姿.</summary>
    public float[] Get3DPose()
    {
        // With no valid measurement and no divergence, the display falls back to the bottom pose.
        // After divergence, the DOF values are returned even though they are marked invalid.
        if (!DOFs[0].IsActualValueValid && !_poseDiverged)
        {
            return BottomPose;
        }

        return [DOFs[0].ActualValue, DOFs[1].ActualValue, DOFs[2].ActualValue, DOFs[3].ActualValue, DOFs[4].ActualValue, DOFs[5].ActualValue];
    }

    /// <summary>按百分比给出的六腿行程是否可达; 无法判断时视为可达.</summary>
    public bool AreStrokePercentsReachable(ReadOnlySpan<float> strokePercents)
    {
        // Cases that cannot be judged count as reachable: a non-hexapod device, uninitialized
        // geometry, or a non-positive stroke or shortest length.
        if (DeviceType is not (0 or 1) || !StructureData.IsInitialized || MaxStroke <= 0f || ActuatorShortest <= 0f)
        {
            return true;
        }

        for (var i = 0; i < 6; i++)
        {
            // A single non-finite percentage makes the whole check answer true. The span must hold
            // at least six values, or indexing throws.
            if (!float.IsFinite(strokePercents[i]))
            {
                return true;
            }
            // Leg length = ActuatorShortest + percent / 100 × MaxStroke; with 600 and 280, a value
            // of 50 gives 740.
            _reachLegs[i] = ActuatorShortest + strokePercents[i] / 100f * MaxStroke;
        }

        // The current pose is tried as the seed first and the bottom pose second; success from
        // either seed is enough.
        return IsReachableFrom(_reachLegs, Actual_pos) || IsReachableFrom(_reachLegs, BottomPose);
    }

    private bool IsReachableFrom(float[] legs, float[] seed)
    {
        // Uses _reachWs and _reachLegs, which every reachability call shares.
        var pose = FK(StructureData, legs, (DenseVector)seed, _reachWs);
        // Accepts only a finite pose that maps back to the same legs within 0.1 and, when a
        // reference branch is known, lies on that branch.
        return Array.TrueForAll(pose, float.IsFinite)
            && Reproduces(StructureData, legs, pose, _reachWs, 0.1f)
            && (_fkBranchSign == 0 || BranchSign(StructureData, pose, _reachWs) == _fkBranchSign);
    }

    public float ZAxisAngle
    {
        get => _RRP[2];
        set
        {
            // Compares with the stored element, so writing the same angle raises nothing.
            if (ZAxisAngle == value)
            {
                return;
            }
            _RRP[2] = value;
            OnPropertyChanged(nameof(ZAxisAngle));
        }
    }

    // ---------------- 单步微调 ----------------

    private bool IsPoseJogging;

    /// <summary>
    /// Velocity table captured at key-down; only the entry of the jogged axis is read on each tick.
    /// </summary>
    private CommandParameters _poseJogCp;

    private int PoseJogSign = 1;

    /// <summary>
    /// -1 when idle; PoseJog sends nothing unless the index is 0..5.
    /// </summary>
    private int PoseJogIndex = -1;

    private MotionHost.Core.DataStruct.HostToMotion h2mPoseJog = new MotionHost.Core.DataStruct.HostToMotion();

    /// <summary>+ 向 微调</summary>
    public void JogPositiveDown(int poseJogIndex, CommandParameters poseJogCp)
    {
        // Key-down is refused while disconnected, frozen or self-checking; key-up always clears.
        if (IsConnected && !IsFrozen && !IsSelfChecking)
        {
            JogPositiveDownInner(poseJogIndex, poseJogCp);
        }
    }
    private void JogPositiveDownInner(int poseJogIndex, CommandParameters poseJogCp)
    {
        _poseJogCp = poseJogCp;
        IsPoseJogging = true;
        PoseJogSign = 1;
        PoseJogIndex = poseJogIndex;
    }

    public void JogPositiveUp()
    {
        IsPoseJogging = false;
        PoseJogIndex = -1;
    }

    /// <summary>- 向 微调</summary>
    public void JogNegativeDown(int poseJogIndex, CommandParameters poseJogCp)
    {
        if (IsConnected && !IsFrozen && !IsSelfChecking)
        {
            JogNegativeDownInner(poseJogIndex, poseJogCp);
        }
    }
    private void JogNegativeDownInner(int poseJogIndex, CommandParameters poseJogCp)
    {
        _poseJogCp = poseJogCp;
        IsPoseJogging = true;
        PoseJogSign = -1;
        PoseJogIndex = poseJogIndex;
    }

    public void JogNegativeUp()
    {
        IsPoseJogging = false;
        PoseJogIndex = -1;
    }

    /// <summary>位姿微调: 每拍在选中的自由度上累加一段位移后下发.</summary>
    private uint PoseJog()
    {
        h2mPoseJog.CommandWord = eCommandWord.COMMAND_Run;
        h2mPoseJog.MessageID = eMessageID.DOF_CommandData;
        switch (PoseJogIndex)
        {
            case 0:
                // Axis order is roll, pitch, yaw, surge, sway, heave. Each tick adds sign × Vel ×
                // 0.01: Vel[0] = 2 adds 0.02 to Roll per tick.
                h2mPoseJog.Roll += PoseJogSign * _poseJogCp.Vel[0] * NetInterval;
                break;
            case 1:
                h2mPoseJog.Pitch += PoseJogSign * _poseJogCp.Vel[1] * NetInterval;
                break;
            case 2:
                h2mPoseJog.Yaw += PoseJogSign * _poseJogCp.Vel[2] * NetInterval;
                break;
            case 3:
                h2mPoseJog.Surge += PoseJogSign * _poseJogCp.Vel[3] * NetInterval;
                break;
            case 4:
                h2mPoseJog.Sway += PoseJogSign * _poseJogCp.Vel[4] * NetInterval;
                break;
            case 5:
                h2mPoseJog.Heave += PoseJogSign * _poseJogCp.Vel[5] * NetInterval;
                break;
            default:
                // An unknown index sends nothing and returns 0.
                return 0;
        }
        return UdpSend(h2mPoseJog);
    }
}
