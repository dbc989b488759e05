// Stands in for the Microsoft Flight Simulator SimConnect managed assembly here; it is not that assembly. Written from how MotionHost calls it.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace Microsoft.FlightSimulator.SimConnect;

/// <summary>
/// A SimConnect session with <see cref="SimulatorHost"/>. The simulator's messages wait in a queue:
/// each is announced by posting the user message to the window (on Windows) and setting the event
/// handle, and each ReceiveMessage call takes one and raises its OnRecv event. The open message
/// comes first; a SIM_FRAME data request is answered at once and then at every
/// SimulatorHost.NextFrame, with the host's current values marshalled into the struct registered
/// for the definition.
/// </summary>
public class SimConnect : IDisposable
{
    public const uint SIMCONNECT_UNUSED = uint.MaxValue;

    public const uint SIMCONNECT_OBJECT_ID_USER = 0;

    public delegate void RecvOpenEventHandler(SimConnect sender, SIMCONNECT_RECV_OPEN data);

    public delegate void RecvQuitEventHandler(SimConnect sender, SIMCONNECT_RECV data);

    public delegate void RecvExceptionEventHandler(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data);

    public delegate void RecvSimobjectDataEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data);

    public event RecvOpenEventHandler? OnRecvOpen;

    public event RecvQuitEventHandler? OnRecvQuit;

    public event RecvExceptionEventHandler? OnRecvException;

    public event RecvSimobjectDataEventHandler? OnRecvSimobjectData;

    readonly IntPtr _hWnd;
    readonly uint _userEventWin32;
    readonly EventWaitHandle? _eventHandle;
    readonly ConcurrentQueue<SIMCONNECT_RECV> _messages = new();
    readonly Dictionary<uint, List<string>> _definitions = [];
    readonly Dictionary<uint, Type> _structs = [];
    readonly Dictionary<uint, uint> _frameRequests = [];
    volatile bool _closed;
    volatile bool _simulatorQuit;

    /// <summary>Fails (COMException) when the simulator is not running.</summary>
    public SimConnect(string szName, IntPtr hWnd, uint UserEventWin32, WaitHandle? hEventHandle, uint ConfigIndex)
    {
        _hWnd = hWnd;
        _userEventWin32 = UserEventWin32;
        _eventHandle = hEventHandle as EventWaitHandle;
        if (!SimulatorHost.Open(this))
        {
            throw new COMException("The simulator is not running.", unchecked((int)0x80004005));
        }
        Post(new SIMCONNECT_RECV_OPEN());
    }

    public void AddToDataDefinition(Enum DefineID, string DatumName, string UnitsName, SIMCONNECT_DATATYPE DatumType, float fEpsilon, uint DatumID)
    {
        ThrowIfClosed(true);
        lock (_definitions)
        {
            var id = Convert.ToUInt32(DefineID);
            if (!_definitions.TryGetValue(id, out var datums)) _definitions[id] = datums = [];
            datums.Add(DatumName);
        }
    }

    public void RegisterDataDefineStruct<T>(Enum dwID)
    {
        ThrowIfClosed(true);
        lock (_definitions) _structs[Convert.ToUInt32(dwID)] = typeof(T);
    }

    /// <summary>
    /// A SIM_FRAME request for the object's data; a request with the same id replaces the earlier
    /// one. The first frame is sent at once.
    /// </summary>
    public void RequestDataOnSimObject(Enum RequestID, Enum DefineID, uint ObjectID, SIMCONNECT_PERIOD Period, SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, uint limit)
    {
        ThrowIfClosed(true);
        var requestId = Convert.ToUInt32(RequestID);
        var defineId = Convert.ToUInt32(DefineID);
        lock (_frameRequests) _frameRequests[requestId] = defineId;
        SendFrame(requestId, defineId);
    }

    /// <summary>Takes one waiting message, if any, and raises its event on the calling thread.</summary>
    public void ReceiveMessage()
    {
        ThrowIfClosed();
        if (!_messages.TryDequeue(out var message)) return;
        switch (message)
        {
            case SIMCONNECT_RECV_OPEN open: OnRecvOpen?.Invoke(this, open); break;
            case SIMCONNECT_RECV_SIMOBJECT_DATA data: OnRecvSimobjectData?.Invoke(this, data); break;
            default: OnRecvQuit?.Invoke(this, message); break;
        }
    }

    public void Dispose()
    {
        _closed = true;
        SimulatorHost.Close(this);
    }

    /// <summary>One simulation frame: a message for each SIM_FRAME request.</summary>
    internal void SendFrame()
    {
        if (_closed || _simulatorQuit) return;
        KeyValuePair<uint, uint>[] requests;
        lock (_frameRequests) requests = [.. _frameRequests];
        foreach (var (requestId, defineId) in requests) SendFrame(requestId, defineId);
    }

    void SendFrame(uint requestId, uint defineId) =>
        Post(new SIMCONNECT_RECV_SIMOBJECT_DATA { dwRequestID = requestId, dwDefineID = defineId, dwData = [ReadDefinition(defineId)] });

    /// <summary>The simulator quits: the quit message is the last one this session receives.</summary>
    internal void Quit()
    {
        _simulatorQuit = true;
        Post(new SIMCONNECT_RECV());
    }

    /// <summary>The definition's datums (FLOAT64 each) from the host, in order, as the registered struct.</summary>
    object ReadDefinition(uint defineId)
    {
        Type type;
        double[] values;
        lock (_definitions)
        {
            if (!_definitions.TryGetValue(defineId, out var datums) || !_structs.TryGetValue(defineId, out type!))
            {
                throw new InvalidOperationException($"Data definition {defineId} has no datums or no registered struct.");
            }
            values = datums.Select(SimulatorHost.GetValue).ToArray();
        }
        var size = Math.Max(Marshal.SizeOf(type), values.Length * sizeof(double));
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.Copy(new byte[size], 0, buffer, size);
            Marshal.Copy(values, 0, buffer, values.Length);
            return Marshal.PtrToStructure(buffer, type)!;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    void Post(SIMCONNECT_RECV message)
    {
        _messages.Enqueue(message);
        _eventHandle?.Set();
        if (_hWnd != IntPtr.Zero && OperatingSystem.IsWindows())
        {
            PostMessage(_hWnd, _userEventWin32, IntPtr.Zero, IntPtr.Zero);
        }
    }

    /// <summary>Messages already sent can still be received after the simulator quit; requests cannot be sent.</summary>
    void ThrowIfClosed(bool sending = false)
    {
        if (_closed || sending && _simulatorQuit) throw new COMException("The SimConnect session is closed or the simulator has quit.", unchecked((int)0x80004005));
    }

    [DllImport("user32.dll")]
    static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
}
