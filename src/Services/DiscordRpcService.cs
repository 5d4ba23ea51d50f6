/*
 * Publishes the launcher's status to Discord rich presence through the local IPC named pipe.
 * UpdateProfile, SetInGame and Refresh build the text and start SetStateAsync without awaiting it.
 * SetStateAsync lets one exchange run at a time, connects and handshakes on demand through
 * EnsureConnectedAsync, then sends a SET_ACTIVITY frame and reads one reply. Each frame is an
 * 8-byte header, holding the little-endian opcode and then the length, followed by UTF-8 JSON. Any
 * failure drops the pipe, so the next call reconnects from scratch.
 */
using System;
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace JalraVo.Services;

/// <summary>
/// Минимальный клиент Discord IPC для Windows: подключение к discord-ipc-0..9 через named pipe.
/// </summary>
public sealed class DiscordRpcService : IDisposable
{
    private const string DefaultClientId = "YOUR_DISCORD_CLIENT_ID";
    private readonly string _clientId;
    /// <summary>
    /// One slot, because Refresh can start overlapping calls that would otherwise interleave frames
    /// on the same pipe.
    /// </summary>
    private readonly SemaphoreSlim _sync = new(1, 1);
    /// <summary>
    /// Captured once at construction, so every update sends the same start time and elapsed time
    /// runs from service creation.
    /// </summary>
    private readonly long _sessionStartUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    private NamedPipeClientStream? _pipe;
    /// <summary>
    /// Set only after a READY reply and cleared by ClosePipe.
    /// </summary>
    private bool _handshakeDone;
    private bool _disposed;
    private bool _inGame;
    private string _lastNick = "Боец";
    private int _lastRank = 1;

    public DiscordRpcService(string? clientId = null)
    {
        _clientId = string.IsNullOrWhiteSpace(clientId) ? DefaultClientId : clientId.Trim();
    }

    public void UpdateProfile(string nick, int rank)
    {
        // A blank nick or the literal "Не указано" keeps the previous nick.
        if (!string.IsNullOrWhiteSpace(nick) && nick != "Не указано") _lastNick = nick.Trim();
        // Zero or negative ranks are ignored, keeping the previous rank, which starts at 1.
        if (rank > 0) _lastRank = rank;
        Refresh();
    }

    public void SetInGame(bool inGame)
    {
        _inGame = inGame;
        Refresh();
    }

    public void Refresh()
    {
        var details = _inGame ? "В бою · Warface Vortex" : "В лаунчере Vortex";
        var state = $"{_lastNick} · Ранг {_lastRank}";
        // The task is discarded, so callers never wait on the pipe, and the semaphore decides the
        // order of rapid calls.
        _ = SetStateAsync(details, state);
    }

    public async Task SetStateAsync(string details, string state)
    {
        // Calls after Dispose do nothing.
        if (_disposed) return;
        await _sync.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!await EnsureConnectedAsync().ConfigureAwait(false)) return;
            var payload = new
            {
                cmd = "SET_ACTIVITY",
                args = new
                {
                    pid = Environment.ProcessId,
                    activity = new
                    {
                        details,
                        state,
                        timestamps = new { start = _sessionStartUnix },
                        assets = new
                        {
                            large_image = LauncherConfig.HttpBaseUrl + "assets/vortex-logo.png",
                            large_text = "Warface Vortex"
                        },
                        buttons = new object[]
                        {
                            new { label = "Сайт проекта", url = "https://project-site.example" },
                            new { label = "Discord-сервер", url = "https://discord.gg/your-invite" }
                        }
                    }
                },
                nonce = Guid.NewGuid().ToString("N")
            };
            await WriteFrameAsync(1, JsonSerializer.Serialize(payload)).ConfigureAwait(false);
            // The reply is read only to drain it from the pipe before the next exchange, and its
            // content is ignored.
            _ = await TryReadFrameAsync().ConfigureAwait(false);
        }
        catch
        {
            // Timeouts and broken pipes end up here, and the connection and handshake flag are
            // reset.
            ClosePipe();
        }
        finally
        {
            try { _sync.Release(); } catch { }
        }
    }

    private async Task<bool> EnsureConnectedAsync()
    {
        // An existing connection is reused only if its handshake has finished.
        if (_pipe?.IsConnected == true && _handshakeDone) return true;
        ClosePipe();
        // Tries discord-ipc-0 to discord-ipc-9 in order, and the first pipe that answers READY is
        // kept.
        for (var index = 0; index <= 9; index++)
        {
            NamedPipeClientStream? candidate = null;
            try
            {
                candidate = new NamedPipeClientStream(".", $"discord-ipc-{index}", PipeDirection.InOut, PipeOptions.Asynchronous);
                // Allows 250 ms per pipe, so ten misses cost about 2.5 s of connect waits.
                await candidate.ConnectAsync(250).ConfigureAwait(false);
                // Assigned before the handshake because WriteFrameAsync and TryReadFrameAsync work
                // only on _pipe.
                _pipe = candidate;
                var handshake = JsonSerializer.Serialize(new { v = 1, client_id = _clientId });
                await WriteFrameAsync(0, handshake).ConfigureAwait(false);
                var response = await TryReadFrameAsync().ConfigureAwait(false);
                using var reply = response != null ? JsonDocument.Parse(response) : null;
                if (reply != null && reply.RootElement.TryGetProperty("evt", out var evt) && evt.GetString() == "READY")
                {
                    _handshakeDone = true;
                    return true;
                }
                // A missing or non-READY reply closes this pipe and moves on to the next index.
                ClosePipe();
            }
            catch
            {
                try { candidate?.Dispose(); } catch { }
            }
        }
        return false;
    }

    private async Task WriteFrameAsync(int opcode, string json)
    {
        if (_pipe == null) return;
        var data = Encoding.UTF8.GetBytes(json);
        // For example, opcode 1 with 20 JSON bytes gives a 28-byte frame: bytes 0-3 hold 1, bytes
        // 4-7 hold 20, and the payload starts at byte 8.
        var frame = new byte[8 + data.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(0, 4), opcode);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4, 4), data.Length);
        Buffer.BlockCopy(data, 0, frame, 8, data.Length);
        // The 800 ms budget covers write and flush together, and cancellation throws to the
        // caller's catch.
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(800));
        await _pipe.WriteAsync(frame, cts.Token).ConfigureAwait(false);
        await _pipe.FlushAsync(cts.Token).ConfigureAwait(false);
    }

    private async Task<string?> TryReadFrameAsync()
    {
        if (_pipe == null) return null;
        // A single 800 ms budget covers both the header and the body.
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(800));
        var header = new byte[8];
        var read = 0;
        // ReadAsync can return partial data, so the read loops, and a zero count means the pipe
        // closed.
        while (read < 8)
        {
            var count = await _pipe.ReadAsync(header.AsMemory(read, 8 - read), cts.Token).ConfigureAwait(false);
            if (count <= 0) return null;
            read += count;
        }
        // The opcode in bytes 0-3 is not checked.
        var len = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4, 4));
        // Lengths outside 1 to 65536 return null before any allocation.
        if (len <= 0 || len > 65536) return null;
        var buf = new byte[len];
        var got = 0;
        while (got < len)
        {
            var count = await _pipe.ReadAsync(buf.AsMemory(got, len - got), cts.Token).ConfigureAwait(false);
            if (count <= 0) return null;
            got += count;
        }
        return Encoding.UTF8.GetString(buf);
    }

    private void ClosePipe()
    {
        // Reset so that EnsureConnectedAsync repeats the handshake on the next connection.
        _handshakeDone = false;
        var p = _pipe;
        _pipe = null;
        try { p?.Dispose(); } catch { }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set before cleanup so that new SetStateAsync calls return early.
        _disposed = true;
        ClosePipe();
        try { _sync.Dispose(); } catch { }
    }
}
