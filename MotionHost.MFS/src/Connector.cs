/*
 * Connects to the flight simulator through SimConnect and turns each simulation frame's attitude,
 * angular velocity and body acceleration into a ReceivedGameData event. The constructor starts a
 * Windows Forms message loop on a pool thread, with a MessageHandler whose window handle
 * SimConnect notifies. Each window message calls ReceiveMessage, which raises the SimConnect
 * callbacks. ConnectAsync retries creating the connection and requesting per-frame data once a
 * second until the first data packet marks it connected. A 3-second timer, restarted by every
 * packet, tears the connection down and raises Disconnected when data stops.
 */
using MotionHost.SimConnectHelper;
using Microsoft.FlightSimulator.SimConnect;
using System.Runtime.InteropServices;
using System.Timers;
using Timer = System.Timers.Timer;

namespace MotionHost.MFS;

public class Connector : IDisposable
{
    private MessageHandler? _handler;

    private SimConnect? _simConnect;

    /// <summary>
    /// Window message id that SimConnect posts to the handler's window: WM_USER (0x0400) plus 2, so
    /// 0x0402.
    /// </summary>
    private const int WmUserSimConnect = 0x0400 + 2;

    private const double FEET_TO_METERS = 0.3048;

    /// <summary>
    /// Watchdog with a 3000 ms interval; since each data packet restarts it, it fires only after 3
    /// seconds without data.
    /// </summary>
    private readonly Timer _timer = new(3000);

    public Connector()
    {
        _timer.Elapsed += Timer_Elapsed;
        // The loop starts on a pool thread, so _handler may still be null when ConnectAsync first
        // runs; InitSimConnect then throws, and ConnectAsync retries a second later.
        Task.Run(() =>
        {
            InitMessageHandler();
            Application.Run();
        });
    }

    private void InitMessageHandler()
    {
        // An existing handler is unhooked and stopped first so messages are not dispatched twice.
        if (_handler != null)
        {
            _handler.MessageReceived -= MessageReceived;
            _handler.Stop();
        }
        _handler = new();
        _handler.CreateHandle();
        _handler.MessageReceived += MessageReceived;

    }

    private void MessageReceived(object? sender, Message msg)
    {
        try
        {
            // Dispatches queued SimConnect messages, raising the OnRecv callbacks on the loop
            // thread; exceptions are swallowed so the loop keeps pumping.
            _simConnect?.ReceiveMessage();
        }
        catch
        { }
    }

    public bool IsConnecting { get; private set; }

    public bool IsConnected { get; private set; }

    public event EventHandler? Connected;

    public event EventHandler? Disconnected;

    public async Task ConnectAsync()
    {
        Serilog.Log.Information("MFS ConnectAsync started");
        IsConnecting = true;
        // Ends when the first matching data packet sets IsConnected or Disconnect clears
        // IsConnecting; while a connection exists but no data has arrived, the data request is
        // re-sent on every pass.
        while (!IsConnected && IsConnecting)
        {
            try
            {
                if (_simConnect == null)
                    InitSimConnect();
                if (_simConnect != null)
                    RequestContinuousData();
            }
            catch (Exception e)
            {
                // Failures, such as no simulator running, are logged and retried after the
                // 1-second delay.
                Serilog.Log.Error(e, "MFS ConnectAsync failed");
            }

            await Task.Delay(1000);
        }
        Serilog.Log.Information("MFS ConnectAsync returned");
    }

    public void Disconnect()
    {
        // Clearing IsConnecting also ends a running ConnectAsync loop; no Disconnected event is
        // raised here.
        IsConnected = false;
        IsConnecting = false;
        _simConnect?.Dispose();
        _simConnect = null;
    }

    private void InitSimConnect()
    {
        if (_handler == null)
            throw new NullReferenceException(nameof(_handler));

        // Handlers are detached before the previous connection is disposed so it cannot call back
        // into this instance.
        if (_simConnect != null)
        {
            _simConnect.OnRecvOpen -= SimConnect_OnRecvOpen;
            _simConnect.OnRecvQuit -= SimConnect_OnRecvQuit;
            _simConnect.OnRecvSimobjectData -= SimConnect_OnDataReceived;
            _simConnect.OnRecvException -= SimConnect_OnRecvException;
            _simConnect.Dispose();
            _simConnect = null;
        }

        _simConnect = new SimConnect("MotionHost", _handler.Handle, WmUserSimConnect, null, 0);
        // Definitions must be registered on the new connection before any data request refers to
        // them.
        RegisterDataDefinitions(_simConnect);
        _simConnect.OnRecvOpen += SimConnect_OnRecvOpen;
        _simConnect.OnRecvQuit += SimConnect_OnRecvQuit;
        _simConnect.OnRecvSimobjectData += SimConnect_OnDataReceived;
        _simConnect.OnRecvException += SimConnect_OnRecvException;
    }

    private void RequestContinuousData()
    {
        if (_simConnect == null)
        {
            throw new ApplicationException("SimConnect has not been initialized");
        }

        RequestContinuousData(_simConnect);
    }

    private void SimConnect_OnRecvOpen(SimConnect sender, SIMCONNECT_RECV_OPEN data)
    {
    }

    private void SimConnect_OnRecvQuit(SimConnect sender, SIMCONNECT_RECV data)
    {
    }

    private void SimConnect_OnRecvException(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data)
    {
        Serilog.Log.Error("SimConnect error: {DwException}", data.dwException);
    }

    private enum DataDefinitions : uint
    {
        FlightData
    }

    private enum RequestIDs : uint
    {
        FlightDataRequest = 1
    }

    /// <summary>
    /// Defines the data fields to extract from the sim.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    private struct FlightData
    {
        // Pitch
        public double pitch;
        // Roll
        public double bank;
        // Heading
        public double heading;

        /// <summary>
        /// Body-axis acceleration in metres per second squared, as registered.
        /// </summary>
        public double AccX;
        public double AccY;
        public double AccZ;

        /// <summary>
        /// Body-axis angular velocity in radians per second.
        /// </summary>
        public double AngularVelocityX;
        public double AngularVelocityY;
        public double AngularVelocityZ;
    }

    /// <summary>
    /// Each AddToDataDefinition appends one FLOAT64 to the definition, so the call order must match
    /// the field order of FlightData (nine packed doubles, 72 bytes); reordering either side puts
    /// values into the wrong fields.
    /// </summary>
    private static void RegisterDataDefinitions(SimConnect simConnect)
    {
        simConnect.AddToDataDefinition(DataDefinitions.FlightData, "PLANE PITCH DEGREES", "Radians", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        simConnect.AddToDataDefinition(DataDefinitions.FlightData, "PLANE BANK DEGREES", "Radians", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        simConnect.AddToDataDefinition(DataDefinitions.FlightData, "HEADING INDICATOR", "Radians", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);

        simConnect.AddToDataDefinition(DataDefinitions.FlightData, "ACCELERATION BODY X", "meter per second squared", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        simConnect.AddToDataDefinition(DataDefinitions.FlightData, "ACCELERATION BODY Y", "meter per second squared", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        simConnect.AddToDataDefinition(DataDefinitions.FlightData, "ACCELERATION BODY Z", "meter per second squared", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);

        simConnect.AddToDataDefinition(DataDefinitions.FlightData, "ROTATION VELOCITY BODY X", "Radians per second", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        simConnect.AddToDataDefinition(DataDefinitions.FlightData, "ROTATION VELOCITY BODY Y", "Radians per second", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        simConnect.AddToDataDefinition(DataDefinitions.FlightData, "ROTATION VELOCITY BODY Z", "Radians per second", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);

        simConnect.RegisterDataDefineStruct<FlightData>(DataDefinitions.FlightData);
    }

    private static void RequestContinuousData(SimConnect simConnect)
    {
        // Requests the definition for the user's aircraft once per simulation frame.
        simConnect.RequestDataOnSimObject(RequestIDs.FlightDataRequest, DataDefinitions.FlightData, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.SIM_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
    }

    public event EventHandler<ReceivedGameData>? DataReceived;

    private void SimConnect_OnDataReceived(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
    {
        if (data == null)
            return;
        // Only packets for this request and definition are handled; others are ignored.
        if (data.dwRequestID == (uint)RequestIDs.FlightDataRequest && data.dwDefineID == (uint)DataDefinitions.FlightData)
        {
            // The first packet after connecting sets the flags and raises Connected once.
            if (!IsConnected)
            {
                IsConnected = true;
                IsConnecting = false;
                Connected?.Invoke(this, EventArgs.Empty);
            }

            // Stop followed by Start restarts the 3-second watchdog countdown.
            _timer.Stop();
            _timer.Start();

            // dwData[0] holds the struct registered in RegisterDataDefinitions.
            var flightData = (FlightData)data.dwData[0];
            ReceivedGameData receivedData = new()
            {
                DataTime = DateTime.Now,
                Pitch = (float)RadianToDegree(flightData.pitch),
                Roll = (float)RadianToDegree(flightData.bank),
                Yaw = (float)RadianToDegree(flightData.heading),
                PitchRate = (float)RadianToDegree(flightData.AngularVelocityX),
                RollRate = (float)RadianToDegree(flightData.AngularVelocityZ),
                YawRate = (float)RadianToDegree(flightData.AngularVelocityY),
                AccSway = (float)flightData.AccX,
                AccSurge = (float)flightData.AccZ,
                AccHeave = (float)flightData.AccY,
            };
            DataReceived?.Invoke(this, receivedData);
        }
    }

    private static double RadianToDegree(double radian)
    {
        // The factor is 180/π; for example, 0.5 rad gives about 28.648 degrees.
        return radian * 57.29577951308232;
    }

    private void Timer_Elapsed(object? sender, ElapsedEventArgs e)
    {
        // Runs on a timer thread, not on the message loop thread.
        Serilog.Log.Information($"MFS no new message received for {_timer.Interval}ms");
        _timer.Stop();
        // The field is cleared before disposal so later reads of _simConnect see null rather than
        // a disposed object; IsConnecting is left as it is and no reconnect is started here.
        SimConnect? conn = _simConnect;
        _simConnect = null;
        conn?.Dispose();
        IsConnected = false;
        Disconnected?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        _simConnect?.Dispose();
        _handler?.Stop();
        _handler = null;
    }
}
