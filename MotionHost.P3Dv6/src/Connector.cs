/*
 * Reads the user aircraft's motion data from Prepar3D through SimConnect and republishes each
 * sample as a ReceivedGameData event. One background task creates the message-handler window and
 * runs a message loop for it. A second task polls every 8 ms while connected. ConnectAsync retries
 * once a second until the first data reply sets IsConnected. A 3-second watchdog timer, restarted
 * on every reply, tears the instance down and raises Disconnected.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using MotionHost.SimConnectHelper;
using Serilog;
using LockheedMartin.Prepar3D.SimConnect;

namespace MotionHost.P3Dv6;

public class Connector : IDisposable
{
	private enum DataDefinitions : uint
	{
		FlightData = 0
	}

	private enum RequestIDs : uint
	{
		FlightDataRequest = 1u
	}

	/// <summary>
	/// Fields must stay in the same order as the AddToDataDefinition calls in
	/// RegisterDataDefinitions, because each reply is unpacked into this struct in registration
	/// order, one double per entry.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	private struct FlightData
	{
		public double pitch;

		public double bank;

		public double heading;

		public double AccX;

		public double AccY;

		public double AccZ;

		public double AngularVelocityX;

		public double AngularVelocityY;

		public double AngularVelocityZ;
	}

	private MessageHandler? _handler;

	private LockheedMartin.Prepar3D.SimConnect.SimConnect? _simConnect;

	private const uint WmUserSimConnect = 1026;

	private const double FeetToMeters = 0.3048;

	/// <summary>
	/// Applied after dividing by FeetToMeters: an acceleration of 3.048 becomes 3.048 / 0.3048 =
	/// 10, then about 0.311 after multiplying by this factor.
	/// </summary>
	private const double FeetTog = 0.03110204081632653;

	/// <summary>
	/// Because every data reply restarts it, it fires only after 3000 ms without a reply.
	/// </summary>
	private readonly System.Timers.Timer _timer = new System.Timers.Timer(3000.0);

	/// <summary>
	/// Serializes replacing, disposing and pumping _simConnect, which happen on the poll task, the
	/// handler's thread, timer threads and callers' threads.
	/// </summary>
	private readonly object _simConnectLock = new object();

	public bool IsConnecting { get; private set; }

	public bool IsConnected { get; private set; }

	public bool IsDisconnecting { get; private set; }

	public event EventHandler? Connected;

	public event EventHandler? Disconnected;

	public Connector()
	{
		_timer.Elapsed += this.Timer_Elapsed;
		// Application.Run keeps this thread in a message loop, so the handler window created on it
		// keeps receiving its messages on the same thread.
		Task.Run(delegate
		{
			InitMessageHandler();
			System.Windows.Forms.Application.Run();
		});
		// Runs for the object's lifetime. Exceptions are swallowed so that a disposed or failing
		// instance does not end the loop.
		Task.Run(async delegate
		{
			while (true)
			{
				if (IsConnected && !IsDisconnecting)
				{
					try
					{
						lock (_simConnectLock)
						{
							this.RequestData();
							_simConnect?.ReceiveMessage();
						}
					}
					catch (Exception)
					{
					}
					await Task.Delay(8);
				}
				else
				{
					await Task.Delay(1000);
				}
			}
		});
	}

	/// <summary>
	/// Detaches the earlier handler first, so only one handler forwards messages to
	/// MessageReceived, then creates the window handle that InitSimConnect passes to SimConnect.
	/// </summary>
	private void InitMessageHandler()
	{
		if (_handler != null)
		{
			_handler.MessageReceived -= MessageReceived;
			_handler.Stop();
		}
		_handler = new MessageHandler();
		_handler.CreateHandle();
		_handler.MessageReceived += MessageReceived;
	}

	/// <summary>
	/// Skips pumping while Disconnect is disposing the instance. Errors are dropped.
	/// </summary>
	private void MessageReceived(object? sender, Message msg)
	{
		try
		{
			lock (_simConnectLock)
			{
				if (_simConnect != null && !IsDisconnecting)
				{
					_simConnect.ReceiveMessage();
				}
			}
		}
		catch
		{
		}
	}

	/// <summary>
	/// Ends when a data reply sets IsConnected, or when Disconnect clears IsConnecting. If the
	/// constructor's task has not yet created _handler, InitSimConnect throws, and the attempt is
	/// logged and retried a second later. Nothing here restarts this method, so reconnecting after
	/// Disconnected needs a new call.
	/// </summary>
	public async Task ConnectAsync()
	{
		Log.Information("P3Dv6 ConnectAsync started");
		IsConnecting = true;
		while (true)
		{
			if (IsConnected || !IsConnecting)
			{
				break;
			}
			try
			{
				if (_simConnect == null)
				{
					InitSimConnect();
				}
				if (_simConnect != null)
				{
					this.RequestData();
				}
			}
			catch (Exception e)
			{
				Log.Error(e, "P3Dv6 ConnectAsync failed");
			}
			await Task.Delay(1000);
		}
		Log.Information("P3Dv6 ConnectAsync returned");
	}

	/// <summary>
	/// IsDisconnecting makes the poll loop and MessageReceived skip pumping during disposal.
	/// Clearing IsConnecting ends a running ConnectAsync at its next check.
	/// </summary>
	public void Disconnect()
	{
		IsDisconnecting = true;
		IsConnected = false;
		IsConnecting = false;
		lock (_simConnectLock)
		{
			_simConnect?.Dispose();
			_simConnect = null;
		}
		IsDisconnecting = false;
	}

	/// <summary>
	/// The data definition is registered before the handlers are attached.
	/// </summary>
	private void InitSimConnect()
	{
		if (_handler == null)
		{
			throw new NullReferenceException("_handler");
		}
		if (_simConnect != null)
		{
			_simConnect.OnRecvOpen -= SimConnect_OnRecvOpen;
			_simConnect.OnRecvQuit -= SimConnect_OnRecvQuit;
			_simConnect.OnRecvSimobjectDataBytype -= SimConnect_OnRecvSimObjectDataByType;
			_simConnect.OnRecvException -= SimConnect_OnRecvException;
			_simConnect.Dispose();
			_simConnect = null;
		}
		_simConnect = new LockheedMartin.Prepar3D.SimConnect.SimConnect("MotionHost", _handler.Handle, WmUserSimConnect, null, 0u);
		RegisterDataDefinitions(_simConnect);
		_simConnect.OnRecvOpen += SimConnect_OnRecvOpen;
		_simConnect.OnRecvQuit += SimConnect_OnRecvQuit;
		_simConnect.OnRecvSimobjectDataBytype += SimConnect_OnRecvSimObjectDataByType;
		_simConnect.OnRecvException += SimConnect_OnRecvException;
	}

	private void SimConnect_OnRecvOpen(LockheedMartin.Prepar3D.SimConnect.SimConnect sender, SIMCONNECT_RECV_OPEN data)
	{
	}

	private void SimConnect_OnRecvQuit(LockheedMartin.Prepar3D.SimConnect.SimConnect sender, SIMCONNECT_RECV data)
	{
	}

	private void SimConnect_OnRecvException(LockheedMartin.Prepar3D.SimConnect.SimConnect sender, SIMCONNECT_RECV_EXCEPTION data)
	{
		Log.Error("P3Dv6 SimConnect error: {DwException}", data.dwException);
	}

	private static void RegisterDataDefinitions(LockheedMartin.Prepar3D.SimConnect.SimConnect simConnect)
	{
		simConnect.AddToDataDefinition(DataDefinitions.FlightData, "PLANE PITCH DEGREES", "Radians", SIMCONNECT_DATATYPE.FLOAT64, 0f, LockheedMartin.Prepar3D.SimConnect.SimConnect.SIMCONNECT_UNUSED);
		simConnect.AddToDataDefinition(DataDefinitions.FlightData, "PLANE BANK DEGREES", "Radians", SIMCONNECT_DATATYPE.FLOAT64, 0f, LockheedMartin.Prepar3D.SimConnect.SimConnect.SIMCONNECT_UNUSED);
		simConnect.AddToDataDefinition(DataDefinitions.FlightData, "HEADING INDICATOR", "Radians", SIMCONNECT_DATATYPE.FLOAT64, 0f, LockheedMartin.Prepar3D.SimConnect.SimConnect.SIMCONNECT_UNUSED);
		simConnect.AddToDataDefinition(DataDefinitions.FlightData, "ACCELERATION BODY X", "meter per second squared", SIMCONNECT_DATATYPE.FLOAT64, 0f, LockheedMartin.Prepar3D.SimConnect.SimConnect.SIMCONNECT_UNUSED);
		simConnect.AddToDataDefinition(DataDefinitions.FlightData, "ACCELERATION BODY Y", "meter per second squared", SIMCONNECT_DATATYPE.FLOAT64, 0f, LockheedMartin.Prepar3D.SimConnect.SimConnect.SIMCONNECT_UNUSED);
		simConnect.AddToDataDefinition(DataDefinitions.FlightData, "ACCELERATION BODY Z", "meter per second squared", SIMCONNECT_DATATYPE.FLOAT64, 0f, LockheedMartin.Prepar3D.SimConnect.SimConnect.SIMCONNECT_UNUSED);
		simConnect.AddToDataDefinition(DataDefinitions.FlightData, "ROTATION VELOCITY BODY X", "Radians per second", SIMCONNECT_DATATYPE.FLOAT64, 0f, LockheedMartin.Prepar3D.SimConnect.SimConnect.SIMCONNECT_UNUSED);
		simConnect.AddToDataDefinition(DataDefinitions.FlightData, "ROTATION VELOCITY BODY Y", "Radians per second", SIMCONNECT_DATATYPE.FLOAT64, 0f, LockheedMartin.Prepar3D.SimConnect.SimConnect.SIMCONNECT_UNUSED);
		simConnect.AddToDataDefinition(DataDefinitions.FlightData, "ROTATION VELOCITY BODY Z", "Radians per second", SIMCONNECT_DATATYPE.FLOAT64, 0f, LockheedMartin.Prepar3D.SimConnect.SimConnect.SIMCONNECT_UNUSED);
		simConnect.RegisterDataDefineStruct<FlightData>(DataDefinitions.FlightData);
	}

	private void RequestData()
	{
		if (_simConnect != null)
		{
			RequestData(_simConnect);
		}
	}

	private static void RequestData(LockheedMartin.Prepar3D.SimConnect.SimConnect simConnect)
	{
		// Asks for one sample of the user aircraft. The reply comes back through
		// SimConnect_OnRecvSimObjectDataByType carrying this request id.
		simConnect.RequestDataOnSimObjectType(RequestIDs.FlightDataRequest, DataDefinitions.FlightData, 0u, SIMCONNECT_SIMOBJECT_TYPE.USER);
	}

	public event EventHandler<ReceivedGameData>? DataReceived;

	private void SimConnect_OnRecvSimObjectDataByType(LockheedMartin.Prepar3D.SimConnect.SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data)
	{
		if (data.dwRequestID != (uint)RequestIDs.FlightDataRequest)
		{
			return;
		}
		// Connection counts as established only when the first reply arrives, and that also ends
		// ConnectAsync's loop.
		if (!IsConnected)
		{
			IsConnected = true;
			IsConnecting = false;
			this.Connected?.Invoke(this, EventArgs.Empty);
		}
		// Stopping and then starting restarts the 3-second countdown.
		_timer.Stop();
		_timer.Start();
		// dwData is an object array, and its first element is the unpacked FlightData.
		FlightData flightData = (FlightData)((object[])data.dwData)[0];
		// Angles and rates are converted from radians to degrees. Body X feeds pitch rate and
		// sway, Y feeds yaw rate and heave, and Z feeds roll rate and surge.
		ReceivedGameData sender2 = new ReceivedGameData
		{
			DataTime = DateTime.Now,
			Pitch = (float)RadianToDegree(flightData.pitch),
			Roll = (float)RadianToDegree(flightData.bank),
			Yaw = (float)RadianToDegree(flightData.heading),
			PitchRate = (float)RadianToDegree(flightData.AngularVelocityX),
			RollRate = (float)RadianToDegree(flightData.AngularVelocityZ),
			YawRate = (float)RadianToDegree(flightData.AngularVelocityY),
			AccSway = (float)(flightData.AccX / FeetToMeters * FeetTog),
			AccSurge = (float)(flightData.AccZ / FeetToMeters * FeetTog),
			AccHeave = (float)(flightData.AccY / FeetToMeters * FeetTog)
		};
		this.DataReceived?.Invoke(this, sender2);
	}

	/// <summary>
	/// For example, π/2 gives 90.
	/// </summary>
	private static double RadianToDegree(double radian)
	{
		return radian * (180.0 / Math.PI);
	}

	/// <summary>
	/// Runs on a timer thread. The field is nulled before the old instance is disposed, so the poll
	/// loop stops pumping it and a later ConnectAsync call creates a fresh one.
	/// </summary>
	private void Timer_Elapsed(object? sender, ElapsedEventArgs e)
	{
		_timer.Stop();
		Log.Information("P3Dv6 no new message received for 3000ms");
		lock (_simConnectLock)
		{
			LockheedMartin.Prepar3D.SimConnect.SimConnect? simConnect = _simConnect;
			_simConnect = null;
			simConnect?.Dispose();
		}
		IsConnected = false;
		this.Disconnected?.Invoke(this, EventArgs.Empty);
	}

	public void Dispose()
	{
		lock (_simConnectLock)
		{
			LockheedMartin.Prepar3D.SimConnect.SimConnect? simConnect = _simConnect;
			_simConnect = null;
			simConnect?.Dispose();
		}
		_handler?.Stop();
		_handler = null;
	}
}
