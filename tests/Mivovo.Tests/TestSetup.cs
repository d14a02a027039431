using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace Mivovo.Tests;

/// <summary>Gives the test run folders of its own and free loopback ports.</summary>
internal static class TestSetup
{
    /// <summary>
    /// One folder per test run.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "mivovo-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>AppFolders reads these on Linux: every file the program writes lands under Root.</summary>
    [ModuleInitializer]
    internal static void UseOwnFolders()
    {
        // A module initializer runs before any test, so AppFolders sees these variables from its
        // first read.
        foreach (var (variable, folder) in new[] { ("XDG_CONFIG_HOME", "roaming"), ("XDG_DATA_HOME", "local") })
        {
            // Only a folder that exists is handed out.
            Environment.SetEnvironmentVariable(variable, Directory.CreateDirectory(Path.Combine(Root, folder)).FullName);
        }
    }

    /// <summary>A free TCP port on 127.0.0.1 whose UDP port+1 is free too (voice rides there).</summary>
    public static int FreePortPair()
    {
        // Up to 20 failed tries are retried; after that the SocketException escapes.
        for (var attempt = 0; ; attempt++)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The TCP port is released so the caller can bind it.
            listener.Stop();
            try
            {
                // Binding UDP briefly checks that port + 1 is free.
                using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port + 1));
                return port;
            }
            catch (SocketException) when (attempt < 20)
            {
            }
        }
    }

    /// <summary>
    /// WaitAsync throws TimeoutException after the limit; the task itself keeps running.
    /// </summary>
    public static Task<T> Within<T>(this Task<T> task, int seconds = 10) => task.WaitAsync(TimeSpan.FromSeconds(seconds));
}
