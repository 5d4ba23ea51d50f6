using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace VortexServer;

/// <summary>
/// The stand-in server: one JSON line in, one JSON line out on the API port, and a small HTTP
/// file server whose manifest.json files are computed from the folders they describe.
/// </summary>
public sealed class StubServer : IDisposable
{
    private readonly TcpListener _api;
    private readonly TcpListener _http;
    private readonly TcpListener _game;
    private readonly GameState _state;
    private readonly CancellationTokenSource _stop = new();

    private StubServer(IPAddress address, int apiPort, int httpPort, string httpRoot)
    {
        HttpRoot = Path.GetFullPath(httpRoot);
        foreach (var folder in new[] { "client", "gamelauncher", "assets" })
        {
            Directory.CreateDirectory(Path.Combine(HttpRoot, folder));
        }

        _http = new TcpListener(address, httpPort);
        _api = new TcpListener(address, apiPort);
        // The game server's port (start_info, network diagnostics): a plain stand-in that only accepts connections.
        _game = new TcpListener(address, GamePort);
        _http.Start();
        try
        {
            _api.Start();
            _game.Start();
        }
        catch
        {
            _http.Stop();
            _api.Stop();
            throw;
        }

        HttpPort = ((IPEndPoint)_http.LocalEndpoint).Port;
        string host = address.AddressFamily == AddressFamily.InterNetworkV6 ? $"[{address}]" : address.ToString();
        _state = new GameState(host, $"http://{host}:{HttpPort}/", HttpRoot);
        _ = AcceptLoopAsync(_api, ServeApiAsync);
        _ = AcceptLoopAsync(_http, ServeHttpAsync);
        _ = AcceptLoopAsync(_game, _ => Task.CompletedTask);
    }

    public const int GamePort = 5222;

    public int HttpPort { get; }

    public string HttpRoot { get; }

    /// <summary>Binds only loopback hosts; httpPort 0 picks a free port.</summary>
    public static StubServer Start(string host, int apiPort, int httpPort, string httpRoot)
    {
        IPAddress address = host == "localhost" ? IPAddress.Loopback
            : IPAddress.TryParse(host, out var parsed) && IPAddress.IsLoopback(parsed) ? parsed
            : throw new ArgumentException($"Стенд слушает только loopback-адреса, а не «{host}».", nameof(host));
        return new StubServer(address, apiPort, httpPort, httpRoot);
    }

    /// <summary>Billing: marks a payment paid, as the payment service would after the user pays.</summary>
    public void MarkPaymentPaid(string paymentId) => _state.MarkPaymentPaid(paymentId);

    /// <summary>The bot: takes a link code ("telegram" or "discord") as if that user sent it, and links the account.</summary>
    public void TakeLinkCode(string provider, string code, string username) => _state.TakeLinkCode(provider, code, username);

    /// <summary>The last code "sent through Telegram" to that account (2FA, reset, link).</summary>
    public string? LastCode(string login) => _state.LastCode(login);

    public void Dispose()
    {
        _stop.Cancel();
        _api.Stop();
        _http.Stop();
        _game.Stop();
    }

    private async Task AcceptLoopAsync(TcpListener listener, Func<TcpClient, Task> serve)
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
                return;
            }
            catch (SocketException)
            {
                continue;
            }

            _ = Task.Run(async () =>
            {
                using (client)
                {
                    try
                    {
                        await serve(client);
                    }
                    catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or OperationCanceledException)
                    {
                        // The other side went away.
                    }
                }
            });
        }
    }

    private async Task ServeApiAsync(TcpClient client)
    {
        await using var stream = client.GetStream();
        using var reader = new StreamReader(stream, new UTF8Encoding(false), leaveOpen: true);
        while (await reader.ReadLineAsync(_stop.Token) is { } line)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            string answer = _state.Handle(line).ToJsonString() + "\n";
            await stream.WriteAsync(Encoding.UTF8.GetBytes(answer), _stop.Token);
        }
    }

    private async Task ServeHttpAsync(TcpClient client)
    {
        await using var stream = client.GetStream();
        var head = new StringBuilder();
        var buffer = new byte[1];
        while (head.Length < 4 || head[^1] != '\n' || head[^2] != '\r' || head[^3] != '\n' || head[^4] != '\r')
        {
            if (head.Length > 16_384 || await stream.ReadAsync(buffer, _stop.Token) == 0) return;
            head.Append((char)buffer[0]);
        }

        string[] lines = head.ToString().Split("\r\n");
        string[] request = lines[0].Split(' ');
        if (request.Length < 2 || request[0] != "GET")
        {
            await RespondAsync(stream, 405, "Method Not Allowed", "text/plain; charset=utf-8", "Только GET.");
            return;
        }

        string path = Uri.UnescapeDataString(request[1].Split('?')[0]).TrimStart('/');
        string? range = lines.Skip(1)
            .Where(l => l.StartsWith("Range:", StringComparison.OrdinalIgnoreCase))
            .Select(l => l[6..].Trim())
            .FirstOrDefault();

        if (path.StartsWith("pay/", StringComparison.Ordinal))
        {
            await RespondAsync(stream, 200, "OK", "text/plain; charset=utf-8", "Стенд Vortex: платёж ждёт отметки об оплате (StubServer.MarkPaymentPaid).");
            return;
        }

        if (path == "manifest.json" || path.EndsWith("/manifest.json", StringComparison.Ordinal))
        {
            string? folder = SafePath(path[..^"manifest.json".Length]);
            if (folder != null && Directory.Exists(folder))
            {
                await RespondAsync(stream, 200, "OK", "application/json", Manifest(folder).ToJsonString());
                return;
            }
        }

        string? file = SafePath(path);
        if (file == null || !File.Exists(file))
        {
            await RespondAsync(stream, 404, "Not Found", "text/plain; charset=utf-8", "Файл не найден.");
            return;
        }

        await using var content = File.OpenRead(file);
        long length = content.Length;
        // Resumed downloads send "Range: bytes=N-"; a range past the end gets the whole file.
        if (range != null && range.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase) && range.EndsWith('-')
            && long.TryParse(range[6..^1], out long from) && from >= 0 && from < length)
        {
            await WriteHeadAsync(stream, 206, "Partial Content", length - from, $"Content-Range: bytes {from}-{length - 1}/{length}\r\n");
            content.Seek(from, SeekOrigin.Begin);
        }
        else
        {
            await WriteHeadAsync(stream, 200, "OK", length, "");
        }

        await content.CopyToAsync(stream, _stop.Token);
    }

    /// <summary>The full path under the root, or null when the path would leave it.</summary>
    private string? SafePath(string relative)
    {
        string full = Path.GetFullPath(Path.Combine(HttpRoot, relative.Replace('\\', '/')));
        string rootWithSlash = HttpRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return full.StartsWith(rootWithSlash, StringComparison.Ordinal) || full.TrimEnd(Path.DirectorySeparatorChar) == HttpRoot.TrimEnd(Path.DirectorySeparatorChar)
            ? full
            : null;
    }

    private static JsonObject Manifest(string folder)
    {
        string versionFile = Path.Combine(folder, "version.txt");
        string version = File.Exists(versionFile) ? File.ReadAllText(versionFile).Trim() : "";
        var files = new JsonArray();
        foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            string relative = Path.GetRelativePath(folder, file).Replace(Path.DirectorySeparatorChar, '/');
            if (relative is "manifest.json" or "version.txt") continue;
            using var content = File.OpenRead(file);
            files.Add(new JsonObject
            {
                ["path"] = relative,
                ["size"] = content.Length,
                ["sha256"] = Convert.ToHexString(SHA256.HashData(content)),
            });
        }

        return new JsonObject
        {
            ["version"] = version.Length > 0 ? version : "1.0.0",
            ["entryPoint"] = "Bin64Release/Game.exe",
            ["files"] = files,
        };
    }

    private async Task RespondAsync(NetworkStream stream, int code, string reason, string type, string text)
    {
        byte[] body = Encoding.UTF8.GetBytes(text);
        await WriteHeadAsync(stream, code, reason, body.Length, $"Content-Type: {type}\r\n");
        await stream.WriteAsync(body, _stop.Token);
    }

    private async Task WriteHeadAsync(NetworkStream stream, int code, string reason, long length, string headers)
    {
        string head = $"HTTP/1.1 {code} {reason}\r\nContent-Length: {length}\r\nAccept-Ranges: bytes\r\n{headers}Connection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head), _stop.Token);
    }
}
