using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace MotionHost.CustomLayout;

/// <summary>
/// 允许批量追加元素的 ObservableCollection。标准 ObservableCollection 每次 Add 都触发
/// <see cref="INotifyCollectionChanged.CollectionChanged"/>;此类型把 <see cref="AddRange"/>
/// 追加的整批元素合并为一次通知(单个元素为 Add,多个元素为 Reset)。
/// </summary>
public class BatchableObservableCollection<T> : ObservableCollection<T>
{
    public void AddRange(IReadOnlyCollection<T> items)
    {
        // An empty batch raises no notifications at all.
        if (items.Count == 0)
            return;

        int startIndex = Count;
        // Adding through Items skips the per-item events. The notifications below are raised once
        // for the whole batch.
        foreach (var item in items)
            Items.Add(item);

        OnPropertyChanged(new(nameof(Count)));
        OnPropertyChanged(new("Item[]"));
        // A single item is reported as an Add at the old Count. Larger batches are reported as one
        // Reset, because WPF collection views do not accept multi-item change notifications.
        OnCollectionChanged(items.Count == 1
            ? new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, items.First(), startIndex)
            : new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
