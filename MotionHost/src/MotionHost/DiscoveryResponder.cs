/*
 * Answers network discovery: a UDP client listens on port 10040 with broadcast enabled, and any
 * datagram it receives, whatever its content, gets a reply to the sender's address and port
 * carrying this host's name and assembly version as JSON.
 */
using System.Text;
using ValteNo.CommonModule;

namespace MotionHost
{
    public class DiscoveryResponder
    {
        static DiscoveryResponder? _default;
        public static DiscoveryResponder Default => _default ??= new();

        /// <summary>
        /// The version comes from the running assembly, so replies report the build that is
        /// answering.
        /// </summary>
        readonly HostInfo _hostInfo = new() { Version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!.ToString() };

        readonly AutoUdpClient _autoUdpClient = new AutoUdpClient();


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
            var json = _hostInfo.ToJson();
            var bytes = Encoding.Default.GetBytes(json);
            // The reply target is set on the shared client just before sending, so each answer
            // goes back to the endpoint that asked.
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
}
