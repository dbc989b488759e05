/*
 * Holds one set of editable motion values (two string identifiers plus float and bool fields) as a
 * bindable view model. Every setter follows one pattern. It compares the new value with the
 * backing field and returns without notification when they are equal. Otherwise it stores the
 * value and raises PropertyChanged with the property's own name via nameof, so a renamed property
 * keeps its notification in step. No setter validates ranges or relates one property to another.
 */
using System;

namespace MotionHost.Core;

public class MotionData : ViewModelBase
{
    private string _id = "";
    /// <summary>
    /// Ordinal comparison is case-sensitive, so changing only the letter case counts as a change
    /// and notifies. A null value is accepted and replaces the empty default.
    /// </summary>
    public string ID
    {
        get => _id;
        set
        {
            if (string.Equals(_id, value, StringComparison.Ordinal))
            {
                return;
            }

            _id = value;
            OnPropertyChanged(nameof(ID));
        }
    }

    private string _actuator_ID = "";
    /// <summary>
    /// Follows the same ordinal rule as ID. The two identifiers are stored independently, and
    /// nothing here checks that they agree.
    /// </summary>
    public string Actuator_ID
    {
        get => _actuator_ID;
        set
        {
            if (string.Equals(_actuator_ID, value, StringComparison.Ordinal))
            {
                return;
            }

            _actuator_ID = value;
            OnPropertyChanged(nameof(Actuator_ID));
        }
    }

    private float _Sine_amp;
    /// <summary>
    /// Floats are compared with exact equality, so any tiny difference notifies, while 0.0 and -0.0
    /// count as equal. Assigning NaN notifies every time because NaN never equals itself. The other
    /// float properties behave the same way.
    /// </summary>
    public float Sine_amp
    {
        get => _Sine_amp;
        set
        {
            if (_Sine_amp == value)
            {
                return;
            }

            _Sine_amp = value;
            OnPropertyChanged(nameof(Sine_amp));
        }
    }

    private float _Sine_fre;
    public float Sine_fre
    {
        get => _Sine_fre;
        set
        {
            if (_Sine_fre == value)
            {
                return;
            }

            _Sine_fre = value;
            OnPropertyChanged(nameof(Sine_fre));
        }
    }

    private float _Sine_pha;
    public float Sine_pha
    {
        get => _Sine_pha;
        set
        {
            if (_Sine_pha == value)
            {
                return;
            }

            _Sine_pha = value;
            OnPropertyChanged(nameof(Sine_pha));
        }
    }


    private float _ptp_pos;
    /// <summary>
    /// Starts at 0, like every float here, because the backing fields have no initializer.
    /// </summary>
    public float ptp_pos
    {
        get => _ptp_pos;
        set
        {
            if (_ptp_pos == value)
            {
                return;
            }

            _ptp_pos = value;
            OnPropertyChanged(nameof(ptp_pos));
        }
    }

    private float _ptp_vel;
    public float ptp_vel
    {
        get => _ptp_vel;
        set
        {
            if (_ptp_vel == value)
            {
                return;
            }

            _ptp_vel = value;
            OnPropertyChanged(nameof(ptp_vel));
        }
    }

    private float _step_target;
    /// <summary>
    /// step_target is a plain stored value. Setting it triggers nothing in this class beyond its
    /// own notification.
    /// </summary>
    public float step_target
    {
        get => _step_target;
        set
        {
            if (_step_target == value)
            {
                return;
            }

            _step_target = value;
            OnPropertyChanged(nameof(step_target));
        }
    }


    private bool _jog_forward;
    /// <summary>
    /// Independent of jog_backward: setting one leaves the other untouched, so both can be true at
    /// once.
    /// </summary>
    public bool jog_forward
    {
        get => _jog_forward;
        set
        {
            if (_jog_forward == value)
            {
                return;
            }

            _jog_forward = value;
            OnPropertyChanged(nameof(jog_forward));
        }
    }

    private bool _jog_backward;
    public bool jog_backward
    {
        get => _jog_backward;
        set
        {
            if (_jog_backward == value)
            {
                return;
            }

            _jog_backward = value;
            OnPropertyChanged(nameof(jog_backward));
        }
    }

    private float _Jog_vel;
    /// <summary>
    /// Jog_vel and Actuator_JogVel have separate backing fields, and changing one raises no
    /// notification for the other.
    /// </summary>
    public float Jog_vel
    {
        get => _Jog_vel;
        set
        {
            if (_Jog_vel == value)
            {
                return;
            }

            _Jog_vel = value;
            OnPropertyChanged(nameof(Jog_vel));
        }
    }

    private float _actuator_sine_amp;
    /// <summary>
    /// The actuator_sine_* values are stored apart from Sine_amp, Sine_fre and Sine_pha. None of
    /// them copies or notifies the others.
    /// </summary>
    public float actuator_sine_amp
    {
        get => _actuator_sine_amp;
        set
        {
            if (_actuator_sine_amp == value)
            {
                return;
            }

            _actuator_sine_amp = value;
            OnPropertyChanged(nameof(actuator_sine_amp));
        }
    }

    private float _actuator_sine_fre;
    public float actuator_sine_fre
    {
        get => _actuator_sine_fre;
        set
        {
            if (_actuator_sine_fre == value)
            {
                return;
            }

            _actuator_sine_fre = value;
            OnPropertyChanged(nameof(actuator_sine_fre));
        }
    }

    private float _actuator_sine_pha;
    public float actuator_sine_pha
    {
        get => _actuator_sine_pha;
        set
        {
            if (_actuator_sine_pha == value)
            {
                return;
            }

            _actuator_sine_pha = value;
            OnPropertyChanged(nameof(actuator_sine_pha));
        }
    }

    private float _Actuator_JogVel;
    public float Actuator_JogVel
    {
        get => _Actuator_JogVel;
        set
        {
            if (_Actuator_JogVel == value)
            {
                return;
            }

            _Actuator_JogVel = value;
            OnPropertyChanged(nameof(Actuator_JogVel));
        }
    }

}
