/*
 * Points HOME, XDG_CONFIG_HOME and XDG_DOCUMENTS_DIR at a temp folder of this process before any
 * test runs. It also gives tests a polling wait and a free loopback UDP port.
 */
using System.Runtime.CompilerServices;

namespace MotionHost.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// Settings, parameter and log folders of the programs under test (AppData, Documents) go to a
    /// folder of this run, never to the user's own.
    /// </summary>
    [ModuleInitializer]
    internal static void Isolate()
    {
        // The process id gives each test run its own folder.
        var root = Path.Combine(Path.GetTempPath(), "motionhost-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("HOME", root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(root, ".config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", Directory.CreateDirectory(Path.Combine(root, "Documents")).FullName);
    }

    public static async Task WaitUntil(Func<bool> condition, int timeoutMs = 10_000, string? what = null)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        // The condition is checked before the deadline, so one that is already true returns at
        // once; otherwise it is polled every 20 ms until the deadline passes.
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Timed out waiting for " + (what ?? "condition"));
            await Task.Delay(20);
        }
    }

    public static int FreeUdpPort()
    {
        // Port 0 lets the OS pick a free port. The socket is closed on return, which leaves that
        // number for the caller to bind.
        using var udp = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
        return ((System.Net.IPEndPoint)udp.Client.LocalEndPoint!).Port;
    }
}
