using System.Diagnostics;
using System.IO;
using JalraVo.Models;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace JalraVo.Services;

/// <summary>
/// Следит за запущенной игрой: шлёт heartbeat серверу, выполняет его команды
/// (закрыть игру, снять скриншот) и закрывает игру при появлении известного чит-инструмента.
/// </summary>
public sealed class VortexGuardService : IDisposable
{
    /// <summary>
    /// A cheat process is looked for every 3 seconds. The heartbeat goes out at most once per 15
    /// seconds, and the first one goes out on the first pass.
    /// </summary>
    private static readonly TimeSpan ScanInterval = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(15);

    /// <summary>
    /// ProcessName has no ".exe" and is matched case-insensitively, so "CheatEngine" hits
    /// "cheatengine".
    /// </summary>
    private static readonly HashSet<string> CheatProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "cheatengine", "cheatengine-x86_64", "cheatengine-i386", "cheatengine-x86_64-sse4-avx2",
        "artmoney", "processhacker", "x64dbg", "x32dbg", "ollydbg", "ida", "ida64", "wpe pro", "speedhack"
    };

    private readonly LauncherApiClient _api;
    private readonly object _sync = new();
    private CancellationTokenSource? _cts;

    public VortexGuardService(LauncherApiClient api)
    {
        _api = api;
    }

    /// <summary>(тип нарушения, подробности) — вызывается из фонового потока.</summary>
    public event Action<string, string>? ViolationOccurred;

    public void Start(Process gameProcess, string token, string hwid)
    {
        // Any earlier watch is cancelled first, so one game is watched by at most one loop.
        Stop();
        var cts = new CancellationTokenSource();
        lock (_sync) _cts = cts;
        _ = Task.Run(() => WatchAsync(gameProcess, token, hwid, cts.Token));
    }

    public void Stop()
    {
        CancellationTokenSource? cts;
        // The source is swapped out under the lock, so concurrent Stop calls cancel and dispose it
        // only once.
        lock (_sync)
        {
            cts = _cts;
            _cts = null;
        }
        if (cts is null) return;
        cts.Cancel();
        cts.Dispose();
    }

    public void Dispose() => Stop();

    private async Task WatchAsync(Process game, string token, string hwid, CancellationToken ct)
    {
        var nextHeartbeat = DateTime.UtcNow;
        try
        {
            while (!ct.IsCancellationRequested && !HasExited(game))
            {
                var cheat = FindCheatProcess();
                if (cheat is not null)
                {
                    var details = $"Обнаружен запрещённый процесс: {cheat}";
                    // The game is killed before the screen is captured and before the report is
                    // awaited.
                    KillGame(game);
                    var shot = CaptureScreenshot();
                    // Игра уже закрыта, и Stop() может прийти раньше ответа: отчёт не отменяем.
                    try { await _api.GuardReportAsync(token, hwid, "cheat_process", details, shot); }
                    catch { /* отчёт не дошёл — игру всё равно закрыли */ }
                    // This is raised on the pool thread. Subscribers must marshal to the UI
                    // themselves.
                    ViolationOccurred?.Invoke("cheat_process", details);
                    return;
                }

                if (DateTime.UtcNow >= nextHeartbeat)
                {
                    // The next time is set before the call, so a slow or failing heartbeat is not
                    // repeated on every scan.
                    nextHeartbeat = DateTime.UtcNow + HeartbeatInterval;
                    if (await HeartbeatAsync(game, token, hwid, ct)) return;
                }

                // This throws on Stop(), which ends the loop through the filtered catch below.
                await Task.Delay(ScanInterval, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Stop(): наблюдение окончено.
        }
        catch
        {
            // Охрана не должна ронять лаунчер.
        }
    }

    /// <summary>Возвращает true, если сервер велел закрыть игру.</summary>
    private async Task<bool> HeartbeatAsync(Process game, string token, string hwid, CancellationToken ct)
    {
        ApiResponse response;
        try
        {
            // Once cancelled, the exception passes out to WatchAsync and ends the watch.
            response = await _api.GuardHeartbeatAsync(token, hwid, game.Id, ct);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return false; // сеть недоступна — продолжаем наблюдение
        }

        // "kill" and "close" are the same command in any letter case.
        if (string.Equals(response.Action, "kill", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(response.Action, "close", StringComparison.OrdinalIgnoreCase))
        {
            KillGame(game);
            var message = string.IsNullOrWhiteSpace(response.Message) ? "Игра закрыта по команде сервера." : response.Message;
            ViolationOccurred?.Invoke("server_kill", message);
            return true;
        }

        // If the capture fails, the request is skipped without telling the server.
        if (response.RequestScreenshot && CaptureScreenshot() is { } shot)
        {
            try { await _api.GuardScreenshotAsync(token, hwid, shot, response.ScreenshotReason ?? "admin_request", ct); }
            catch (Exception) when (!ct.IsCancellationRequested) { /* сеть недоступна — продолжаем */ }
        }
        return false;
    }

    private static string? FindCheatProcess()
    {
        string? found = null;
        // Every Process is disposed. The loop uses continue rather than break so the rest are
        // still disposed after a match.
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                if (found is not null) continue;
                try
                {
                    if (CheatProcessNames.Contains(process.ProcessName))
                        found = process.ProcessName;
                }
                catch
                {
                    // Процесс мог завершиться во время обхода.
                }
            }
        }
        return found;
    }

    private static bool HasExited(Process game)
    {
        // If HasExited throws, the game counts as ended and the watch stops.
        try { return game.HasExited; }
        catch { return true; }
    }

    private static void KillGame(Process game)
    {
        try
        {
            // Child processes started by the game are killed too.
            if (!game.HasExited) game.Kill(entireProcessTree: true);
        }
        catch
        {
            // Уже завершена или нет доступа.
        }
    }

    private static string? CaptureScreenshot()
    {
        try
        {
            // Only the primary screen is captured. With no screen, the result is null.
            var bounds = Forms.Screen.PrimaryScreen?.Bounds ?? Drawing.Rectangle.Empty;
            if (bounds.Width <= 0 || bounds.Height <= 0) return null;
            using var bitmap = new Drawing.Bitmap(bounds.Width, bounds.Height);
            using (var graphics = Drawing.Graphics.FromImage(bitmap))
                graphics.CopyFromScreen(bounds.Location, Drawing.Point.Empty, bounds.Size);
            using var stream = new MemoryStream();
            bitmap.Save(stream, Drawing.Imaging.ImageFormat.Jpeg);
            // The capture is sent as Base64 JPEG. Any failure above gives null.
            return Convert.ToBase64String(stream.ToArray());
        }
        catch
        {
            return null;
        }
    }
}
