// Stand-in for the Vortex game server: the launcher's TCP API (port 5348) and its HTTP file
// server, answering from state kept in memory. Not a rebuild of the real server. Loopback only.
// dotnet run --project stubs/VortexServer -- [--http-port 8080] [--root <folder>]
using VortexServer;

int httpPort = 8080;
string root = Path.Combine(Environment.CurrentDirectory, "vortex-stand-in-files");
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--http-port": httpPort = int.Parse(args[i + 1]); break;
        case "--root": root = args[i + 1]; break;
        default: Console.Error.WriteLine("Неизвестный параметр: " + args[i]); return 2;
    }
}

using var server = StubServer.Start("127.0.0.1", 5348, httpPort, root);
Console.WriteLine($"API:  127.0.0.1:5348");
Console.WriteLine($"HTTP: http://127.0.0.1:{server.HttpPort}/  (папка {server.HttpRoot})");
Console.WriteLine($"Администратор: {GameState.AdminLogin} / {GameState.AdminPassword}");
Console.WriteLine($"Игрок:         {GameState.PlayerLogin} / {GameState.PlayerPassword}");
Console.WriteLine($"Ключ приглашения: {GameState.InviteKey}");
Console.WriteLine($"Пин-код: {GameState.SeedPin}");
Console.WriteLine($"Для лаунчера: VORTEX_HOST=127.0.0.1 VORTEX_HTTP_BASE=http://127.0.0.1:{server.HttpPort}");
Console.WriteLine("Ctrl+C — остановить.");

var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
return 0;
