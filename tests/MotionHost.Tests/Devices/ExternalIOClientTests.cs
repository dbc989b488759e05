/*
 * Tests the external IO client against an in-process Modbus TCP box on a loopback port, and tests
 * the signal script reader on its own. The box accepts connections in the background and splits
 * each byte stream into frames by the MBAP length field. It records every frame, echoes register
 * writes and answers the read of register 49. Tests push input reports or raw bytes to the client
 * through Send, and cut the link with Drop. Each client test points the shared default client at a
 * fresh box, waits until it has connected and set the box up, and disables the client in finally.
 */
using System.Net;
using System.Net.Sockets;
using MotionHost.Devices.ExternalIODevice;
using MotionHost.Tests.Emulator;
using static MotionHost.Tests.TestEnvironment;

namespace MotionHost.Tests.Devices;

/// <summary>
/// The external IO box as the client speaks to it (Modbus TCP, unit 1) on a loopback port: it echoes
/// register writes, answers the read of register 49 with its value, and reports its inputs when told.
/// </summary>
internal sealed class IOBox : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS pick a free loopback port; Port reads it back once the listener has
    /// started.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    /// <summary>
    /// Every complete frame the box has taken, in arrival order. It has its own lock because the
    /// serve task adds frames while tests read them.
    /// </summary>
    private readonly List<byte[]> _received = [];
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// The most recently accepted socket. Send and Drop act only on it, so after a reconnect an
    /// older socket is no longer reachable from here.
    /// </summary>
    private Socket? _peer;
    /// <summary>
    /// Counts accepted connections; after one Drop and a reconnect it is 2.
    /// </summary>
    private int _connections;

    public IOBox()
    {
        _listener.Start();
        // Accepting runs on the thread pool so the constructor returns at once; the listener must
        // already be started for AcceptSocketAsync to work.
        _ = Task.Run(AcceptAsync);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    /// <summary>
    /// A volatile read, because the accept task increments the count on another thread.
    /// </summary>
    public int Connections => Volatile.Read(ref _connections);

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while frames keep arriving.
    /// </summary>
    public byte[][] Received { get { lock (_received) return [.. _received]; } }

    /// <summary>The register writes (function 06) received so far: (register, value).</summary>
    public (int Register, int Value)[] Writes => [.. Received.Where(f => f[7] == 0x06).Select(f => ((f[8] << 8) | f[9], (f[10] << 8) | f[11]))];

    /// <summary>
    /// The MBAP header carries transaction 1, protocol 0 and length 5 (unit, function, byte count
    /// and two data bytes), followed by function 04 with a two-byte value whose low byte holds the
    /// input bits. For example, 0b0101 gives a last byte of 5.
    /// </summary>
    public static byte[] InputReport(int inputs, byte unit = 1) => [0x00, 0x01, 0x00, 0x00, 0x00, 0x05, unit, 0x04, 0x02, 0x00, (byte)inputs];

    /// <summary>
    /// Does nothing when no peer is connected, or after Drop.
    /// </summary>
    public void Send(byte[] bytes) => _peer?.Send(bytes);

    /// <summary>The box ends the connection, as when it restarts.</summary>
    public void Drop()
    {
        // Exchange takes the socket out before closing it, so a Drop racing with Dispose closes it
        // only once.
        var peer = Interlocked.Exchange(ref _peer, null);
        // Shutdown gives the client an orderly close on both directions before the handle is
        // released.
        peer?.Shutdown(SocketShutdown.Both);
        peer?.Dispose();
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            Socket peer;
            // Cancelling _stop or stopping the listener makes the accept throw, which ends the
            // loop.
            try { peer = await _listener.AcceptSocketAsync(_stop.Token); }
            catch (Exception) { return; }
            // Disables Nagle, so each echo or answer is sent at once instead of being held back to
            // coalesce.
            peer.NoDelay = true;
            _peer = peer;
            Interlocked.Increment(ref _connections);
            // Each connection is served on its own task, so accepting goes on and a reconnecting
            // client is taken.
            _ = Task.Run(() => ServeAsync(peer));
        }
    }

    private async Task ServeAsync(Socket peer)
    {
        var buffer = new List<byte>();
        var chunk = new byte[256];
        try
        {
            while (true)
            {
                // Frames may arrive split or joined, so received bytes go into a buffer before any
                // frame is cut out.
                var n = await peer.ReceiveAsync(chunk, SocketFlags.None, _stop.Token);
                // Zero bytes means the client closed its side.
                if (n == 0) return;
                buffer.AddRange(chunk.Take(n));
                // A frame is complete once the 6-byte header is in and the buffer also holds the
                // number of bytes the length field names. For example, length 6 needs 12 bytes.
                // The inner loop takes every complete frame the buffer holds.
                while (buffer.Count >= 6 && buffer.Count >= 6 + ((buffer[4] << 8) | buffer[5]))
                {
                    var frame = buffer.Take(6 + ((buffer[4] << 8) | buffer[5])).ToArray();
                    // Removing the taken bytes leaves any following partial frame at the start of
                    // the buffer.
                    buffer.RemoveRange(0, frame.Length);
                    lock (_received) _received.Add(frame);
                    // A write (06) is answered by echoing it. A read (03) whose start address has
                    // low byte 0x31 gets a one-register answer of value 1. Every other frame gets
                    // no answer.
                    if (frame[7] == 0x06)
                        peer.Send(frame);
                    else if (frame[7] == 0x03 && frame[9] == 0x31)
                        peer.Send([0x00, 0x01, 0x00, 0x00, 0x00, 0x05, 0x01, 0x03, 0x02, 0x00, 0x01]);
                }
            }
        }
        catch (Exception)
        {
            // The connection ended.
        }
    }

    public void Dispose()
    {
        // Cancels first so the accept and receive loops end, then closes the peer and the
        // listener.
        _stop.Cancel();
        Drop();
        _listener.Stop();
    }
}

/// <summary>
/// The program's one IO client, <see cref="ExternalIOClient.Default"/>, pointed at the loopback box
/// (its own default is 192.168.1.8). The script player tests use it too, hence the collection.
/// </summary>
[Collection(nameof(EmulatorCollection))]
public class ExternalIOClientTests
{
    /// <summary>
    /// Reuses the process-wide default client; setting host and port before IsEnable makes it
    /// connect to this box. The wait covers both the connection and the setup, so each test starts
    /// with the box reporting on change.
    /// </summary>
    private static async Task<ExternalIOClient> ConnectAsync(IOBox box)
    {
        var client = ExternalIOClient.Default;
        client.ServerHost = "127.0.0.1";
        client.ServerPort = box.Port;
        client.IsEnable = true;
        await WaitUntil(() => box.Connections > 0 && client.AutoReportOnChange, what: "the box set up to report its inputs");
        return client;
    }

    [Fact]
    public async Task TheClientSetsUpTheBoxReadsItsInputsAndSwitchesItsOutputs()
    {
        using var box = new IOBox();
        var client = await ConnectAsync(box);
        try
        {
            Assert.True(client.IsConnected);
            // On connecting the client writes register 49 = 1 (report inputs on change), then reads it back.
            Assert.Equal((0x31, 1), box.Writes.First());
            // The read-back of register 49 is the function 03 frame whose start address has low
            // byte 0x31.
            Assert.Contains(box.Received, f => f[7] == 0x03 && f[9] == 0x31);

            // 0b0101 sets bits 0 and 2, which the client shows as X1 and X3.
            box.Send(IOBox.InputReport(0b0101));
            await WaitUntil(() => client.X1 && client.X3, what: "inputs X1 and X3");
            Assert.False(client.X2 || client.X4);

            // Index 1 writes register 1, and the client's Y2 turns on once the echo comes back.
            client.SwitchY(1, true);
            await WaitUntil(() => client.Y2, what: "the echo of Y2 on");
            client.SwitchY(3, true);
            client.SwitchY(1, false);
            await WaitUntil(() => client.Y4 && !client.Y2, what: "the echoes of Y4 on, Y2 off");
            // Skip(1) drops the setup write of register 49; the rest are the switch writes in the
            // order they were sent.
            Assert.Equal(new[] { (1, 1), (3, 1), (1, 0) }, box.Writes.Skip(1).Select(w => (w.Register, w.Value)));
            client.SwitchY(3, false);
            await WaitUntil(() => !client.Y4, what: "Y4 off again");
        }
        finally
        {
            // Disabling the client in finally leaves the shared client idle for the next test in
            // the collection.
            client.IsEnable = false;
        }
    }

    [Fact]
    public async Task WhenTheBoxDropsTheLinkTheClientReconnectsAndSetsItUpAgain()
    {
        using var box = new IOBox();
        var client = await ConnectAsync(box);
        try
        {
            // Drop closes only the current socket; the box keeps listening, so the client can
            // reconnect.
            box.Drop();
            // The client clears AutoReportOnChange with the link, so the next wait can only pass
            // after a fresh setup.
            await WaitUntil(() => !client.IsConnected && !client.AutoReportOnChange, what: "the link to drop");

            await WaitUntil(() => client.AutoReportOnChange, what: "the box set up again");
            Assert.True(client.IsConnected);
            Assert.Equal(2, box.Connections);
            // One setup write per connection: two connections give two writes of 49 = 1.
            Assert.Equal(2, box.Writes.Count(w => w == (0x31, 1)));
        }
        finally
        {
            client.IsEnable = false;
        }
    }

    [Fact]
    public async Task FramesSplitOrJoinedOnTheStreamAreEachTakenAndForeignFramesAreDropped()
    {
        using var box = new IOBox();
        var client = await ConnectAsync(box);
        try
        {
            // Another unit's report, then a write echo and our report joined in one segment.
            byte[] echoY3 = [0x00, 0x01, 0x00, 0x00, 0x00, 0x06, 0x01, 0x06, 0x00, 0x02, 0x00, 0x01];
            // The unit-2 report must be ignored, so X4 (bit 3) stays off. The echo of register 2 =
            // 1 turns Y3 on, and the unit-1 report of 0b0010 turns X2 on.
            box.Send([.. IOBox.InputReport(0b1000, unit: 2), .. echoY3, .. IOBox.InputReport(0b0010)]);
            await WaitUntil(() => client.Y3 && client.X2, what: "the joined frames");
            Assert.False(client.X4);

            // One report in two pieces.
            var report = IOBox.InputReport(0b0001);
            // Four bytes are fewer than the 6-byte header, so the client cannot yet have a frame.
            box.Send(report[..4]);
            // The delay gives the partial bytes time to reach the client; X2 from the earlier
            // report must still hold.
            await Task.Delay(50);
            Assert.True(client.X2);
            box.Send(report[4..]);
            // With the rest in, the report of 0b0001 replaces the earlier state: X1 on and X2 off.
            await WaitUntil(() => client.X1 && !client.X2, what: "the report from two pieces");
        }
        finally
        {
            client.IsEnable = false;
        }
    }
}

public class SignalScriptReaderTests
{
    [Fact]
    public void ASignalScriptGivesTimedSwitchingsInTenMillisecondUnits()
    {
        var reader = new SignalScriptReader();
        // Comment and blank lines are skipped, and spaces around fields are allowed. Times are
        // counted in 10 ms units, so 0.500 s is 50 and 1.255 s is 125, with the part below 10 ms
        // cut off.
        reader.ReadSignalScriptText("// time, output, on\r\n00:00:00.500,0,1\r\n\r\n00:00:01.255, 3 ,0\n");

        Assert.Equal(string.Empty, reader.SignalScriptFileErrorMessage);
        Assert.Equal(new[] { (50, (byte)0, true), (125, (byte)3, false) }, reader.SignalList!.Select(s => (s.Time, s.SignalIndex, s.OnOrClose)));
    }

    [Fact]
    public void AnUnreadableLineLeavesNoListAndNamesTheLine()
    {
        var reader = new SignalScriptReader();
        // Each case pairs a text with the part the message must end with: a time that does not
        // parse, output 4, state 2, and a line short of a field, where the whole line is named.
        foreach (var (text, bad) in new[]
                 {
                     ("00:00:00.5,0,1\nsoon,0,1", "soon"),
                     ("00:00:00.5,4,1", "4"),
                     ("00:00:00.5,0,2", "2"),
                     ("00:00:00.5,0", "00:00:00.5,0"),
                 })
        {
            reader.ReadSignalScriptText(text);
            Assert.Null(reader.SignalList);
            Assert.EndsWith(bad, reader.SignalScriptFileErrorMessage);
            // The newline count equals the zero-based index of the last line, where each case's
            // bad line sits, so the message numbers lines from 0.
            Assert.Contains($"at line {text.Count(c => c == '\n')}:", reader.SignalScriptFileErrorMessage);
        }
    }
}
