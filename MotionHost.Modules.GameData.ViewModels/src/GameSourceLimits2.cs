using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Sockets;
using MotionHost.ViewModels.Settings.GameSourceSettings;
using Serilog;
using ValteNo.CommonModule;

namespace MotionHost.Modules.GameData.ViewModels;

/// <summary>
/// NoLimits 2 through its telemetry server over TCP: asks for telemetry (GetTelemetry) every 8 ms,
/// hands each reply to Limits2PoseCalculator, and Tick reads the poses back through per-channel
/// interpolators 30 ms behind the stopwatch. A message is the calculator's 9-byte header (start
/// byte, message ID, request ID, data size), the data, and one end byte, big-endian throughout as
/// the ID and data the calculator reads are. The start and end byte values are not in the tree, so
/// requests carry 0 in both.
/// </summary>
public sealed class GameSourceLimits2 : GameSourceBase
{
    private static GameSourceLimits2? _default;
    public static GameSourceLimits2 Default => _default ??= new GameSourceLimits2();

    /// <summary>
    /// Not in the tree, so GameSourceAuto never picks this source.
    /// </summary>
    public override string ProcessName { get; } = "";

    /// <summary>
    /// The licence list has no NoLimits 2 entry, so this source needs no licence.
    /// </summary>
    public override string LicenseKey { get; } = "";

    /// <summary>
    /// The telemetry server's address; the settings carry none, and the port is not in the tree
    /// (15151 is the value the project survey names).
    /// </summary>
    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 15151;

    /// <summary>
    /// A request left unanswered this long counts as silence: the link is dropped and tried again.
    /// </summary>
    private const int ReplyTimeoutInMilliseconds = 3000;

    private readonly Limits2PoseCalculator _calculator = new();
    private readonly Stopwatch _stopwatch = new();
    /// <summary>
    /// Index order as in the other sources: pitch, roll, yaw, the three rates, sway, surge, heave.
    /// </summary>
    private readonly InterpolatorF[] _interpolators = [new(), new(), new(), new(), new(), new(), new(), new(), new()];
    private CancellationTokenSource? _cancellation;

    private GameSourceLimits2() : base(Limits2Settings.Default)
    {
        Name = "NoLimits 2";
    }

    public override void NavigatedTo()
    {
    }

    public override void NavigatedFrom()
    {
    }

    public override void Connect()
    {
        Log.Information("GameSourceLimits2 Connect started");
        IsWorking = true;
        _stopwatch.Start();
        if (_cancellation is not null) return;
        _cancellation = new CancellationTokenSource();
        IsConnecting = true;
        RunAsync(_cancellation.Token).Forget();
    }

    public override void Disconnect()
    {
        IsWorking = false;
        _cancellation?.Cancel();
        _cancellation = null;
        IsConnecting = false;
        IsConnected = false;
        RaiseStop();
        RaiseDisconnected();
    }

    /// <summary>
    /// Connects, then asks and reads in turn until the link fails, the server falls silent or
    /// Disconnect cancels; after a failure it tries again every second.
    /// </summary>
    private async Task RunAsync(CancellationToken cancellationToken)
    {
        uint requestId = 0;
        while (!cancellationToken.IsCancellationRequested)
        {
            var connected = false;
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(Host, Port, cancellationToken);
                var stream = client.GetStream();
                while (true)
                {
                    using var reply = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    reply.CancelAfter(ReplyTimeoutInMilliseconds);
                    await stream.WriteAsync(Request(++requestId), reply.Token);
                    var message = await ReadMessageAsync(stream, reply.Token);
                    var (success, data) = _calculator.CalculatePose(message);
                    if (success)
                    {
                        if (!connected)
                        {
                            connected = true;
                            IsConnecting = false;
                            IsConnected = true;
                            RaiseConnected();
                            RaiseStart();
                        }
                        Received(data);
                    }
                    await Task.Delay(8, cancellationToken);
                }
            }
            catch (Exception e) when (connected && !cancellationToken.IsCancellationRequested)
            {
                Log.Warning("GameSourceLimits2 link to {Host}:{Port} lost: {Message}", Host, Port, e.Message);
            }
            catch (Exception)
            {
                // Not running yet, or Disconnect: tried again below, or ended.
            }

            if (connected)
            {
                _calculator.Reset();
                foreach (var interpolator in _interpolators)
                {
                    interpolator.Reset();
                }
                // After Disconnect the state is already down and reported.
                if (!cancellationToken.IsCancellationRequested)
                {
                    IsConnected = false;
                    IsConnecting = true;
                    RaiseStop();
                    RaiseDisconnected();
                }
            }
            try
            {
                await Task.Delay(1000, cancellationToken);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    /// <summary>
    /// GetTelemetry with no data: the header, then the end byte.
    /// </summary>
    private static byte[] Request(uint requestId)
    {
        var request = new byte[10];
        BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(1), (ushort)Limits2PoseCalculator.MessageID.GetTelemetry);
        BinaryPrimitives.WriteUInt32BigEndian(request.AsSpan(3), requestId);
        return request;
    }

    /// <summary>
    /// One whole message: the header, the data size it gives, and the end byte.
    /// </summary>
    private static async Task<byte[]> ReadMessageAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        var header = new byte[9];
        await stream.ReadExactlyAsync(header, cancellationToken);
        var message = new byte[9 + BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(7)) + 1];
        header.CopyTo(message, 0);
        await stream.ReadExactlyAsync(message.AsMemory(9), cancellationToken);
        return message;
    }

    private void Received(DataToHost data)
    {
        Pitch = data.Pitch;
        Roll = data.Roll;
        Yaw = data.Yaw;
        PitchRate = data.PitchRate;
        RollRate = data.RollRate;
        YawRate = data.YawRate;
        AccSway = data.AccSway;
        AccSurge = data.AccSurge;
        AccHeave = data.AccHeave;
        var time = _stopwatch.ElapsedMilliseconds;
        _interpolators[0].AddData(Pitch, time);
        _interpolators[1].AddData(Roll, time);
        _interpolators[2].AddData(Yaw, time);
        _interpolators[3].AddData(PitchRate, time);
        _interpolators[4].AddData(RollRate, time);
        _interpolators[5].AddData(YawRate, time);
        _interpolators[6].AddData(AccSway, time);
        _interpolators[7].AddData(AccSurge, time);
        _interpolators[8].AddData(AccHeave, time);
        RaiseDataReceived();
    }

    public override GameSettings NewDefaultGameSettings()
    {
        return new Limits2Settings();
    }

    public override void Tick()
    {
        var time = _stopwatch.ElapsedMilliseconds - 30.0;
        Pitch2 = _interpolators[0].Tick(time);
        Roll2 = _interpolators[1].Tick(time);
        Yaw2 = _interpolators[2].Tick(time);
        PitchRate2 = _interpolators[3].Tick(time);
        RollRate2 = _interpolators[4].Tick(time);
        YawRate2 = _interpolators[5].Tick(time);
        AccSway2 = _interpolators[6].Tick(time);
        AccSurge2 = _interpolators[7].Tick(time);
        AccHeave2 = _interpolators[8].Tick(time);
        RaiseSendData();
    }

    public override void Dispose()
    {
        _cancellation?.Cancel();
    }
}
