using System.Net;
using System.Text;
using System.Timers;
using ValteNo.CommonModule;
using Timer = System.Timers.Timer;

namespace MotionHost.Modules.GameData.ViewModels;

internal class XPlaneRequester : IDisposable
{
    private readonly AutoUdpClient _autoUdpClient;
    private readonly Timer _timer;

    /// <summary>
    /// Order matters: entry i is requested with id i + 1, and XPlanePoseCalculator maps ids 1 to 15
    /// back to fields.
    /// </summary>
    private readonly List<string> _dataName = [
        "sim/flightmodel2/position/true_theta",
        "sim/flightmodel2/position/true_phi",
        "sim/flightmodel2/position/true_psi",

        "sim/flightmodel/position/Q",
        "sim/flightmodel/position/P",
        "sim/flightmodel/position/R",

        "sim/flightmodel/forces/vx_acf_axis",
        "sim/flightmodel/forces/vy_acf_axis",
        "sim/flightmodel/forces/vz_acf_axis",

        "sim/flightmodel/forces/g_nrml",
        "sim/flightmodel/forces/g_axil",
        "sim/flightmodel/forces/g_side",

        "sim/flightmodel2/misc/gforce_normal",
        "sim/flightmodel2/misc/gforce_axil",
        "sim/flightmodel2/misc/gforce_side",
    ];

    public XPlaneRequester()
    {
        _autoUdpClient = new AutoUdpClient() { Name = "XPlaneClient_sender" };
        _timer = new Timer();
        // This client only sends, and with timeout disconnect turned off it stays open regardless
        // of incoming traffic.
        _autoUdpClient.DisconnectWhenTimeout = false;
        _autoUdpClient.RemotePort = 49000;
        _autoUdpClient.RemoteIp = IPAddress.Parse("127.0.0.1");
        _autoUdpClient.Opened += AutoUdpClientOpened;
        _timer.Elapsed += Timer_Elapsed;
        _timer.Interval = 1000;
    }

    public event EventHandler? Opened;

    public IPAddress? LocalAddress
    {
        get;
        private set;
    }

    public int LocalPort
    {
        get;
        private set;
    }

    private void AutoUdpClientOpened(object? sender, EventArgs e)
    {
        // Opened fires only once the endpoint has an address, so handlers can read LocalAddress
        // and LocalPort.
        if(_autoUdpClient.EndPoint?.Address is not null)
        {
            LocalAddress = _autoUdpClient.EndPoint.Address;
            LocalPort = _autoUdpClient.EndPoint.Port;
            Opened?.Invoke(this, e);
        }
    }

    public void Connect()
    {
        _autoUdpClient.StartTryingConnect();
        _timer.Start();
    }

    public void Stop()
    {
        _timer.Stop();
    }

    /// <summary>
    /// Unsubscribing with rate 0 must come before closing, because those sends still need the open
    /// client.
    /// </summary>
    public void Disconnect()
    {
        _timer.Stop();
        StopRefs();
        _autoUdpClient.Disconnect();
    }

    private void Timer_Elapsed(object? sender, ElapsedEventArgs e)
    {
        // Resends every subscription at 100 updates per second each time the timer fires, until
        // Stop or Disconnect halts the timer.
        if(_autoUdpClient.IsWorking)
        {
            RequestRefs();
        }
    }

    private void RequestRefs()
    {
        for (int i = 0; i < _dataName.Count; i++)
        {
            string refName = _dataName[i];
            SendRef(refName, 1 + i, 100);
        }
    }

    private void StopRefs()
    {
        for (int i = 0; i < _dataName.Count; i++)
        {
            string refName = _dataName[i];
            SendRef(refName, 1 + i, 0);
        }
    }

    private void SendRef(string refName, int refId, int interval)
    {
        // The packet is 413 bytes: 5 for RREF plus a zero byte, 4 for the frequency and 4 for the
        // id, leaving 400 for the name. The unused tail stays zero, which ends the name. A name
        // longer than 400 ASCII bytes makes Array.Copy throw.
        byte[] data = new byte[413];
        int pos = 0;

        void IncPart(byte[] part)
        {
            Array.Copy(part, 0, data, pos, part.Length);
            pos += part.Length;
        }

        IncPart(Encoding.ASCII.GetBytes("RREF\0")); //message type

        IncPart(BitConverter.GetBytes(interval)); //frequency: 0 stops, >0 sends every x times a second

        IncPart(BitConverter.GetBytes(refId)); //some custom index

        byte[] refBytes = Encoding.ASCII.GetBytes(refName);

        IncPart(refBytes);

        _autoUdpClient.SendData(data);
    }

    public void Dispose()
    {
        _autoUdpClient.Dispose();
        _timer.Dispose();
    }
}
