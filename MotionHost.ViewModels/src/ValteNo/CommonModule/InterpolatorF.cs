/*
 * Stores float samples with double timestamps, and Tick returns a value interpolated linearly
 * between the samples that bracket the queried time. AddData and Tick share a SpinLock, so
 * producer and consumer can run on separate threads. Once the count exceeds MaxDataCount, the
 * oldest samples are dropped. A time past the newest sample returns its value; an empty buffer or
 * a time before every sample returns 0.
 */
namespace ValteNo.CommonModule;
public class InterpolatorF
{
    private readonly List<ValueWithTimestampF> _dataList = new(100);
    private SpinLock _spinLock;
        
    public void AddData(float value,double now)
    {
        bool lockTaken = false;
        try
        {
            _spinLock.Enter(ref lockTaken);
            _dataList.Add(new ValueWithTimestampF(now, value));

            // The trim runs as a loop, so after MaxDataCount is lowered the next AddData can
            // remove several samples at once.
            while (_dataList.Count > MaxDataCount) {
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

    public float Tick(double time) {
        ValueWithTimestampF? lastItem = null;
        ValueWithTimestampF? nextItem = null;
        bool lockTaken = false;
        try
        {
            _spinLock.Enter(ref lockTaken);
            for (var i = _dataList.Count - 1; i >= 0; i--) {
                if (_dataList[i].Time <= time) {
                    lastItem = _dataList[i];
                    if (i + 1 >= _dataList.Count) {
                        break;
                    }
                    nextItem = _dataList[i + 1];
                    break;
                }
            }
            
            // 执行插值计算
            if (lastItem != null) {
                if (nextItem != null) {
                    // The interpolation runs in double and only the result is cast to float; time
                    // 1.5 between (1, 2f) and (2, 4f) gives 3f.
                    return (float)(lastItem.Value.Value + (nextItem.Value.Value - lastItem.Value.Value) * (time - lastItem.Value.Time) / (nextItem.Value.Time - lastItem.Value.Time));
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

    /// <summary>
    /// Changing this does not trim existing samples until the next AddData.
    /// </summary>
    public int MaxDataCount { get; set; } = 50;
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
    private readonly struct ValueWithTimestampF
    {
        public readonly double Time;
        public readonly float Value;

        public ValueWithTimestampF(double time, float value)
        {
            Time = time;
            Value = value;
        }
    }
}
