/*
 * Answers discovery pings on UDP port 10040 so that clients can find this host. A lazily created
 * shared instance owns one UDP client. Start configures it for broadcast on that local port and
 * begins listening. Each received packet gets a reply to its sender: JSON carrying the sender name
 * and the version of the entry assembly.
 */
using System;
using System.Text;
using ValteNo.CommonModule;
using ValteNo.CommonModule.Json;

namespace MotionHost.ViewModels;

/// <summary>
/// Listens for UDP discovery pings on port 10040 and replies to the sender with this host's
/// name and version.
/// </summary>
public class DiscoveryResponder
{
    public static DiscoveryResponder Default => _default ??= new DiscoveryResponder();
    private static DiscoveryResponder? _default;

    /// <summary>
    /// Falls back to this class's assembly when there is no entry assembly.
    /// </summary>
    private readonly HostInfo _hostInfo = new()
    {
        Version = (System.Reflection.Assembly.GetEntryAssembly() ?? typeof(DiscoveryResponder).Assembly)
                  .GetName().Version!.ToString(),
    };

    private readonly AutoUdpClient _autoUdpClient = new();

    public DiscoveryResponder()
    {
        _autoUdpClient.DataReceived += AutoUdpClient_DataReceived;
    }

    public void Start()
    {
        _autoUdpClient.LocalPort = 10040;
        _autoUdpClient.DisconnectWhenTimeout = false;
        _autoUdpClient.EnableBroadcast = true;
        _autoUdpClient.StartTryingConnect();
    }

    public void Stop()
    {
        _autoUdpClient.Disconnect();
    }

    private void AutoUdpClient_DataReceived(object? sender, ReceivedInfo e)
    {
        if (e.IPEndPoint == null)
            return;

        var message = _hostInfo.ToJson();
        var bytes = Encoding.Default.GetBytes(message);

        // The client's remote endpoint is retargeted to whoever sent each ping, so every reply
        // goes back to the latest sender's address and port.
        _autoUdpClient.RemotePort = e.IPEndPoint.Port;
        _autoUdpClient.RemoteIp = e.IPEndPoint.Address;
        _autoUdpClient.SendData(bytes);
    }
}

public class HostInfo
{
    public string Sender = "MotionHost";
    public string Version = "";
}
