/*
 * Test helpers: each test gets its own per-user application data folder (XDG_CONFIG_HOME), so
 * licences, config and logs never touch the real ones; tests run one at a time.
 */
using System.Net;
using System.Net.Sockets;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TicketPrinterAgent.Tests;

internal static class TestEnvironment
{
    public static string UseFreshAppData()
    {
        var dir = Path.Combine(Path.GetTempPath(), "tpa-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        return dir;
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
