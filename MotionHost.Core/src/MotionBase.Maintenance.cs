/*
 * Implements maintenance mode, in which each of the six axes can be enabled on its own and one
 * enabled axis can be jogged at a signed speed. The enable flags and the jog target live under
 * _maintenanceSync and are copied into a Maintain packet whenever they change. During a jog,
 * SendDaTa repeats that packet on each tick. The jog ends on key-up, when its axis is disabled, or
 * as soon as any other command has been sent after it. The controller leaves maintenance only
 * through a restart sent on the settings port.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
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
    // ---------------- 维护模式 ----------------

    public const float MaintenanceJogSpeedMin = 0.01f;
    /// <summary>
    /// Jog speed magnitudes above this value are clamped down; magnitudes below
    /// MaintenanceJogSpeedMin are refused rather than raised.
    /// </summary>
    public const float MaintenanceJogSpeedMax = 10f;

    /// <summary>
    /// Guards the enable array and the jog axis and speed, which are touched both by UI calls and
    /// by the tick path.
    /// </summary>
    private readonly object _maintenanceSync = new object();
    private readonly bool[] _maintenanceEnable = new bool[6];
    private int _maintenanceJogAxis = -1;
    private float _maintenanceJogSpeed;
    /// <summary>
    /// Id of the last maintenance packet sent. 0 means none has been sent yet, which
    /// IsLastCommandMine treats as still current.
    /// </summary>
    private uint _maintenanceCommandId;

    /// <summary>
    /// Observable copy of the jog axis for the UI. It is updated outside the lock, after the locked
    /// state has changed.
    /// </summary>
    private int _maintenanceJoggingAxis = -1;

    public int MaintenanceJoggingAxis
    {
        get => _maintenanceJoggingAxis;
        private set
        {
            if (_maintenanceJoggingAxis == value)
            {
                return;
            }
            _maintenanceJoggingAxis = value;
            OnPropertyChanged(nameof(IsMaintenanceJogging));
            OnPropertyChanged(nameof(MaintenanceJoggingAxis));
        }
    }

    public bool IsMaintenanceJogging => MaintenanceJoggingAxis >= 0;

    public static bool IsMaintenanceEntryState(eState state)
    {
        // Maintenance can be entered only from PoweredUp or Fault.
        return state is eState.STATE_PoweredUp or eState.STATE_Fault;
    }

    public bool IsInMaintenance => StatusWord == eState.STATE_Maintenance;

    public bool CanEnterMaintenanceMode => IsConnected && !IsSelfChecking && IsMaintenanceEntryState(StatusWord);

    public bool CanRestartController => IsConnected && IsInMaintenance;

    private uint SendMaintenancePacket(eCommandWord commandWord)
    {
        bool[] enable;
        int jogAxis;
        float speed;
        lock (_maintenanceSync)
        {
            // The array is cloned under the lock, so the packet is built from one consistent
            // snapshot while other threads change the flags.
            enable = (bool[])_maintenanceEnable.Clone();
            jogAxis = _maintenanceJogAxis;
            speed = _maintenanceJogSpeed;
        }

        // Enables go out as 1 or 0 in Var11..Var16. The signed speed goes only into the Var2x slot
        // of the jogging axis: axis 2 at -3 gives Var23 = -3, and every other Var2x is 0.
        var h2m = new MotionHost.Core.DataStruct.HostToMotion
        {
            MessageID = eMessageID.Maintenance,
            CommandWord = commandWord,
            Var11 = enable[0] ? 1 : 0,
            Var12 = enable[1] ? 1 : 0,
            Var13 = enable[2] ? 1 : 0,
            Var14 = enable[3] ? 1 : 0,
            Var15 = enable[4] ? 1 : 0,
            Var16 = enable[5] ? 1 : 0,
            Var21 = jogAxis == 0 ? speed : 0,
            Var22 = jogAxis == 1 ? speed : 0,
            Var23 = jogAxis == 2 ? speed : 0,
            Var24 = jogAxis == 3 ? speed : 0,
            Var25 = jogAxis == 4 ? speed : 0,
            Var26 = jogAxis == 5 ? speed : 0,
        };
        // Remembers the id, so MaintenanceJogTick can tell whether a later command has taken this
        // one's place.
        return _maintenanceCommandId = UdpSend(h2m);
    }

    public uint EnterMaintenanceMode()
    {
        if (!IsConnected)
        {
            return 0;
        }
        // Entering starts from a clean state: all axes disabled, no jog, and the id cleared; the
        // first packet therefore enables nothing.
        ResetMaintenanceState();
        _maintenanceCommandId = 0;
        return SendMaintenancePacket(eCommandWord.COMMAND_Maintain);
    }

    public void RestartController()
    {
        if (!IsConnected)
        {
            return;
        }
        // Sends the jog stop first, while still in maintenance, then clears local state and resets
        // the controller through the settings port.
        StopMaintenanceJog(sendStopPacket: true);
        ResetMaintenanceState();
        Reset();
    }

    /// <summary>退出维护模式: 控制器只能靠重启离开维护, 所以就是 <see cref="RestartController"/>.</summary>
    public void ExitMaintenanceMode() => RestartController();

    public bool SetMaintenanceEnable(int axis, bool enable)
    {
        // The unsigned cast rejects negative axes in the same comparison as those above 5.
        if ((uint)axis >= 6)
        {
            return false;
        }
        if (!IsConnected || IsFrozen || IsSelfChecking || StatusWord != eState.STATE_Maintenance)
        {
            return false;
        }
        var stoppedJog = false;
        lock (_maintenanceSync)
        {
            // Setting an axis to the value it already has succeeds without sending anything.
            if (_maintenanceEnable[axis] == enable)
            {
                return true;
            }
            _maintenanceEnable[axis] = enable;
            // Disabling the axis that is jogging also ends that jog.
            if (!enable && _maintenanceJogAxis == axis)
            {
                _maintenanceJogAxis = -1;
                _maintenanceJogSpeed = 0;
                stoppedJog = true;
            }
        }
        if (stoppedJog)
        {
            MaintenanceJoggingAxis = -1;
        }
        // The packet carries every enable flag, not only the one that changed.
        SendMaintenancePacket(eCommandWord.COMMAND_Maintain);
        return true;
    }

    public bool MaintenanceJogDown(int axis, int sign, float speedMmPerSecond)
    {
        if ((uint)axis >= 6)
        {
            return false;
        }
        if (!IsConnected || IsFrozen || IsSelfChecking || StatusWord != eState.STATE_Maintenance)
        {
            return false;
        }
        // The direction comes from sign and the magnitude from the speed: sign -1 with 25 becomes
        // -10 after the clamp. NaN and magnitudes under 0.01 are refused.
        var magnitude = Math.Abs(speedMmPerSecond);
        if (float.IsNaN(magnitude) || magnitude < MaintenanceJogSpeedMin)
        {
            return false;
        }
        magnitude = Math.Min(magnitude, MaintenanceJogSpeedMax);
        lock (_maintenanceSync)
        {
            // Only an enabled axis can be jogged.
            if (!_maintenanceEnable[axis])
            {
                return false;
            }
            // Only one axis jogs at a time; a second key-down during a jog is refused.
            if (_maintenanceJogAxis >= 0)
            {
                return false;
            }
            _maintenanceJogAxis = axis;
            _maintenanceJogSpeed = (sign >= 0 ? 1 : -1) * magnitude;
        }
        MaintenanceJoggingAxis = axis;
        _maintenanceCommandId = 0;
        SendMaintenancePacket(eCommandWord.COMMAND_Maintain);
        return true;
    }

    public void MaintenanceJogUp()
    {
        StopMaintenanceJog(sendStopPacket: true);
    }

    private void StopMaintenanceJog(bool sendStopPacket)
    {
        // Does nothing when no jog is active. Otherwise it clears the jog and, when asked and
        // connected, sends a packet with all speeds at zero while keeping the enables.
        lock (_maintenanceSync)
        {
            if (_maintenanceJogAxis < 0)
            {
                return;
            }
            _maintenanceJogAxis = -1;
            _maintenanceJogSpeed = 0;
        }
        MaintenanceJoggingAxis = -1;
        if (sendStopPacket && IsConnected)
        {
            SendMaintenancePacket(eCommandWord.COMMAND_Maintain);
        }
    }

    private void ResetMaintenanceState()
    {
        // Clears enables and jog without sending anything. It runs on disconnect, on changes into
        // or out of maintenance, and before entering or restarting.
        lock (_maintenanceSync)
        {
            Array.Clear(_maintenanceEnable, 0, _maintenanceEnable.Length);
            _maintenanceJogAxis = -1;
            _maintenanceJogSpeed = 0;
        }
        MaintenanceJoggingAxis = -1;
    }

    /// <summary>维护点动期间每拍重发; 最近一条指令已不是维护包时停止点动.</summary>
    private void MaintenanceJogTick()
    {
        // Another command went out after the last maintenance packet, so the jog ends locally
        // without sending a stop packet that would overwrite it.
        if (!IsLastCommandMine(_maintenanceCommandId))
        {
            StopMaintenanceJog(sendStopPacket: false);
            return;
        }
        SendMaintenancePacket(eCommandWord.COMMAND_Maintain);
    }
}
