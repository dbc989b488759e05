/*
 * Holds one actuator's live readings and limits (stroke, torque, speed, alarm code) as
 * change-notifying properties built on ViewModelBase. Each setter stores a value only when it
 * differs from the current one and then calls OnPropertyChanged, so repeated equal writes raise
 * nothing. IsTorqueNegative, IsSpeedNegative and HasAlarm are computed and have no setters. The
 * Torque, Speed and AlarmCode setters therefore raise those flags' notices as well, just before
 * their own.
 */
namespace MotionHost.Core;

public class Actuator : ViewModelBase
{
    float maxStroke;
    float maxStrokeVel;
    /// <summary>
    /// Starts as NaN. NaN is unequal to everything, itself included, so the Stroke setter's !=
    /// check passes whenever the stored or the new value is NaN, and each such write raises a
    /// notice.
    /// </summary>
    float stroke = float.NaN;
    float torque;
    float torqueAbs;
    uint alarmCode;
    float speed;
    float speedPercent;

    public float MaxStroke
    {
        get => maxStroke;
        set
        {
            if (maxStroke != value)
            {
                maxStroke = value;
                OnPropertyChanged(nameof(MaxStroke));
            }
        }
    }

    public float MaxStrokeVel
    {
        get => maxStrokeVel;
        set
        {
            if (maxStrokeVel != value)
            {
                maxStrokeVel = value;
                OnPropertyChanged(nameof(MaxStrokeVel));
            }
        }
    }

    public float Stroke
    {
        get => stroke;
        set
        {
            if (stroke != value)
            {
                stroke = value;
                OnPropertyChanged(nameof(Stroke));
                return;
            }
        }
    }

    /// <summary>
    /// True for any value below 0.001, so zero and tiny positives such as 0.0005 also count. For
    /// example, Torque = 0 gives true.
    /// </summary>
    public bool IsTorqueNegative =>
        Torque < 0.001f;

    public float Torque
    {
        get => torque;
        set
        {
            if (torque != value)
            {
                torque = value;
                // This flag is derived from torque, so its notice is raised here; without it,
                // bound listeners would keep a stale sign.
                OnPropertyChanged(nameof(IsTorqueNegative));
                OnPropertyChanged(nameof(Torque));
            }
        }
    }

    public float TorqueAbs
    {
        get => torqueAbs;
        set
        {
            // Has no dependent flag, so only its own notice is raised.
            if (torqueAbs == value)
            {
                return;
            }

            torqueAbs = value;
            OnPropertyChanged(nameof(TorqueAbs));
        }
    }

    public uint AlarmCode
    {
        get => alarmCode;
        set
        {
            if (alarmCode != value)
            {
                alarmCode = value;
                // HasAlarm is computed from the code, so it is notified together with AlarmCode.
                OnPropertyChanged(nameof(HasAlarm));
                OnPropertyChanged(nameof(AlarmCode));
                return;
            }
        }
    }

    /// <summary>
    /// Any nonzero code counts as an alarm, for example 0x10; only 0 means none.
    /// </summary>
    public bool HasAlarm =>
        AlarmCode != 0;

    public bool IsSpeedNegative =>
        Speed < 0.001f;

    public float Speed
    {
        get => speed;
        set
        {
            if (speed != value)
            {
                speed = value;
                OnPropertyChanged(nameof(IsSpeedNegative));
                OnPropertyChanged(nameof(Speed));
                return;
            }
        }
    }

    public float SpeedPercent
    {
        get => speedPercent;
        set
        {
            if (speedPercent != value)
            {
                speedPercent = value;
                OnPropertyChanged(nameof(SpeedPercent));
            }
        }
    }
}
