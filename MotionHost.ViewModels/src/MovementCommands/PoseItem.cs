/*
 * Describes one editable pose entry: a name and index, six position and six velocity values, a
 * dwell time in milliseconds, and two status flags. Each setter raises PropertyChanged only when
 * the stored value actually changes. IsMoving is derived from IsCurrent and IsDwelling, and the
 * setters of both flags also raise a change for IsMoving, so bindings to it refresh even though it
 * has no setter.
 */
using MotionHost.Core;
using System;

namespace MotionHost.ViewModels.MovementCommands;

public class PoseItem : ViewModelBase
{
    private string _name = "";
    private int _nameIndex;
    private float _pos0;
    private float _pos1;
    private float _pos2;
    private float _pos3;
    private float _pos4;
    private float _pos5;
    /// <summary>
    /// These velocity defaults match P2PViewModel's unconnected fallbacks: 1 for indices 0 to 2 and
    /// 50 for indices 3 to 5.
    /// </summary>
    private float _vel0 = 1;
    private float _vel1 = 1;
    private float _vel2 = 1;
    private float _vel3 = 50;
    private float _vel4 = 50;
    private float _vel5 = 50;
    /// <summary>
    /// Dwell time in milliseconds, 500 by default. Being a uint, it cannot hold a negative value.
    /// </summary>
    private uint _dwellMs = 500;
    private bool _isCurrent;
    private bool _isDwelling;

    public int NameIndex
    {
        get => _nameIndex;
        set
        {
            if (_nameIndex == value) return;
            _nameIndex = value;
            OnPropertyChanged();
        }
    }

    public string Name
    {
        get => _name;
        set
        {
            // The comparison is ordinal, so a change of letter case alone counts as a change and
            // raises PropertyChanged.
            if (string.Equals(_name, value, StringComparison.Ordinal)) return;
            _name = value;
            OnPropertyChanged();
        }
    }

    public float Pos0
    {
        get => _pos0;
        set { if (_pos0 != value) { _pos0 = value; OnPropertyChanged(); } }
    }

    public float Pos1
    {
        get => _pos1;
        set { if (_pos1 != value) { _pos1 = value; OnPropertyChanged(); } }
    }

    public float Pos2
    {
        get => _pos2;
        set { if (_pos2 != value) { _pos2 = value; OnPropertyChanged(); } }
    }

    public float Pos3
    {
        get => _pos3;
        set { if (_pos3 != value) { _pos3 = value; OnPropertyChanged(); } }
    }

    public float Pos4
    {
        get => _pos4;
        set { if (_pos4 != value) { _pos4 = value; OnPropertyChanged(); } }
    }

    public float Pos5
    {
        get => _pos5;
        set { if (_pos5 != value) { _pos5 = value; OnPropertyChanged(); } }
    }

    public float Vel0
    {
        get => _vel0;
        set { if (_vel0 != value) { _vel0 = value; OnPropertyChanged(); } }
    }

    public float Vel1
    {
        get => _vel1;
        set { if (_vel1 != value) { _vel1 = value; OnPropertyChanged(); } }
    }

    public float Vel2
    {
        get => _vel2;
        set { if (_vel2 != value) { _vel2 = value; OnPropertyChanged(); } }
    }

    public float Vel3
    {
        get => _vel3;
        set { if (_vel3 != value) { _vel3 = value; OnPropertyChanged(); } }
    }

    public float Vel4
    {
        get => _vel4;
        set { if (_vel4 != value) { _vel4 = value; OnPropertyChanged(); } }
    }

    public float Vel5
    {
        get => _vel5;
        set { if (_vel5 != value) { _vel5 = value; OnPropertyChanged(); } }
    }

    public uint DwellMs
    {
        get => _dwellMs;
        set { if (_dwellMs != value) { _dwellMs = value; OnPropertyChanged(); } }
    }

    public bool IsCurrent
    {
        get => _isCurrent;
        set
        {
            if (_isCurrent == value) return;
            _isCurrent = value;
            // Raised after the field is written, so a handler that reads IsMoving already sees the
            // new result.
            OnPropertyChanged(nameof(IsMoving));
            OnPropertyChanged();
        }
    }

    public bool IsDwelling
    {
        get => _isDwelling;
        set
        {
            if (_isDwelling == value) return;
            _isDwelling = value;
            // IsMoving depends on this flag, so it is notified here as well.
            OnPropertyChanged(nameof(IsMoving));
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// True only while the item is current and not dwelling. IsCurrent true with IsDwelling false
    /// gives true; as soon as IsDwelling turns true, the result drops to false.
    /// </summary>
    public bool IsMoving => IsCurrent && !IsDwelling;
}
