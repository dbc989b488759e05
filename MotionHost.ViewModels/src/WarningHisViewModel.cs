/*
 * Turns an array of warning history records into a list of item view models for display.
 * WarningHisViewModel maps each record, with one shared code table, into a
 * WarningHisItemViewModel. Each item copies the record's status word, motion state and warning
 * code through its setters and derives display strings from them; only Details uses the table.
 */
using System.Collections.ObjectModel;
using MotionHost.Core;
using Enums = MotionHost.Core.Enums;
using DeviceCodes = MotionHost.Core.DeviceCodes;

namespace MotionHost.ViewModels
{
    public class WarningHisViewModel : ViewModelBase
    {
        public WarningHisViewModel(WarningHisItem[] warningHisItemList, DeviceCodes.DeviceCodeTable warningCodeTable)
        {
            // Builds the collection once from a snapshot; later changes to the source array are
            // not reflected.
            WarningHisList = new(warningHisItemList.Select(v => new WarningHisItemViewModel(v, warningCodeTable)));
        }

        private ObservableCollection<WarningHisItemViewModel> warningHisList = [];

        public ObservableCollection<WarningHisItemViewModel> WarningHisList
        {
            get => warningHisList;
            set
            {
                // Equals compares collection references here, so assigning a different collection
                // holding the same items still raises a change.
                if (Equals(warningHisList, value)) return;
                warningHisList = value;
                OnPropertyChanged();
            }
        }
    }

    public class WarningHisItemViewModel : ViewModelBase
    {
        public WarningHisItemViewModel(WarningHisItem warningHisItem, DeviceCodes.DeviceCodeTable warningCodeTable)
        {
            // The table is stored before WarningCode is assigned, so a Details read triggered by
            // that setter's notifications already has its table.
            _warningCodeTable = warningCodeTable;
            // Assigned through the setters rather than the fields, so each value passes its
            // equality guard and raises its own and its string property's notifications.
            StatusWord = warningHisItem.StatusWord;
            MotionState = warningHisItem.MotionState;
            WarningCode = warningHisItem.WarningCode;
        }

        private readonly DeviceCodes.DeviceCodeTable _warningCodeTable;

        /// <summary>
        /// Example: a state named Run with value 5 shows as "Run (5)"; the cast prints the numeric
        /// value.
        /// </summary>
        public string StatusWordStr => $"{StatusWordConverter.StatusWordToString(StatusWord)} ({(ushort)StatusWord})";

        private Enums.eState statusWord;

        public Enums.eState StatusWord
        {
            get => statusWord;
            set
            {
                if (statusWord == value) return;
                statusWord = value;
                OnPropertyChanged(nameof(StatusWordStr));
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Has no backing field; MotionState's setter raises this name, so the text follows each
        /// state change.
        /// </summary>
        public string MotionStateStr => StatusWordConverter.MotionStateToString(MotionState);

        private Enums.eSubState motionState;

        public Enums.eSubState MotionState
        {
            get => motionState;
            set
            {
                if (motionState == value) return;
                motionState = value;
                OnPropertyChanged(nameof(MotionStateStr));
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Uppercase hex with no padding, so 255 shows as "0xFF".
        /// </summary>
        public string WarningCodeStr => $"0x{WarningCode:X}";

        private uint warningCode;

        public uint WarningCode
        {
            get => warningCode;
            set
            {
                if (warningCode == value) return;
                warningCode = value;
                OnPropertyChanged(nameof(WarningCodeStr));
                // Details depends on WarningCode, so it is raised here as well.
                OnPropertyChanged(nameof(Details));
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Computed on every read from the current WarningCode and the stored table; nothing is
        /// cached.
        /// </summary>
        public string Details => DeviceCodeFormatter.DescribeInline(WarningCode, _warningCodeTable);
    }
}
