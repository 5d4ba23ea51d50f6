using System.Net.Sockets;
using JalraVo.Services;
using VortexServer;

namespace JalraVo.Tests;

// One stand-in game server per test run on loopback; the launcher's setting is pointed at it
// before any launcher type reads LauncherConfig.
internal static class StandIn
{
    /// <summary>
    /// ExecutionAndPublication runs StartServer once even when parallel tests race; a failure is
    /// cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<StubServer> Lazy = new(StartServer, LazyThreadSafetyMode.ExecutionAndPublication);

    public static StubServer Server => Lazy.Value;

    public static string HttpRoot => Server.HttpRoot;

    private static StubServer StartServer()
    {
        var root = Path.Combine(Path.GetTempPath(), "vortex-standin-" + Guid.NewGuid().ToString("N"));
        // The API port is fixed at 5348: when another run on this machine holds 127.0.0.1, take another loopback address.
        for (int last = 1; ; last++)
        {
            string host = "127.0.0." + last;
            try
            {
                var server = StubServer.Start(host, LauncherConfig.ApiPort, 0, root);
                // Set only after Start succeeds, so the variables name the address actually bound.
                Environment.SetEnvironmentVariable("VORTEX_HOST", host);
                Environment.SetEnvironmentVariable("VORTEX_HTTP_BASE", $"http://{host}:{server.HttpPort}");
                AppDomain.CurrentDomain.ProcessExit += (_, _) =>
                {
                    server.Dispose();
                    // Cleanup at exit is best effort; a directory that can't be deleted is left
                    // behind.
                    try { Directory.Delete(root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                };
                return server;
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AddressAlreadyInUse && last < 50)
            {
                // Taken by another run: the loop tries the next loopback address.
            }
        }
    }
}
