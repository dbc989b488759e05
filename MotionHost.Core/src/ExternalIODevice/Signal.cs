/*
 * Plain value type holding a time, a signal index and a boolean state.
 */
namespace MotionHost.Core.ExternalIODevice
{
    public struct Signal
    {
        public int Time;
        public byte SignalIndex;
        public bool OnOrClose;
    }
}
