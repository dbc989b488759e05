/*
 * Sends absolute pose commands: each Move call writes all six values into one reused packet as
 * DOF_CommandData under COMMAND_Run and sends it through UdpSend.
 */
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
	// ---------------- 位姿模式下的绝对指令 ----------------

	private MotionHost.Core.DataStruct.HostToMotion _h2MMove;

	/// <summary>位姿模式: 下发给定的绝对位姿.</summary>
	public uint Move(float roll, float pitch, float yaw, float surge, float sway, float heave)
	{
		// The public method adds no connection or state checks of its own; the interlock filter in
		// UdpSend is its only gate.
		return MoveInner(roll, pitch, yaw, surge, sway, heave);
	}

	private uint MoveInner(float roll, float pitch, float yaw, float surge, float sway, float heave)
	{
		// UdpSend replaces this SequenceCount with a new command id before the packet is sent.
		_h2MMove.SequenceCount = ReceiveCount;
		_h2MMove.CommandWord = eCommandWord.COMMAND_Run;
		_h2MMove.MessageID = eMessageID.DOF_CommandData;
		_h2MMove.Roll = roll;
		_h2MMove.Pitch = pitch;
		_h2MMove.Yaw = yaw;
		_h2MMove.Surge = surge;
		_h2MMove.Sway = sway;
		_h2MMove.Heave = heave;
		return UdpSend(_h2MMove);
	}
}
