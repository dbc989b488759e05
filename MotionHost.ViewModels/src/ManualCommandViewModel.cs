/*
 * Lets a user fill the header, pose and variable fields of a HostToMotion packet by hand and send
 * it through MotionBase.UdpSend. Each bound property stores its value and, when the value actually
 * changes, raises a notification under the SendCommand name before its own. Reset zeroes the
 * packet fields through the same setters. Send copies all current values into a new HostToMotion
 * and returns the result of UdpSend.
 */
using Prism.Commands;

using MotionHost.Core;
using MotionHost.Core.DataStruct;
using MotionHost.Core.Enums;


namespace MotionHost.ViewModels
{
    /// <summary>
    /// All packet state lives in the backing fields below; the motion base is used only when Send
    /// runs.
    /// </summary>
    public class ManualCommandViewModel : ViewModelBase
    {
        private readonly MotionBase _motionBase;

        /// <summary>
        /// The motion base is stored for Send; the constructor neither reads from it nor subscribes
        /// to it.
        /// </summary>
        public ManualCommandViewModel(MotionBase motionBase)
        {
            _motionBase = motionBase;
        }

        /// <summary>
        /// Starts at 128. Unlike the packet fields, it raises no SendCommand notification and is
        /// left alone by Reset.
        /// </summary>
        private uint _packetLength = 128;
        public uint PacketLength
        {
            get => _packetLength;
            set
            {
                // The equality guard stops redundant notifications, so writing the same value back
                // from a binding raises nothing.
                if (_packetLength == value)
                    return;
                _packetLength = value;
                OnPropertyChanged(nameof(PacketLength));
            }
        }

        /// <summary>
        /// Copied into the packet by Send but not touched by Reset, so it keeps its value across
        /// resets.
        /// </summary>
        private uint _sequenceCount;
        public uint SequenceCount
        {
            get => _sequenceCount;
            set
            {
                if (_sequenceCount == value)
                    return;
                _sequenceCount = value;
                // The SendCommand notification comes before the property's own. Because
                // SendCommand returns the same cached command, a binding that re-reads it gets the
                // same instance.
                OnPropertyChanged(nameof(SendCommand));
                OnPropertyChanged(nameof(SequenceCount));
            }
        }

        /// <summary>
        /// Reversed and the other Reversed fields are copied into the packet exactly as entered.
        /// </summary>
        private uint _reversed;
        public uint Reversed
        {
            get => _reversed;
            set
            {
                if (_reversed == value)
                    return;
                _reversed = value;
                OnPropertyChanged(nameof(SendCommand));
                OnPropertyChanged(nameof(Reversed));
            }
        }

        /// <summary>
        /// Stored as a raw uint and cast to eMessageID in Send without any check, so any number
        /// reaches the packet, including numbers with no named enum member.
        /// </summary>
        private uint _messageID;
        public uint MessageID
        {
            get => _messageID;
            set
            {
                if (_messageID == value)
                    return;
                _messageID = value;
                OnPropertyChanged(nameof(SendCommand));
                OnPropertyChanged(nameof(MessageID));
            }
        }

        /// <summary>
        /// Kept as a ushort and cast to eCommandWord in Send, with the same unchecked pass-through
        /// as MessageID.
        /// </summary>
        private ushort _commandWord;
        public ushort CommandWord
        {
            get => _commandWord;
            set
            {
                if (_commandWord == value)
                    return;
                _commandWord = value;
                OnPropertyChanged(nameof(SendCommand));
                OnPropertyChanged(nameof(CommandWord));
            }
        }

        /// <summary>
        /// Copied to the packet unchanged; no range is enforced here.
        /// </summary>
        private ushort _playbackFileID;
        public ushort PlaybackFileID
        {
            get => _playbackFileID;
            set
            {
                if (_playbackFileID == value)
                    return;
                _playbackFileID = value;
                OnPropertyChanged(nameof(SendCommand));
                OnPropertyChanged(nameof(PlaybackFileID));
            }
        }

        /// <summary>
        /// Follows the same pattern as the header fields above: an equality guard, then the
        /// SendCommand notification, then its own.
        /// </summary>
        private ushort _subCmd;
        public ushort SubCmd
        {
            get => _subCmd;
            set
            {
                if (_subCmd == value)
                    return;
                _subCmd = value;
                OnPropertyChanged(nameof(SendCommand));
                OnPropertyChanged(nameof(SubCmd));
            }
        }

        /// <summary>
        /// A ushort like CommandWord, while Reversed4 and Reversed5 below are uint; each is
        /// assigned to the packet field of the same name.
        /// </summary>
        private ushort _reversed3;
        public ushort Reversed3
        {
            get => _reversed3;
            set
            {
                if (_reversed3 == value)
                    return;
                _reversed3 = value;
                OnPropertyChanged(nameof(SendCommand));
                OnPropertyChanged(nameof(Reversed3));
            }
        }

        /// <summary>
        /// When Reset writes 0 to a field that is already 0, the guard returns and nothing is
        /// raised.
        /// </summary>
        private uint _reversed4;
        public uint Reversed4
        {
            get => _reversed4;
            set
            {
                if (_reversed4 == value)
                    return;
                _reversed4 = value;
                OnPropertyChanged(nameof(SendCommand));
                OnPropertyChanged(nameof(Reversed4));
            }
        }

        private uint _reversed5;
        public uint Reversed5
        {
            get => _reversed5;
            set
            {
                if (_reversed5 == value)
                    return;
                _reversed5 = value;
                OnPropertyChanged(nameof(SendCommand));
                OnPropertyChanged(nameof(Reversed5));
            }
        }

        /// <summary>
        /// Roll through Heave are the six pose values that Send copies into the packet fields of
        /// the same names.
        /// </summary>
        private float _roll;
        public float Roll
        {
            get => _roll;
            set
            {
                // Floats are compared with ==, so writing -0 over 0 counts as no change, while NaN
                // never equals itself and raises notifications on every write.
                if (_roll == value)
                    return;
                _roll = value;
                OnPropertyChanged(nameof(SendCommand));
                OnPropertyChanged(nameof(Roll));
            }
        }

        private float _pitch;
        public float Pitch
        {
            get => _pitch;
            set
            {
                if (_pitch == value)
                    return;
                _pitch = value;
                OnPropertyChanged(nameof(SendCommand));
                OnPropertyChanged(nameof(Pitch));
            }
        }

        private float _yaw;
        public float Yaw
        {
            get => _yaw;
            set
            {
                if (_yaw == value)
                    return;
                _yaw = value;
                OnPropertyChanged(nameof(SendCommand));
                OnPropertyChanged(nameof(Yaw));
            }
        }

        private float _surge;
        public float Surge
        {
            get => _surge;
            set
            {
                if (_surge == value)
                    return;
                _surge = value;
                OnPropertyChanged(nameof(SendCommand));
                OnPropertyChanged(nameof(Surge));
            }
        }

        private float _sway;
        public float Sway
        {
            get => _sway;
            set
            {
                if (_sway == value)
                    return;
                _sway = value;
                OnPropertyChanged(nameof(SendCommand));
                OnPropertyChanged(nameof(Sway));
            }
        }

        private float _heave;
        public float Heave
        {
            get => _heave;
            set
            {
                if (_heave == value)
                    return;
                _heave = value;
                OnPropertyChanged(nameof(SendCommand));
                OnPropertyChanged(nameof(Heave));
            }
        }

        /// <summary>
        /// Var11 to Var16 are the first of three groups of six floats, each copied one-to-one into
        /// the packet.
        /// </summary>
        private float _var11;
        public float Var11
        {
            get => _var11;
            set
            {
                if (_var11 == value)
                    return;
                _var11 = value;
                OnPropertyChanged(nameof(SendCommand));
                OnPropertyChanged(nameof(Var11));
            }
        }

        private float _var12;
        public float Var12
        {
            get => _var12;
            set
            {
                if (_var12 == value)
                    return;
                _var12 = value;
                OnPropertyChanged(nameof(SendCommand));
                OnPropertyChanged(nameof(Var12));
            }
        }

        private float _var13;
        public float Var13
        {
            get => _var13;
            set
            {
                if (_var13 == value)
                    return;
                _var13 = value;
                OnPropertyChanged(nameof(SendCommand));
                OnPropertyChanged(nameof(Var13));
            }
        }

        private float _var14;
        public float Var14
        {
            get => _var14;
            set
            {
                if (_var14 == value)
                    return;
                _var14 = value;
                OnPropertyChanged(nameof(SendCommand));
                OnPropertyChanged(nameof(Var14));
            }
        }

        private float _var15;
        public float Var15
        {
            get => _var15;
            set
            {
                if (_var15 == value)
                    return;
                _var15 = value;
                OnPropertyChanged(nameof(SendCommand));
                OnPropertyChanged(nameof(Var15));
            }
        }

        private float _var16;
        public float Var16
        {
            get => _var16;
            set
            {
                if (_var16 == value)
                    return;
                _var16 = value;
                OnPropertyChanged(nameof(SendCommand));
                OnPropertyChanged(nameof(Var16));
            }
        }


        /// <summary>
        /// Var21 to Var26 form the second group of six, with the same guard and notifications.
        /// </summary>
        private float _var21;
        public float Var21
        {
            get => _var21;
            set
            {
                if (_var21 == value)
                    return;
                _var21 = value;
                OnPropertyChanged(nameof(SendCommand));
                OnPropertyChanged(nameof(Var21));
            }
        }

        private float _var22;
        public float Var22
        {
            get => _var22;
            set
            {
                if (_var22 == value)
                    return;
                _var22 = value;
                OnPropertyChanged(nameof(SendCommand));
                OnPropertyChanged(nameof(Var22));
            }
        }

        private float _var23;
        public float Var23
        {
            get => _var23;
            set
            {
                if (_var23 == value)
                    return;
                _var23 = value;
                OnPropertyChanged(nameof(SendCommand));
                OnPropertyChanged(nameof(Var23));
            }
        }

        private float _var24;
        public float Var24
        {
            get => _var24;
            set
            {
                if (_var24 == value)
                    return;
                _var24 = value;
                OnPropertyChanged(nameof(SendCommand));
                OnPropertyChanged(nameof(Var24));
            }
        }

        private float _var25;
        public float Var25
        {
            get => _var25;
            set
            {
                if (_var25 == value)
                    return;
                _var25 = value;
                OnPropertyChanged(nameof(SendCommand));
                OnPropertyChanged(nameof(Var25));
            }
        }

        private float _var26;
        public float Var26
        {
            get => _var26;
            set
            {
                if (_var26 == value)
                    return;
                _var26 = value;
                OnPropertyChanged(nameof(SendCommand));
                OnPropertyChanged(nameof(Var26));
            }
        }

        /// <summary>
        /// Var31 to Var36 form the third group, the last values that Send copies.
        /// </summary>
        private float _var31;
        public float Var31
        {
            get => _var31;
            set
            {
                if (_var31 == value)
                    return;
                _var31 = value;
                OnPropertyChanged(nameof(SendCommand));
                OnPropertyChanged(nameof(Var31));
            }
        }

        private float _var32;
        public float Var32
        {
            get => _var32;
            set
            {
                if (_var32 == value)
                    return;
                _var32 = value;
                OnPropertyChanged(nameof(SendCommand));
                OnPropertyChanged(nameof(Var32));
            }
        }

        private float _var33;
        public float Var33
        {
            get => _var33;
            set
            {
                if (_var33 == value)
                    return;
                _var33 = value;
                OnPropertyChanged(nameof(SendCommand));
                OnPropertyChanged(nameof(Var33));
            }
        }

        private float _var34;
        public float Var34
        {
            get => _var34;
            set
            {
                if (_var34 == value)
                    return;
                _var34 = value;
                OnPropertyChanged(nameof(SendCommand));
                OnPropertyChanged(nameof(Var34));
            }
        }

        private float _var35;
        public float Var35
        {
            get => _var35;
            set
            {
                if (_var35 == value)
                    return;
                _var35 = value;
                OnPropertyChanged(nameof(SendCommand));
                OnPropertyChanged(nameof(Var35));
            }
        }

        private float _var36;
        public float Var36
        {
            get => _var36;
            set
            {
                if (_var36 == value)
                    return;
                _var36 = value;
                OnPropertyChanged(nameof(SendCommand));
                OnPropertyChanged(nameof(Var36));
            }
        }

        /// <summary>
        /// Cached on first read, like SendCommand.
        /// </summary>
        private DelegateCommand _resetCommand;
        public DelegateCommand ResetCommand => _resetCommand ?? (_resetCommand = new DelegateCommand(Reset));

        /// <summary>
        /// Goes through the setters, so only fields that were not already zero raise notifications.
        /// SequenceCount and PacketLength keep their values.
        /// </summary>
        public void Reset()
        {
            Reversed = 0;
            MessageID = 0;
            CommandWord = 0;
            PlaybackFileID = 0;
            SubCmd = 0;
            Reversed3 = 0;
            Reversed4 = 0;
            Reversed5 = 0;

            // The pose values are cleared in a different order from their declaration; each setter
            // is independent, so the order does not change the result.
            Pitch = 0;
            Roll = 0;
            Yaw = 0;
            Sway = 0;
            Surge = 0;
            Heave = 0;

            // With a view bound, each Var field that changes here raises two notifications, one
            // for SendCommand and one for itself.
            Var11 = 0;
            Var12 = 0;
            Var13 = 0;
            Var14 = 0;
            Var15 = 0;
            Var16 = 0;

            Var21 = 0;
            Var22 = 0;
            Var23 = 0;
            Var24 = 0;
            Var25 = 0;
            Var26 = 0;

            Var31 = 0;
            Var32 = 0;
            Var33 = 0;
            Var34 = 0;
            Var35 = 0;
            Var36 = 0;
        }

        private DelegateCommand _sendCommand;
        /// <summary>
        /// The lambda discards the uint returned by Send; code that needs the value must call Send
        /// directly.
        /// </summary>
        public DelegateCommand SendCommand => _sendCommand ?? (_sendCommand = new DelegateCommand(() => { Send(); }));

        /// <summary>
        /// Builds a new HostToMotion from the current property values on every call, so it always
        /// reflects the latest edits.
        /// </summary>
        public uint Send()
        {
            var data = new HostToMotion
            {
                SequenceCount = SequenceCount,
                Reversed = Reversed,
                MessageID = (eMessageID)MessageID,
                CommandWord = (eCommandWord)CommandWord,
                PlaybackFileID = PlaybackFileID,
                SubCmd = SubCmd,
                Reversed3 = Reversed3,
                Reversed4 = Reversed4,
                Reversed5 = Reversed5,

                Pitch = Pitch,
                Roll = Roll,
                Yaw = Yaw,
                Sway = Sway,
                Surge = Surge,
                Heave = Heave,

                Var11 = Var11,
                Var12 = Var12,
                Var13 = Var13,
                Var14 = Var14,
                Var15 = Var15,
                Var16 = Var16,
                Var21 = Var21,
                Var22 = Var22,
                Var23 = Var23,
                Var24 = Var24,
                Var25 = Var25,
                Var26 = Var26,
                Var31 = Var31,
                Var32 = Var32,
                Var33 = Var33,
                Var34 = Var34,
                Var35 = Var35,
                Var36 = Var36
            };

            // Returns whatever UdpSend returns; that value is passed through unchanged.
            return _motionBase.UdpSend(data);
        }
    }
}
