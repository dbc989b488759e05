/*
 * Keeps a rolling history of status changes. Each non-null eState assigned to Status is appended,
 * with the current local time, to an observable list bound to ItemsControl. Once more than 20
 * entries are held, the oldest is removed. A language change makes every entry re-raise StatusStr
 * so its text is converted again. StatusHisItem is the row model that pairs the time with the
 * state.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using MotionHost.Core;
using MotionHost.Core.Enums;
using MotionHost.ViewModels;
using Prism.DryIoc;
using Prism.Events;
using Prism.Ioc;

namespace MotionHost.Controls;

public partial class StatusHis
{
    public static readonly DependencyProperty StatusProperty = DependencyProperty.Register("Status", typeof(eState?),
        typeof(StatusHis), new PropertyMetadata(default(eState?), StatusPropertyChanged));

    public eState? Status
    {
        get => (eState?)GetValue(StatusProperty);
        set => SetValue(StatusProperty, value);
    }

    private static void StatusPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is StatusHis s && e.NewValue is eState v)
        {
            s._hisItems.Add(new StatusHisItem(DateTime.Now, v));
            // The check runs after each add, so the list holds at most 20. For example, with 20
            // entries, a new change briefly makes 21 and then drops the oldest, leaving 20.
            if (s._hisItems.Count > 20)
            {
                s._hisItems.RemoveAt(0);
            }
        }
    }

    private readonly ObservableCollection<StatusHisItem> _hisItems = new();

    public StatusHis()
    {
        InitializeComponent();
        ItemsControl.ItemsSource = _hisItems;
        //监听语言切换
        ((PrismApplication)Application.Current).Container.Resolve<IEventAggregator>().GetEvent<LanguageChangedEvent>().Subscribe(lan =>
        {
            foreach (var i in _hisItems)
            {
                i.RaiseStatusStrChanged();
            }
        });
    }
}

public class StatusHisItem : ViewModelBase
{
    private DateTime _time;
    private eState _status;

    public DateTime Time
    {
        get => _time;
        set
        {
            if (Equals(_time, value)) return;
            _time = value;
            OnPropertyChanged();
        }
    }

    public eState Status
    {
        get => _status;
        set
        {
            if (_status == value) return;
            _status = value;
            // StatusStr has no field of its own, so a Status change must also announce StatusStr
            // for bound text to refresh.
            OnPropertyChanged("StatusStr");
            OnPropertyChanged();
        }
    }

    public string StatusStr => Core.StatusWordConverter.StatusWordToString(Status);

    public void RaiseStatusStrChanged()
    {
        // Used on a language change, when the state is the same but its converted text may differ.
        OnPropertyChanged("StatusStr");
    }

    public StatusHisItem(DateTime time, eState status)
    {
        Time = time;
        Status = status;
    }
}
