/*
 * Broadcasts a discovery probe from one network interface's IPv4 address and turns each reply into
 * a SearchedReceiptDeviceConnectionInfo raised through FoundOneMotionController. The constructor
 * configures and starts the broadcast UDP client only when the interface has an IPv4 unicast
 * address. Otherwise the interface field stays null, and both Search and the receive handler
 * return at once. The probe is sent when the client reports Opened and again on each explicit
 * Search call. Replies are parsed as JSON or as a text line, and TwinCAT replies get their host
 * endpoint rewritten before the event fires.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Net.NetworkInformation;
using ValteNo.CommonModule;
using ValteNo.CommonModule.Json;
using Serilog;

namespace MotionHost.Core;

public class MotionControllerSearcher : IDisposable
{
    private readonly AutoUdpClient _udpBroadcast = new() { Name = nameof(MotionControllerSearcher) + nameof(_udpBroadcast) };
    /// <summary>
    /// Assigned only after the UDP client is configured. Null marks an interface without IPv4, and
    /// that disables both sending and reply handling.
    /// </summary>
    private readonly NetworkInterface? _networkInterface;

    /// <summary>
    /// The device replied to a broadcast search.
    /// </summary>
    public event EventHandler<SearchedReceiptDeviceConnectionInfo>? FoundOneMotionController;

    public MotionControllerSearcher(NetworkInterface networkInterface)
    {
        // Picks the first IPv4 unicast address. An interface with only IPv6 addresses yields null
        // and skips all setup.
        UnicastIPAddressInformation? unicastIpv4 = networkInterface.GetIPProperties().UnicastAddresses.FirstOrDefault(v => v.Address.AddressFamily == AddressFamily.InterNetwork);
        if (unicastIpv4 != null)
        {
            _udpBroadcast.EnableBroadcast = true;
            _udpBroadcast.DisconnectWhenTimeout = false;
            _udpBroadcast.LocalIp = unicastIpv4.Address;
            _udpBroadcast.LocalPort = 0;
            _udpBroadcast.RemoteIp = IPAddress.Broadcast;
            _udpBroadcast.Opened += UdpBroadcast_Opened;
            _udpBroadcast.DataReceived += UdpBroadcast_DataReceived;

            _udpBroadcast.StartTryingConnect();

            _networkInterface = networkInterface;
        }
    }

    private void UdpBroadcast_Opened(object? sender, EventArgs e)
    {
        // Sending on Opened covers Search calls made while the client was still closed, because
        // those calls send nothing.
        Search();
    }

    public void Search()
    {
        // Exceptions from the send are caught here, so they never reach callers, including the
        // Opened event handler.
        try
        {
            if (_networkInterface == null)
            {
                return;
            }

            if (_udpBroadcast.IsOpened)
            {
                // The remote port is set before each send; the destination is the broadcast
                // address configured in the constructor.
                _udpBroadcast.RemotePort = 10255;
                _udpBroadcast.SendData(stackalloc byte[] { 0xFF, 0x00, 0x00, 0x00 });
            }
        }
        catch (Exception)
        {
        }
    }

    private void UdpBroadcast_DataReceived(object? sender, ReceivedInfo e)
    {
        ReadOnlySpan<byte> data = e.Data.Span;
        // Raw bytes are logged before any check, so packets that are later ignored still appear in
        // the log.
        Log.Information("Received broadcast search result: {m}", data.BytesToString());
        if (_networkInterface == null)
        {
            return;
        }
        // The receiving client's LocalIp becomes the receipt's finder IP.
        if (sender is not AutoUdpClient client)
        {
            return;
        }
        if (data.IsEmpty)
        {
            return;
        }
        // Trailing NULs, spaces, tabs and line endings are trimmed so padded packets still parse
        // and the regex's $ anchor can match. A reply made only of padding becomes empty and is
        // dropped.
        string message = Encoding.ASCII.GetString(data).TrimEnd('\0', ' ', '\r', '\n', '\t');
        if (message.Length == 0)
        {
            return;
        }

        SearchedReceiptDeviceConnectionInfo receipt;
        try
        {
            // A leading brace selects the JSON form; anything else must match the Base/Host text
            // pattern.
            if (message[0] == '{')
            {
                ControllerInfo controllerInfo = message.FromJson<ControllerInfo>()!;
                receipt = new SearchedReceiptDeviceConnectionInfo(client.LocalIp.ToString(), _networkInterface, controllerInfo.HostIP, controllerInfo.HostPort, controllerInfo.BaseIP, controllerInfo.BasePort, controllerInfo.TFTPPort, controllerInfo.DynamicSession != 0, controllerInfo.Coordinate, controllerInfo.DeviceType)
                {
                    MotionControllerType = controllerInfo.ControllerType switch
                    {
                        "Emulator" => MotionControllerTypes.Emulator,
                        "TwinCAT" => MotionControllerTypes.TwinCat,
                        "CODESYS" => MotionControllerTypes.CODESYS,
                        _ => MotionControllerTypes.STM32
                    }
                };
            }
            else
            {
                Regex regex = new Regex(@"Base\((\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}):(\d{1,5})\)<-{1,2}>Host\((\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}):(\d{1,5})\)-?(.*)?$");
                Match match = regex.Match(message);
                if (!match.Success)
                {
                    Log.Debug("Ignored non-matching broadcast reply: {Data}", message);
                    return;
                }
                // Groups 3 and 4 go to the host slots and groups 1 and 2 go to the base slots. The
                // value 69 fills the slot that the JSON branch fills from TFTPPort, and the last
                // three arguments become false, 0 and 0. An empty or unknown suffix maps to STM32.
                receipt = new SearchedReceiptDeviceConnectionInfo(client.LocalIp.ToString(), _networkInterface, match.Groups[3].Value, int.Parse(match.Groups[4].Value), match.Groups[1].Value, int.Parse(match.Groups[2].Value), 69, false, 0, 0)
                {
                    MotionControllerType = match.Groups[5].Value switch
                    {
                        "Emulator" => MotionControllerTypes.Emulator,
                        "TwinCAT" => MotionControllerTypes.TwinCat,
                        "CODESYS" => MotionControllerTypes.CODESYS,
                        _ => MotionControllerTypes.STM32
                    }
                };
            }
        }
        catch (Exception ex)
        {
            // Any exception while building the receipt drops the packet, including a null JSON
            // result whose properties are then read.
            Log.Warning(ex, "Failed to parse broadcast reply, packet ignored: {Data}", message);
            return;
        }
        // For TwinCAT, the host endpoint from the reply is replaced by the local receiving IP and
        // the fixed port 10010.
        if (receipt.MotionControllerType is MotionControllerTypes.TwinCat)
        {
            receipt.HostIP = receipt.FinderIP;
            receipt.HostPort = 10010;
        }
        // The event is raised before the discovery log line, so a handler that throws prevents
        // that log entry.
        FoundOneMotionController?.Invoke(this, receipt);
        Log.Information("Discovered device: {Data}", message);
    }

    public void Dispose()
    {
        _udpBroadcast.Dispose();
    }
}
