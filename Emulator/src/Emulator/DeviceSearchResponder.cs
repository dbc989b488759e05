/*
 * Listens on UDP port 10255 on every local address, with broadcast enabled, in a loop that the
 * constructor starts on a background task. Only a datagram whose bytes equal the four-byte search
 * request exactly gets an answer: one ASCII JSON datagram for each item the reply callback yields,
 * each sent to the endpoint that asked. Disposing the socket ends the loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using MotionHost.Core;
using ValteNo.CommonModule.Json;

namespace Emulator;

/// <summary>
/// Answers the host's "Device Search" broadcast (FF 00 00 00 on UDP <see cref="Port"/>) with one
/// JSON ControllerInfo datagram per emulated device, sent back to the asking endpoint.
/// </summary>
public sealed class DeviceSearchResponder : IDisposable
{
    public const int Port = 10255;

    private static readonly byte[] SearchRequest = [0xFF, 0x00, 0x00, 0x00];

    /// <summary>
    /// The callback runs again for every request, so each answer lists the devices of that moment;
    /// an empty sequence sends nothing.
    /// </summary>
    private readonly Func<IEnumerable<ControllerInfo>> _replies;
    private readonly UdpClient _udp;

    public DeviceSearchResponder(Func<IEnumerable<ControllerInfo>> replies)
    {
        _replies = replies;
        _udp = new UdpClient(new IPEndPoint(IPAddress.Any, Port)) { EnableBroadcast = true };
        Task.Run(ReceiveLoop);
    }

    private async Task ReceiveLoop()
    {
        while (true)
        {
            UdpReceiveResult request;
            try
            {
                request = await _udp.ReceiveAsync();
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (SocketException ex)
            {
                Serilog.Log.Debug(ex, "Device search receive failed");
                continue;
            }

            // Both length and bytes must match, so a five-byte datagram that starts with FF 00 00
            // 00 is ignored.
            if (!request.Buffer.AsSpan().SequenceEqual(SearchRequest))
                continue;
            try
            {
                foreach (var info in _replies())
                {
                    var reply = Encoding.ASCII.GetBytes(info.ToJson());
                    await _udp.SendAsync(reply, request.RemoteEndPoint);
                }
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                Serilog.Log.Warning(ex, "Device search reply to {Remote} failed", request.RemoteEndPoint);
            }
        }
    }

    public void Dispose() => _udp.Dispose();
}
