/*
 * Feeds a MotionBase raw status frames and checks what it derives from them: state, I/O bits,
 * actuator readings, the pose solved from leg strokes, packet loss and the warning history. Frame
 * builds each packet by running inverse kinematics on a pose with the emulator geometry and
 * storing each leg length minus the shortest actuator length as that leg's stroke. MotionBase has
 * to reverse this to recover the pose. The last test parses device fault-code JSON.
 */
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Single;
using MotionHost.Core;
using MotionHost.Core.DataStruct;
using MotionHost.Core.DeviceCodes;
using MotionHost.Core.Enums;
using ValteNo.CommonModule;
using static MotionHost.Core.kinematic.StewartKinematicV2;

namespace MotionHost.Tests.Core;

public class StatusFrameTests
{
    /// <summary>A MotionBase past its parameter read, with the emulator's geometry.</summary>
    private static MotionBase ConnectedMotionBase()
    {
        // The geometry matches Platform.Structure, so that the kinematics in Frame and in
        // MotionBase agree; MaxStrokeVel 200 is the base for the speed percentage.
        var motion = new MotionBase();
        motion.StructureData.Init(Platform.BaseLongSide, Platform.BaseShortSide, Platform.MotionLongSide, Platform.MotionShortSide,
            Platform.ZeroLength + Platform.Stroke, Platform.ZeroLength + 2 * Platform.Stroke, Platform.Hinges);
        motion.ActuatorShortest = motion.StructureData.ActuatorShortest;
        motion.MaxStrokeVel = 200;
        motion.Test_InitBottomPose();
        motion.Test_SetIsConnected(true);
        return motion;
    }

    private static unsafe byte[] Frame(uint sequence, eState state, eSubState sub, float[] pose, uint warning = 0, byte di = 0)
    {
        var sd = Platform.Structure();
        var legs = new float[6];
        IK(sd, new DenseVector(pose), legs, Matrix<float>.Build.Dense(6, 6));
        var m2h = new MotionToHost
        {
            SequenceCount = sequence, SerialNumber = 1234, StatusWord = state, MotionState = sub,
            ErrorCode = 0x10, WarningCode = warning, DIword = di, DOword = 0x81,
            Roll = pose[0], Pitch = pose[1], Yaw = pose[2], Surge = pose[3], Sway = pose[4], Heave = pose[5],
            Driver3_torque = -120, Driver3_errorCode = 7, Driver3_speed = 50,
        };
        // Stroke is measured from the shortest actuator length, so a leg at its shortest gives
        // stroke 0.
        for (var i = 0; i < 6; i++) m2h.Stroke[i] = legs[i] - sd.ActuatorShortest;
        return m2h.StructToBytesSpan().ToArray();
    }

    [Fact]
    public void AStatusFrameUpdatesStateActuatorsAndThePoseByForwardKinematics()
    {
        using var motion = ConnectedMotionBase();
        var ticks = 0;
        motion.M2HReceived += (_, _) => ticks++;
        float[] pose = [4, -3, 2, 30, -20, 15];

        // DIword 0x02 sets bit 1 only, so DI2 is true and DI1 is false.
        motion.Test_ReceivePacket(Frame(1, eState.STATE_Running, eSubState.DOF, pose, di: 0x02));

        Assert.Equal(1, ticks);
        Assert.Equal(eState.STATE_Running, motion.StatusWord);
        Assert.True(motion.IsStatusWordValid);
        Assert.Equal(eSubState.DOF, motion.MotionState);
        Assert.Equal(0x10u, motion.ErrorCode);
        Assert.True(motion.DI2);
        Assert.False(motion.DI1);
        // DOword 0x81 sets bits 0 and 7, so DO1 and DO8 are on and DO2 is off.
        Assert.True(motion.DO1 && motion.DO8 && !motion.DO2);
        Assert.Equal(-120f, motion.Actuators[2].Torque);
        Assert.Equal(120f, motion.Actuators[2].TorqueAbs);
        Assert.Equal(7u, motion.Actuators[2].AlarmCode);
        // A driver speed of 50 against MaxStrokeVel 200 gives 25 percent.
        Assert.Equal(25f, motion.Actuators[2].SpeedPercent);
        for (var i = 0; i < 6; i++)
        {
            Assert.True(motion.DOFs[i].IsActualValueValid);
            // The actual value comes from forward kinematics on the strokes, so it matches only
            // within 0.05; the demand value is copied exactly from the frame's pose fields.
            Assert.Equal(pose[i], motion.DOFs[i].ActualValue, 0.05f);
            Assert.Equal(pose[i], motion.DOFs[i].DemandValue);
        }
    }

    [Fact]
    public void NoPoseIsSolvedWhileTheStateCarriesNoLegLengths()
    {
        using var motion = ConnectedMotionBase();
        motion.Test_ReceivePacket(Frame(1, eState.STATE_Running, eSubState.DOF, [1, 1, 1, 1, 1, 1]));
        Assert.True(motion.DOFs[0].IsActualValueValid);

        // A PoweringUp frame must invalidate every actual value and put the 3D pose back to the
        // bottom pose.
        motion.Test_ReceivePacket(Frame(2, eState.STATE_PoweringUp, eSubState.IDLE, new float[6]));

        Assert.All(motion.DOFs, d => Assert.False(d.IsActualValueValid));
        Assert.Equal(motion.BottomPose, motion.Get3DPose());
    }

    [Fact]
    public void SkippedSequenceNumbersCountAsLossAndNewWarningsEnterTheHistory()
    {
        using var motion = ConnectedMotionBase();
        motion.Test_ReceivePacket(Frame(10, eState.STATE_Neutral, eSubState.IDLE, new float[6]));
        // Jumping from sequence 10 to 14 skips 11, 12 and 13, so three packets count as lost.
        motion.Test_ReceivePacket(Frame(14, eState.STATE_Neutral, eSubState.IDLE, new float[6], warning: MotionBase.WarningMotionFrozen));
        motion.Test_ReceivePacket(Frame(15, eState.STATE_Neutral, eSubState.IDLE, new float[6], warning: MotionBase.WarningMotionFrozen));

        Assert.Equal(3, motion.ReceiveDiagnostics.LostPacketCount);
        Assert.True(motion.IsMotionFrozen);
        // Frame 15 repeats the same warning, and the history still holds a single item, recorded
        // with the state it arrived in.
        var item = Assert.Single(motion.WarningHisList);
        Assert.Equal(MotionBase.WarningMotionFrozen, item.WarningCode);
        Assert.Equal(eState.STATE_Neutral, item.StatusWord);
    }

    [Fact]
    public void DeviceCodeTablesReadTheDeviceFileFormat()
    {
        const string json = """
            {
              "FileType": "FaultCodes", "FileVersion": 1, "FirmwareVersion": "1.75.8",
              "Faults": [
                { "Code": "0x00000001", "Name": "driverError", "Message": "servo driver reports error", "MessageCN": "伺服驱动器上报故障" },
                { "Code": "0x00000400", "Name": "OverMotorSpeed", "Message": "command speed over motor max RPM", "MessageCN": "指令速度超电机最大转速" }
              ]
            }
            """;

        var faults = DeviceCodeTableJson.TryParseFaults(json);

        // The mask is 0x1 OR 0x400, which is 0x401.
        Assert.Equal(0x401u, faults.CoveredMask);
        Assert.Equal(new DeviceCodeEntry(0x400, "OverMotorSpeed", "command speed over motor max RPM", "指令速度超电机最大转速"), faults.Entries[1]);
        // The same faults file parsed as warnings, and malformed JSON, both give the shared Empty
        // table.
        Assert.Same(DeviceCodeTable.Empty, DeviceCodeTableJson.TryParseWarnings(json));
        Assert.Same(DeviceCodeTable.Empty, DeviceCodeTableJson.TryParseFaults("{ not json"));
    }
}
