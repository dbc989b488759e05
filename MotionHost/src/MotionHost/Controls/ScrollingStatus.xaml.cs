/*
 * Shows a status value with a transition: each non-null eState assigned to Value is wrapped in a
 * StatusItem and queued, and queued items play one at a time through the "Animation" storyboard.
 * TryChangeValue dequeues only while no animation runs. It moves the current item into
 * _previousValue and places the new one in ContentNext. When the storyboard completes,
 * ContentPrevious and ContentCurrent are updated and the next queued value is tried. On a language
 * change, the displayed items re-raise StatusStr so their text is converted again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Animation;
using MotionHost.Core;
using MotionHost.Core.Enums;
using MotionHost.ViewModels;
using Prism.DryIoc;
using Prism.Events;
using Prism.Ioc;

namespace MotionHost.Controls;

/// <summary>
/// 滚动状态显示控件
/// </summary>
public partial class ScrollingStatus : INotifyPropertyChanged
{
    /// <summary>
    /// One storyboard from the control's resources is reused for every transition.
    /// </summary>
    private readonly Storyboard _storyboard;

    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(eState?),
        typeof(ScrollingStatus), new PropertyMetadata(null, ValuePropertyChanged));

    /// <summary>
    /// 状态值
    /// </summary>
    public eState? Value
    {
        get => (eState?)GetValue(ValueProperty);
        set
        {
            if (Nullable.Equals(Value, value)) return;
            SetValue(ValueProperty, value);
            OnPropertyChanged();
        }
    }

    private static void ValuePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // A null new value fails the pattern test, so clearing Value leaves the queue and the
        // display unchanged.
        if (d is ScrollingStatus s && e.NewValue is eState v)
        {
            s._valueStack.Enqueue(new(v));
            s.TryChangeValue();
        }
    }

    /// <summary>当前值</summary>
    public StatusItem? CurrentValue
    {
        get => field;
        private set
        {
            if (Equals(field, value)) return;
            field = value;
            OnPropertyChanged();
        }
    }
    private StatusItem? _previousValue;

    /// <summary>
    /// Despite its name, this works first-in first-out: rapid changes A, B, C display in that
    /// order, each after the previous animation finishes.
    /// </summary>
    private readonly Queue<StatusItem> _valueStack = [];
    /// <summary>
    /// Set in RunAni and cleared in Storyboard_Completed; while it is true, new values wait in the
    /// queue.
    /// </summary>
    private bool _isAniRunning;

    public ScrollingStatus()
    {
        InitializeComponent();

        //获取动画
        _storyboard = (Storyboard)FindResource("Animation");
        // The Completed handler keeps the chain going, so queued values play one after another.
        _storyboard.Completed += Storyboard_Completed;

        ((PrismApplication)Application.Current).Container.Resolve<IEventAggregator>()
            .GetEvent<LanguageChangedEvent>()
            .Subscribe(lang =>
            {
                _previousValue?.RaiseStatusStrChanged();
                CurrentValue?.RaiseStatusStrChanged();
            });
    }

    private void TryChangeValue()
    {
        if (!_valueStack.Any() || _isAniRunning) return;

        _previousValue = CurrentValue;

        CurrentValue = _valueStack.Dequeue();
        ContentNext.Content = CurrentValue;

        RunAni();
    }

    private void RunAni()
    {
        _isAniRunning = true;
        _storyboard.Begin();
    }

    private void Storyboard_Completed(object? sender, EventArgs e)
    {
        // The previous and current slots change only after the animation, so during it the
        // incoming item is shown through ContentNext.
        ContentPrevious.Content = _previousValue;
        ContentCurrent.Content = CurrentValue;

        _isAniRunning = false;

        // Drains the queue: a value that arrived during the animation starts the next transition
        // at once.
        TryChangeValue();
    }

    #region notify

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    #endregion
}
