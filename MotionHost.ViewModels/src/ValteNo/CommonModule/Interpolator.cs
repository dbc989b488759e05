/*
 * Buffers timestamped double samples, and Tick(time) returns a value interpolated linearly between
 * the newest sample at or before that time and the sample after it. AddData and Tick may run on
 * different threads, because every list access happens under one SpinLock. The list is capped at
 * 50 samples by removing the oldest. A time past the newest sample returns the newest value; an
 * empty list or a time before every sample returns 0.
 */
namespace ValteNo.CommonModule;
public class Interpolator
{
    private readonly List<ValueWithTimestamp> _dataList = new(100);
    /// <summary>
    /// Kept as a non-readonly field so that Enter and Exit act on this one lock, not on a copy of
    /// the struct.
    /// </summary>
    private SpinLock _spinLock;
    public void AddData(double value, double now)
    {
        bool lockTaken = false;
        try
        {
            _spinLock.Enter(ref lockTaken);
            _dataList.Add(new ValueWithTimestamp(now, value));

            while (_dataList.Count > 50)
            {
                _dataList.RemoveAt(0);
            }
        }
        finally
        {
            if (lockTaken)
            {
                _spinLock.Exit();
            }
        }
    }

    public double Tick(double time)
    {
        ValueWithTimestamp? lastItem = null;
        ValueWithTimestamp? nextItem = null;
        bool lockTaken = false;
        try
        {
            _spinLock.Enter(ref lockTaken);
            // Tick treats the list as sorted by time, so samples should be added with
            // non-decreasing timestamps; the backward scan stops at the first sample not later
            // than time.
            for (int i = _dataList.Count - 1; i >= 0; i--)
            {
                if (_dataList[i].Time <= time)
                {
                    lastItem = _dataList[i];
                    if (i + 1 >= _dataList.Count) {
                        break;
                    }
                    nextItem = _dataList[i + 1];
                    break;
                }
            }
            
            // 执行插值计算
            if (lastItem.HasValue)
            {
                if (nextItem.HasValue)
                {
                    // Example: samples (1, 10) and (3, 30) with time 2 give 10 + 20 * 1 / 2 = 20.
                    var result = lastItem.Value.Value + (nextItem.Value.Value - lastItem.Value.Value) * (time - lastItem.Value.Time) / (nextItem.Value.Time - lastItem.Value.Time);
                    return result;
                }
                return lastItem.Value.Value;
            }
        }
        finally {
            if (lockTaken)
            {
                _spinLock.Exit();
            }
        }

        return 0;
    }

    public void Reset()
    {
        bool lockTaken = false;
        try
        {
            _spinLock.Enter(ref lockTaken);
            _dataList.Clear();
        }
        finally
        {
            if (lockTaken)
            {
                _spinLock.Exit();
            }
        }
    }

    private readonly struct ValueWithTimestamp
    {
        public readonly double Time;
        public readonly double Value;
        public ValueWithTimestamp(double time, double value)
        {
            this.Time = time;
            this.Value = value;
        }
    }
}
