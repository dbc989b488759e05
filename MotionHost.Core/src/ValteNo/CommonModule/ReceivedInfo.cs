using System.Net;

namespace ValteNo.CommonModule;

/// <summary>
/// 收到的一个 UDP 数据报: 内容与发送方端点
/// </summary>
public class ReceivedInfo
{
    /// <summary>
    /// The datagram's bytes. AutoUdpClient gives every datagram its own array, so a handler may
    /// keep it.
    /// </summary>
    public ReadOnlyMemory<byte> Data { get; set; }

    /// <summary>
    /// The endpoint the datagram came from; null when the info was built by hand (test hooks).
    /// </summary>
    public IPEndPoint? IPEndPoint { get; set; }
}
