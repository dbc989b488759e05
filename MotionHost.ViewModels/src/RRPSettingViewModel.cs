/*
 * Manages a list of six-value RRP compensation arrays loaded from MainSettings.Default and tracks
 * which one is current. Construction wraps each saved array as an item, guarantees a non-removable
 * entry and selects the array that matches the motion controller's RRP. AddNew and Remove keep the
 * visible list and the saved settings list in step and save after each change. Arrays are matched
 * element by element within a tolerance of 0.001 rather than by reference.
 */
#nullable disable
using System.Collections.ObjectModel;
using MotionHost.Core;
using MotionHost.ViewModels.Settings;

namespace MotionHost.ViewModels;

public class RRPSettingViewModel : ViewModelBase
{
    /// <summary>
    /// 运动控制器
    /// </summary>
    public MotionBase MotionBase { get; }

    /// <summary>
    /// 处理当前使用的重复可重现性补偿值（RRP）。
    /// </summary>
    public RRPSettingItem CurrentRRP
    {
        get => _currentRRP;
        set
        {
            if (Equals(_currentRRP, value))
                return;
            _currentRRP = value;
            OnPropertyChanged(nameof(CurrentRRP));
        }
    }

    /// <summary>
    /// 重复可重现性补偿值列表（RRPList）。
    /// </summary>
    public ObservableCollection<RRPSettingItem> RRPList { get; } = [];

    /// <summary>
    /// 新增的rrp数组
    /// </summary>
    public float[] NewRRP
    {
        get => _newRRP;
        set
        {
            // Arrays compare by reference here, so assigning a new array with the same values
            // still raises the notification.
            if (Equals(_newRRP, value))
                return;
            _newRRP = value;
            OnPropertyChanged(nameof(NewRRP));
        }
    }

    /// <summary>
    /// 表示是否正在进行添加操作的标志
    /// </summary>
    public bool IsAdding
    {
        get => _isAdding;
        set
        {
            if (_isAdding == value)
                return;
            _isAdding = value;
            OnPropertyChanged(nameof(IsAdding));
        }
    }

    public RRPSettingViewModel(MotionBase motionBase)
    {
        MotionBase = motionBase;

        RRPList = [];
        // 加载用户设置中保存的RRP列表
        foreach (var rrp in MainSettings.Default.RRPList)
        {
            // Only an array with at least one nonzero element is removable, so a saved all-zero
            // array becomes a fixed entry.
            RRPList.Add(new RRPSettingItem(rrp, rrp.Any(item => item != 0)));
        }

        // 如果列表中没有不可删除的RRP，则添加一个默认的RRP（全部为0）
        if (!RRPList.Any(item => item.CanRemove == false))
        {
            // The fallback entry goes to index 0, which makes it the item that Remove selects when
            // the current item is removed.
            RRPList.Insert(0, new RRPSettingItem([0, 0, 0, 0, 0, 0], false));
        }

        // 设置当前RRP为运动控制器中的RRP值，如果列表中不存在则新建一项并加入列表
        var first = RRPList.FirstOrDefault(v => ComparingFloatArrays(v.RRP, MotionBase.RRP));
        if (first == null)
        {
            // A controller RRP with no match is added to the visible list only; it is not written
            // to the saved settings.
            CurrentRRP = new RRPSettingItem(MotionBase.RRP, MotionBase.RRP.Any(v => v != 0));
            RRPList.Add(CurrentRRP);
        }
        else
        {
            CurrentRRP = first;
        }
    }

    /// <summary>
    /// 新增RRP项，并将其添加到RRP列表中
    /// </summary>
    public void AddNew()
    {
        // 避免重复添加相同的RRP值
        var rrpItem = RRPList.FirstOrDefault(v => ComparingFloatArrays(v.RRP, NewRRP));
        if (rrpItem == null)
        {
            // ToArray copies the values, so later edits to NewRRP do not change the stored item.
            CurrentRRP = new RRPSettingItem(NewRRP.ToArray(), true);
            RRPList.Add(CurrentRRP);
            // The saved list receives the same array instance that the item holds.
            MainSettings.Default.RRPList.Add(CurrentRRP.RRP);
            MainSettings.Default.Save();
        }
        else
        {
            // A near-duplicate within the tolerance is selected rather than added a second time.
            CurrentRRP = rrpItem;
        }
    }

    /// <summary>
    /// 移除RRP项，并更新相关设置
    /// </summary>
    /// <param name="item"></param>
    public void Remove(RRPSettingItem item)
    {
        if (item == CurrentRRP)
        {
            // The current selection moves to the first list entry before removal, so CurrentRRP
            // does not keep pointing at an item that is no longer in the list.
            CurrentRRP = RRPList.First();
        }
        RRPList.Remove(item);
        MainSettings.Default.RRPList.Remove(item.RRP);
        MainSettings.Default.Save();
    }

    /// <summary>
    /// Compares arrays element by element with a tolerance of 0.001. For example, 1.0 against
    /// 1.0005 differs by 0.0005 and matches, while 1.0 against 1.002 differs by 0.002 and does not
    /// match; arrays of different lengths never match.
    /// </summary>
    private static bool ComparingFloatArrays(float[] a, float[] b)
    {
        if (a.Length != b.Length)
            return false;

        for (int i = 0; i < a.Length; i++)
        {
            if (Math.Abs(a[i] - b[i]) > 0.001f)
                return false;
        }

        return true;
    }

    private RRPSettingItem _currentRRP;
    private float[] _newRRP = [0, 0, 0, 0, 0, 0];
    private bool _isAdding;
}

public class RRPSettingItem : ViewModelBase
{
    public RRPSettingItem()
    {
    }

    public RRPSettingItem(float[] rrp)
    {
        RRP = rrp;
    }

    public RRPSettingItem(float[] rrp, bool canRemove)
    {
        RRP = rrp;
        CanRemove = canRemove;
    }

    /// <summary>
    /// 表示该 RRP 配置是否可以被删除
    /// </summary>
    public bool CanRemove
    {
        get => _canRemove;
        set
        {
            if (_canRemove == value)
                return;
            _canRemove = value;
            OnPropertyChanged(nameof(CanRemove));
        }
    }

    /// <summary>
    /// 重复可重现性补偿值（存储六个浮点数的数组）
    /// </summary>
    public float[] RRP
    {
        get => _rrp;
        set
        {
            // Equals on arrays is reference equality, so any new array instance is stored and
            // raises the notification.
            if (Equals(_rrp, value))
                return;
            _rrp = value;
            OnPropertyChanged(nameof(RRP));
        }
    }

    public override string ToString()
    {
        // Each value is formatted to two decimals and separated by six spaces. For example,
        // [1.234, 0, …] gives "1.23      0.00 …".
        return string.Join("      ", RRP.Select(v => v.ToString("F2")));
    }
    private bool _canRemove;
    private float[] _rrp = new float[6];
}
