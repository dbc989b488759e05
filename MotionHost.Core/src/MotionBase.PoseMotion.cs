/*
 * Keeps an observable list of MotionData items. Assigning a new collection raises a change here,
 * while adding or removing items is reported by the collection itself.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace MotionHost.Core;

public partial class MotionBase
{
    private ObservableCollection<MotionData> MotionDatas_ = new ObservableCollection<MotionData>();

    public ObservableCollection<MotionData> MotionDatas
    {
        get => MotionDatas_;
        set
        {
            if (EqualityComparer<ObservableCollection<MotionData>>.Default.Equals((MotionDatas_), value))
            {
                return;
            }
            MotionDatas_ = value;
            OnPropertyChanged(nameof(MotionDatas));
        }
    }
}
