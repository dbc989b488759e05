/*
 * Holds one timed switch step: channel, on/off state, duration.
 */
namespace MotionHost.Devices.ExternalIODevice;

public struct Signal
{
    // 多少个10毫秒
    public int Time; //单位为10ms

    // 4个通道的指标
    public byte SignalIndex; // 0，1，2，3

    public bool OnOrClose;
}
