using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using MotionHost.Core;
using MotionHost.Modules.GameData.ViewModels;
using Prism.Ioc;
using static MotionHost.Tests.ViewModels.ViewModelsHost;

namespace MotionHost.Tests.GameData;

/// <summary>
/// The game-data module as the shell loads it: the view models' container (platform slots filled
/// as the program's start fills them) with GameDataModule registered and initialised into it.
/// </summary>
internal static class GameDataHost
{
    public static ContainerExtension CreateContainer(MotionBase motionBase)
    {
        var container = MotionHost.Tests.ViewModels.ViewModelsHost.CreateContainer(motionBase);
        var module = new GameDataModule();
        module.RegisterTypes(container);
        module.OnInitialized(container);
        return container;
    }

    /// <summary>
    /// The sources are the program's shared instances: a test leaves none connected or selected,
    /// so the next screen finds them as the program starts them.
    /// </summary>
    public static void Leave(GameDataViewModel viewModel)
    {
        viewModel.IsRecording = false;
        viewModel.IsManuallySetGameData = false;
        viewModel.Stop();
        viewModel.TryConnectToGame = false;
        viewModel.SelectedGameSource = null;
        CloseAllMessageBoxes();
    }

    /// <summary>
    /// A program named as a game's process, as the game's own executable would be: a copy of sleep.
    /// </summary>
    public static Process StartProcessNamed(string name)
    {
        var dir = Directory.CreateTempSubdirectory("game-").FullName;
        var path = Path.Combine(dir, name);
        File.Copy("/bin/sleep", path);
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        return Process.Start(path, "60");
    }

    /// <summary>One datagram to a game source's loopback port, as the game sends it.</summary>
    public static void SendDatagram(int port, byte[] frame)
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        udp.Send(frame, new IPEndPoint(IPAddress.Loopback, port));
    }
}

/// <summary>
/// NoLimits 2's telemetry server on a loopback port: answers each request with the next telemetry
/// frame of the ride it plays (big-endian, framed as Limits2PoseCalculator reads it), or with what
/// the test queues instead; it can fall silent or drop the link.
/// </summary>
internal sealed class NoLimits2Peer : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    private TcpClient? _client;
    private int _frame;

    public NoLimits2Peer()
    {
        _listener.Start();
        _ = ServeAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>Every request as received, whole.</summary>
    public ConcurrentQueue<byte[]> Requests { get; } = new();

    /// <summary>Replies to send instead of the next frames, in order.</summary>
    public ConcurrentQueue<byte[]> Queued { get; } = new();

    public volatile bool Silent;

    /// <summary>How far the frame number moves per reply; 0 while the game renders no new frame.</summary>
    public volatile int FrameStep = 1;

    /// <summary>The ride's pose: a pitch in degrees and the g-force on the seat (x, y, z).</summary>
    public volatile float PitchDegrees;
    public (float X, float Y, float Z) GForce = (0, 1, 0);

    public int Connections;

    public void DropLink() => _client?.Close();

    private async Task ServeAsync()
    {
        try
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync(_stop.Token);
                _client = client;
                Interlocked.Increment(ref Connections);
                _ = AnswerAsync(client);
            }
        }
        catch (Exception)
        {
            // Stopped.
        }
    }

    private async Task AnswerAsync(TcpClient client)
    {
        try
        {
            var stream = client.GetStream();
            var request = new byte[10];
            while (true)
            {
                await stream.ReadExactlyAsync(request, _stop.Token);
                Requests.Enqueue(request.ToArray());
                if (Silent) continue;
                var requestId = BinaryPrimitives.ReadUInt32BigEndian(request.AsSpan(3));
                var reply = Queued.TryDequeue(out var queued) ? queued : Telemetry(requestId, _frame += FrameStep);
                await stream.WriteAsync(reply, _stop.Token);
            }
        }
        catch (Exception)
        {
            client.Dispose();
        }
    }

    /// <summary>A message: header (start, ID, request ID, data size), data, end byte.</summary>
    public static byte[] Message(ushort id, uint requestId, byte[] data)
    {
        var message = new byte[9 + data.Length + 1];
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(1), id);
        BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(3), requestId);
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(7), (ushort)data.Length);
        data.CopyTo(message, 9);
        return message;
    }

    /// <summary>Telemetry (ID 6): 8 ints then 11 floats, the frame number second, the quaternion a pitch about x.</summary>
    public byte[] Telemetry(uint requestId, int frameNumber)
    {
        var data = new byte[76];
        BinaryPrimitives.WriteInt32BigEndian(data.AsSpan(4), frameNumber);
        var half = PitchDegrees * MathF.PI / 360f;
        float[] floats = [0, 0, 0, 0, MathF.Sin(half), 0, 0, MathF.Cos(half), GForce.X, GForce.Y, GForce.Z];
        for (var i = 0; i < floats.Length; i++)
            BinaryPrimitives.WriteSingleBigEndian(data.AsSpan(32 + i * 4), floats[i]);
        return Message(6, requestId, data);
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
        _client?.Dispose();
    }
}
