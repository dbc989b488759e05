/*
 * Keeps a TCP link to an external I/O unit that speaks Modbus TCP, and exposes four input bits
 * X1–X4 and four output bits Y1–Y4 as change-notifying properties. Outgoing frames go into a
 * blocking queue that the background loop started in the constructor drains one frame at a time.
 * Incoming bytes pile up under a lock, are cut into whole frames by the header length field, and
 * go to DataReceived, which updates the properties. On connect a write of 1 to register 49 is
 * queued; its echo queues a read of that register, and a reply of 1 sets AutoReportOnChange, which
 * is cleared again on disconnect.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Threading.Tasks;
using MotionHost.Core;
using Serilog;
using ValteNo.CommonModule;

namespace MotionHost.Devices.ExternalIODevice;

public class ExternalIOClient : ViewModelBase
{
    #region Singleton

    private static ExternalIOClient? _default;

    public static ExternalIOClient Default
    {
        // Created on first access; the constructor is public, so other instances can exist beside
        // this one.
        get => _default ??= new ExternalIOClient();
    }

    #endregion

    #region Settings

    public const string DefaultServerHost = "192.168.1.8";
    public const int DefaultServerPort = 8234;

    public string ServerHost
    {
        get => field;
        set => SetProperty(ref field, value);
    } = DefaultServerHost;

    public int ServerPort
    {
        get => field;
        set => SetProperty(ref field, value);
    } = DefaultServerPort;

    private readonly TcpClientService _tcpClient = new()
    {
        AutoReconnect = true,
        ReconnectDelay = TimeSpan.FromMilliseconds(300),
        ConnectTimeout = TimeSpan.FromSeconds(1),
        
        // for receive
        ReceiveBufferSize = 4096,
        
        // keep alive
        KeepAliveTime = 2,
        KeepAliveInterval = 1,
        KeepAliveRetryCount = 2
    };

    public bool IsEnable
    {
        get => _isEnable;
        // Connect reads ServerHost and ServerPort only at the moment it is called, so changing
        // them takes effect only after disabling and enabling again.
        set
        {
            if (_isEnable == value) return;
            _isEnable = value;
            OnPropertyChanged();
            if (value)
            {
                Connect();
            }
            else
            {
                Disconnect();
            }
        }
    }

    public bool IsConnecting => _tcpClient.IsConnecting;

    public bool IsConnected
    {
        get => field;
        private set
        {
            if (field == value) return;
            field = value;
            OnPropertyChanged();
        }
    }

    private bool _isEnable;
    private bool _autoReportOnChange;
    private bool _x1;
    private bool _x2;
    private bool _x3;
    private bool _x4;
    private bool _y1;
    private bool _y2;
    private bool _y3;
    private bool _y4;

    /// <summary>
    /// Raises notifications under this class's names, but readers of IsConnected get this class's
    /// own field, which only OnConnected, OnDisconnected and Disconnect set.
    /// </summary>
    private void OnTcpClientPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(IsConnected))
        {
            OnPropertyChanged(nameof(IsConnected));
        }
        else if (e.PropertyName == nameof(IsConnecting))
        {
            OnPropertyChanged(nameof(IsConnecting));
        }
    }

    #endregion

    #region Public API

    public void Connect()
    {
        _ = _tcpClient.StartAsync(ServerHost, ServerPort);
    }

    public void Disconnect()
    {
        // Cleared before the stop completes, so IsConnected reads false as soon as Disconnect
        // returns.
        IsConnected = false;
        _ = _tcpClient.StopAsync();
    }

    // Connected 事件：TCP 三次握手成功后触发
    private void OnConnected(object? sender, EventArgs e)
    {
        // The frame is queued rather than sent here, so it goes through the same one-at-a-time
        // send loop as every other frame.
        IsConnected = true;
        // 触发 WriteSingleRegister, 地址 49, 写入值 1
        _messageCollection.Add([
            0x00, 0x01, 0x00, 0x00, 0x00, 0x06, 0x01, 0x06, 0x00, 0x31, 0x00, 0x01
        ]);
    }

    // Disconnected 事件：连接断开
    private void OnDisconnected(object? sender, DisconnectedEventArgs e)
    {
        IsConnected = false;
        lock (_rxBufferLock)
        {
            // Dropping a partial frame means the next connection starts parsing at a frame
            // boundary; leftover bytes would otherwise be read as a length field.
            _rxBuffer.Clear();
        }
        AutoReportOnChange = false;
    }

    public bool AutoReportOnChange
    {
        get => _autoReportOnChange;
        private set
        {
            if (_autoReportOnChange == value) return;
            _autoReportOnChange = value;
            OnPropertyChanged();
        }
    }

    private void OnDataReceived(object? sender, DataReceivedEventArgs e)
    {
        lock (_rxBufferLock)
        {
            for (int i = 0; i < e.Length; i++)
            {
                _rxBuffer.Add(e.Data[i]);
            }

            while (_rxBuffer.Count >= 6)
            {
                // [4],[5] 为 Modbus TCP 报文头的 Length 字段
                int length = (_rxBuffer[4] << 8) | _rxBuffer[5];

                int messageSize = 6 + length;

                if (_rxBuffer.Count < messageSize)
                    return;

                byte[] message = new byte[messageSize];
                _rxBuffer.CopyTo(0, message, 0, messageSize);
                _rxBuffer.RemoveRange(0, messageSize);
                // Runs while the lock is held, so property-change handlers fire on the receive
                // thread under that lock.
                DataReceived(message);
            }
        }
    }

    private void DataReceived(byte[] bytes)
    {
        // Accepts only transaction id 1, protocol id 0 and unit id 1, the same header that every
        // queued frame carries.
        if ((bytes[0] != 0x00) || (bytes[1] != 0x01) || (bytes[2] != 0x00) ||
            (bytes[3] != 0x00) || (bytes[6] != 0x01)) return;

        if (bytes[4] == 0x00 && bytes[5] == 0x06) // 写单寄存器应答
        {
            // Function 6 echo: register high byte and value high byte must both be zero, so bytes
            // 9 and 11 hold the register and value.
            if ((bytes[7] == 0x06) && (bytes[8] == 0x00) && (bytes[10] == 0x00))
            {
                switch (bytes[9])
                {
                    // Y properties change only when the device echoes a write, not when SwitchY
                    // queues it.
                    case 0x00:
                        Y1 = bytes[11] != 0x00;
                        break;
                    case 0x01:
                        Y2 = bytes[11] != 0x00;
                        break;
                    case 0x02:
                        Y3 = bytes[11] != 0x00;
                        break;
                    case 0x03:
                        Y4 = bytes[11] != 0x00;
                        break;
                    case 0x31: // register 49
                        // Once the write of 1 to register 49 is echoed, a function 3 read of that
                        // one register is queued.
                        if (bytes[11] == 0x01)
                        {
                            _messageCollection.Add([
                                0x00, 0x01, 0x00, 0x00, 0x00, 0x06, 0x01, 0x03, 0x00, 0x31, 0x00, 0x01
                            ]);
                        }

                        break;
                }

                if (bytes[9] is 0x00 or 0x01 or 0x02 or 0x03)
                {
                    Log.Information("ExternalIOClient signal received: {0} -> {1}", bytes[9], bytes[11] != 0x00);
                }
            }
        }
        else if (bytes[4] == 0x00 && bytes[5] == 0x05)
        {
            switch (bytes[7])
            {
                case 0x03:
                    // The register value must be exactly 0x0001 for AutoReportOnChange to become
                    // true.
                    if (bytes[8] == 0x02 && bytes[9] == 0x00 && bytes[10] == 0x01)
                    {
                        AutoReportOnChange = true;
                    }

                    break;
                case 0x04:
                    if (bytes[8] == 0x02 && bytes[9] == 0x00)
                    {
                        // Bits 0–3 of the low byte map to X1–X4; for example 0x05 sets X1 and X3
                        // true and X2 and X4 false.
                        X1 = (bytes[10] & 1) != 0;
                        X2 = (bytes[10] & 2) != 0;
                        X3 = (bytes[10] & 4) != 0;
                        X4 = (bytes[10] & 8) != 0;
                    }

                    break;
            }
        }
    }

    public bool X1
    {
        get => _x1;
        private set
        {
            if (_x1 == value) return;
            _x1 = value;
            OnPropertyChanged();
        }
    }

    public bool X2
    {
        get => _x2;
        private set
        {
            if (_x2 == value) return;
            _x2 = value;
            OnPropertyChanged();
        }
    }

    public bool X3
    {
        get => _x3;
        private set
        {
            if (_x3 == value) return;
            _x3 = value;
            OnPropertyChanged();
        }
    }

    public bool X4
    {
        get => _x4;
        private set
        {
            if (_x4 == value) return;
            _x4 = value;
            OnPropertyChanged();
        }
    }

    public bool Y1
    {
        get => _y1;
        private set
        {
            if (_y1 == value) return;
            _y1 = value;
            OnPropertyChanged();
        }
    }

    public bool Y2
    {
        get => _y2;
        private set
        {
            if (_y2 == value) return;
            _y2 = value;
            OnPropertyChanged();
        }
    }

    public bool Y3
    {
        get => _y3;
        private set
        {
            if (_y3 == value) return;
            _y3 = value;
            OnPropertyChanged();
        }
    }

    public bool Y4
    {
        get => _y4;
        private set
        {
            if (_y4 == value) return;
            _y4 = value;
            OnPropertyChanged();
        }
    }

    public void SwitchY(byte signalIndex, bool onOrOff)
    {
        Log.Information("ExternalIOClient signal sent: {0} -> {1}", signalIndex, onOrOff);
        // signalIndex fills the register low byte; echoes for indexes other than 0–3 update no Y
        // property.
        byte[] data =
        [
            0x00, 0x01, 0x00, 0x00, 0x00, 0x06, 0x01, 0x06, 0x00, signalIndex, 0x00, (byte)(onOrOff ? 0x01 : 0x00)
        ];
        _messageCollection.Add(data);
    }

    #endregion

    #region 发送循环

    private async Task SendingTaskAsync()
    {
        // Blocks until a frame is queued; the loop ends only when the collection is marked
        // complete, which this class never does.
        foreach (var msg in _messageCollection.GetConsumingEnumerable())
        {
            await _tcpClient.SendAsync(msg);
            // Leaves at least 30 ms after each send before the next frame goes out.
            await Task.Delay(30);
        }
    }

    #endregion

    private readonly List<byte> _rxBuffer = new(64);
    private readonly object _rxBufferLock = new();
    private readonly BlockingCollection<byte[]> _messageCollection = new();

    public ExternalIOClient()
    {
        _tcpClient.Connected += OnConnected;
        _tcpClient.Disconnected += OnDisconnected;
        _tcpClient.DataReceived += OnDataReceived;
        _tcpClient.PropertyChanged += OnTcpClientPropertyChanged;
        _ = Task.Run(SendingTaskAsync);
    }
}
