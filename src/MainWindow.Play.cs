using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using JalraVo.Models;
using JalraVo.Services;

namespace JalraVo;

public partial class MainWindow
{
    /// <summary>
    /// VerifiedFiles is derived: the manifest file count minus broken files minus skipped files.
    /// </summary>
    private sealed record GameVerificationResult(int VerifiedFiles, int SkippedFiles, int RepairedFiles);

    private Process? _gameProcess;
    private bool _gameVerificationRefreshInFlight;
    private long _lastGameVerificationUtcTicks;
    private GameVerificationResult? _lastGameVerificationResult;

    private async void Play_Click(object sender, RoutedEventArgs e)
    {
        // Clicks are ignored while logged out, during a download, or while a launched game is
        // still running, so one click cannot start two games.
        if (_token is null || _gameDownloadCancellation is not null || _gameProcess is not null) return;
        SoundService.Instance.PlayClick();

        if (!_gameReady || _gameManifest is null)
        {
            try
            {
                // An existing pending list is reused. Only an empty one triggers a fresh state
                // check.
                if (_pendingGameFiles.Count == 0) await RefreshGameStateAsync(true);
                if (_pendingGameFiles.Count > 0) await DownloadGameAsync();
                if (_gameReady && _gameManifest is not null) SetLocalGameVersion(_gameManifest.Version);
            }
            catch (Exception ex)
            {
                DownloadStatusText.Foreground = new SolidColorBrush(Color.FromRgb(255, 86, 96));
                DownloadStatusText.Text = "Ошибка загрузки: " + ex.Message;
                PlayButton.Content = "ПОВТОРИТЬ";
            }
            // This returns even after a successful download, so the game starts only on the next
            // click.
            return;
        }

        // The button stays disabled until the game exits; finally re-enables it.
        PlayButton.IsEnabled = false;
        try
        {
            // The local copy keeps a non-null token for the bridge and guard even if logout clears
            // _token during an await.
            var token = _token;
            var info = await _api.GetStartGameInfoAsync(token, _hwid);
            if (!info.IsSuccess || string.IsNullOrWhiteSpace(info.StartInfo))
            {
                ShowNotification(info.Message ?? "Сервер отклонил запуск игры.", "ЗАПУСК ИГРЫ", "⚠");
                return;
            }

            var installDirectory = _gameInstaller.InstallDirectory;
            // Мост запоминает конец Game.log до запуска игры.
            _gameBridge.Start(installDirectory, token, _hwid, () => Dispatcher.InvokeAsync(async () =>
            {
                await LoadProfileAsync();
                await LoadWalletAsync();
            }));
            await _gameBridge.WriteInitialSnapshotAsync(installDirectory, token, _hwid);
            var executable = _gameInstaller.GetGameExecutable(_gameManifest);
            // Disposing after exit releases only the process handle. A null result from
            // Process.Start becomes an exception.
            using var game = Process.Start(new ProcessStartInfo(executable, info.StartInfo)
            {
                WorkingDirectory = Path.GetDirectoryName(executable)!,
                UseShellExecute = false
            }) ?? throw new InvalidOperationException("Не удалось запустить " + Path.GetFileName(executable));
            _gameProcess = game;

            if (HighPriorityLaunchBox.IsChecked == true)
            {
                // Raising the priority can be refused, or the process may already have exited. The
                // launch continues either way.
                try { game.PriorityClass = ProcessPriorityClass.High; } catch { }
            }

            _guardService.Start(game, token, _hwid);
            _discordRpc.SetInGame(true);
            PlayButton.Content = "В ИГРЕ";
            if (MinimizeOnLaunchBox.IsChecked == true)
            {
                Hide();
                _trayIcon?.Show("Vortex свёрнут в трей. Игра запущена.");
            }

            // The handler stays suspended here for the whole game session.
            await game.WaitForExitAsync();
            _gameBridge.Stop();
            _guardService.Stop();
            _discordRpc.SetInGame(false);
            RestoreFromTray();
        }
        catch (Exception ex)
        {
            // The bridge may have started before the failure, so it is stopped here too.
            _gameBridge.Stop();
            ShowNotification("Не удалось запустить игру: " + ex.Message, "ЗАПУСК ИГРЫ", "⚠");
        }
        finally
        {
            // _gameProcess is cleared in finally so Play and file verification become available
            // again, whatever happened.
            _gameProcess = null;
            PlayButton.Content = "▶  ИГРАТЬ";
            PlayButton.IsEnabled = true;
        }
    }

    private void PauseDownload_Click(object sender, RoutedEventArgs e)
    {
        SoundService.Instance.PlayClick();
        _gameInstaller.IsPaused = !_gameInstaller.IsPaused;
        PauseDownloadButton.Content = _gameInstaller.IsPaused ? "▶ ПРОДОЛЖИТЬ" : "⏸ ПАУЗА";
    }

    private void ShowGameVerificationProgress(GameVerificationProgress p)
    {
        DownloadProgressBar.Value = p.Percentage;
        DownloadStatusText.Text = $"Проверка файлов: {p.CurrentFileIndex}/{p.TotalFiles} · {p.Percentage:0.0}% ({FormatBytes(p.VerifiedBytes)} / {FormatBytes(p.TotalBytes)})";
        DownloadSpeedText.Text = Path.GetFileName(p.CurrentFilePath);
    }

    private bool IsGameVerificationStateUsable(bool showMessage)
    {
        // Conditions are checked in this order, and only the first matching reason is shown.
        var reason = _gameVerificationRefreshInFlight ? "Проверка уже идёт"
            : _gameDownloadCancellation is not null ? "Дождитесь окончания загрузки"
            : _gameProcess is not null ? "Закройте игру перед проверкой файлов"
            : !Directory.Exists(_gameInstaller.InstallDirectory) ? "Игра не установлена"
            : null;
        if (reason is not null && showMessage)
            GameVerificationSummaryText.Text = reason;
        return reason is null;
    }

    /// <summary>
    /// Example: "D:\Game|1.4.0|340". A change of directory, version or file count yields a
    /// different fingerprint.
    /// </summary>
    private string? GetGameVerificationFingerprint() =>
        _gameManifest is null ? null : $"{_gameInstaller.InstallDirectory}|{_gameManifest.Version}|{_gameManifest.Files.Count}";

    /// <summary>Запоминает итог проверки; битые и недостающие файлы уходят в очередь загрузки (кнопка «ИГРАТЬ» их докачает).</summary>
    private bool SaveGameVerificationState(string fingerprint, bool clean)
    {
        // A fingerprint taken before verification that no longer matches means the manifest or
        // folder changed meanwhile, so nothing is saved.
        if (_gameManifest is null || fingerprint != GetGameVerificationFingerprint()) return false;
        var broken = _pendingGameFiles.Count;
        var skipped = _gameInstaller.LastSkippedCount;
        // Example: 340 files with 5 pending and 3 skipped gives 332 verified.
        _lastGameVerificationResult = new GameVerificationResult(_gameManifest.Files.Count - broken - skipped, skipped, broken);
        _lastGameVerificationUtcTicks = DateTime.UtcNow.Ticks;
        // clean = false turns the Play button into the update action.
        _gameReady = clean;
        return true;
    }

    private void UpdateGameVerificationRefreshButton(bool enabled)
    {
        GameVerificationRefreshButton.IsEnabled = enabled && !_gameVerificationRefreshInFlight && _gameDownloadCancellation is null;
        GameVerificationRefreshButton.Content = _gameVerificationRefreshInFlight ? "ПРОВЕРКА..." : "ПРОВЕРИТЬ ФАЙЛЫ ИГРЫ";
        GameVerificationRefreshButton.ToolTip = _lastGameVerificationUtcTicks > 0
            ? $"Последняя проверка: {new DateTime(_lastGameVerificationUtcTicks, DateTimeKind.Utc).ToLocalTime():dd.MM HH:mm}"
            : null;
    }

    private void UpdateGameVerificationButtons(bool enabled)
    {
        UpdateGameVerificationRefreshButton(enabled);
        // During a download or a game session, those flows own the Play button, so only the
        // verification button is updated here.
        if (_gameDownloadCancellation is not null || _gameProcess is not null) return;
        PlayButton.Content = _gameReady ? "▶  ИГРАТЬ" : "↻  ОБНОВИТЬ ИГРУ";
        PlayButton.IsEnabled = enabled;
    }
}
