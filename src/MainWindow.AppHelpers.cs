/*
 * Shows download progress, probes TCP reachability of a host and port, polls the API for a pending
 * payment's outcome on a timer, runs a manual game-file verification, and carries out admin ban,
 * item-grant and role actions. Every API call passes the stored `_token` and `_hwid`.
 * `_pendingPaymentId` and `_paymentCheckAttempts` drive the payment polling. The admin handlers
 * share `_isAdminActionBusy`, so only one admin request runs at a time.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using JalraVo.Models;
using JalraVo.Services;
using System.Linq;

namespace JalraVo;

public partial class MainWindow : Window
{
    // ═══════════════════════════════════════════════════
    // APP HELPERS
    // ═══════════════════════════════════════════════════
    private void ApplyDownloadProgress(DownloadProgress value)
    {
        // Percentage feeds the bar directly and is printed with one decimal, so 42.35 shows as
        // "42.4%"; while the installer is paused, the paused label replaces the transfer rate.
        DownloadProgressBar.Value = value.Percentage;
        DownloadStatusText.Text = value.CurrentFile;
        DownloadSpeedText.Text = _gameInstaller.IsPaused
            ? $"ПАУЗА · {value.Percentage:0.0}%"
            : $"{FormatBytes(value.BytesPerSecond)}/с  {value.Percentage:0.0}%";
    }

    /// <summary>
    /// Never throws to the caller: every failure comes back as Success false with latency -1 and a
    /// message.
    /// </summary>
    internal static async Task<(bool Success, long LatencyMs, string Message)> ProbeServerAsync(string host, int port)
    {
        // Started before the socket is created, so the measured latency includes client setup as
        // well as the connect.
        var sw = Stopwatch.StartNew();
        try
        {
            using var tcp = new TcpClient();
            // Cancelling after 2.5 seconds makes ConnectAsync throw OperationCanceledException,
            // which the first catch reports as a timeout.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2.5));
            await tcp.ConnectAsync(host, port, cts.Token);
            sw.Stop();
            // Latency is clamped to at least 1, so a connect measured at 0 ms still reports 1 and
            // success never shows zero.
            return tcp.Connected
                ? (true, Math.Max(1, sw.ElapsedMilliseconds), "Доступен")
                : (false, -1, "Таймаут (блокировка фаерволом/провайдером)");
        }
        catch (OperationCanceledException)
        {
            return (false, -1, "Таймаут (блокировка фаерволом/провайдером)");
        }
        catch (Exception ex)
        {
            // Any other failure, such as a refused connection or an unresolved host, returns the
            // exception's own message.
            return (false, -1, ex.Message);
        }
    }

    /// <summary>
    /// Each tick makes at most one status request; being async void, any error not caught here
    /// would surface on the UI thread.
    /// </summary>
    private async void PaymentCheckTimer_Tick(object? sender, EventArgs e)
    {
        if (_isClosing)
        {
            _paymentCheckTimer?.Stop();
            return;
        }
        // Polling needs both a payment id and a token; without either, the timer stops instead of
        // ticking uselessly.
        if (string.IsNullOrWhiteSpace(_pendingPaymentId) || _token == null)
        {
            _paymentCheckTimer?.Stop();
            return;
        }

        // The counter is incremented before the limit check, so at most 36 requests are made and
        // the 37th tick only stops the timer.
        _paymentCheckAttempts++;
        if (_paymentCheckAttempts > 36)
        {
            _paymentCheckTimer?.Stop();
            return;
        }

        try
        {
            var response = await _api.PaymentCheckAsync(_token, _hwid, _pendingPaymentId);
            var status = response.Data?.Status;

            // Only "succeeded" and "canceled", compared case-insensitively, end polling; failed
            // responses, other statuses and exceptions leave the timer running until the attempt
            // limit.
            if (response.IsSuccess && string.Equals(status, "succeeded", StringComparison.OrdinalIgnoreCase))
            {
                _paymentCheckTimer?.Stop();
                // Clearing the id makes any tick that still fires stop at the guard above.
                _pendingPaymentId = null;

                // The wallet is reloaded before the user is told, so the balance is current when
                // the message appears.
                await LoadWalletAsync();

                // When the window is hidden, the tray icon carries the message instead of the
                // in-window notification.
                if (IsVisible)
                    ShowNotification("Платёж успешно завершён! Средства зачислены на баланс.", "УСПЕШНАЯ ОПЛАТА", "💰");
                else
                    _trayIcon?.Show("Платёж успешно завершён! Средства зачислены на баланс.");
            }
            else if (response.IsSuccess && string.Equals(status, "canceled", StringComparison.OrdinalIgnoreCase))
            {
                _paymentCheckTimer?.Stop();
                _pendingPaymentId = null;
                ShowNotification("Платёж был отменён.", "ОПЛАТА", "⚠");
            }
        }
        catch { } // Тихий обработчик, продолжаем опрашивать
    }

    /// <summary>
    /// One shared static client with a 3 second timeout.
    /// </summary>
    private static readonly HttpClient RegionHttp = new() { Timeout = TimeSpan.FromSeconds(3) };

    private async void GameVerificationRefresh_Click(object sender, RoutedEventArgs e)
    {
        // The manifest is captured so that, if `_gameManifest` is replaced while the check runs,
        // the stale result is not saved or shown.
        var manifestForCheck = _gameManifest;
        if (manifestForCheck == null)
        {
            GameVerificationSummaryText.Text = "Манифест не загружен";
            UpdateGameVerificationRefreshButton(true);
            return;
        }
        if (!IsGameVerificationStateUsable(true))
        {
            UpdateGameVerificationRefreshButton(true);
            return;
        }

        // The null-forgiving operator relies on the usability check above having passed.
        var fingerprint = GetGameVerificationFingerprint()!;

        // The in-flight flag is set before the button refresh so the button reflects the running
        // check.
        _gameVerificationRefreshInFlight = true;
        UpdateGameVerificationRefreshButton(true);

        bool stateSaved = false;

        try
        {
            // Progress<T> created here captures the UI synchronization context, so progress
            // callbacks from the background task run on the UI thread.
            var status = new Progress<GameVerificationProgress>(ShowGameVerificationProgress);
            // The scan runs on the thread pool to keep the UI responsive; its result is also kept
            // in `_pendingGameFiles`.
            var missingFiles = _pendingGameFiles = await Task.Run(() => _gameInstaller.FindFilesToDownloadAsync(manifestForCheck, status, CancellationToken.None));
            if (ReferenceEquals(_gameManifest, manifestForCheck))
            {
                // The state is recorded as complete only when no files remain to download.
                stateSaved = SaveGameVerificationState(fingerprint, missingFiles.Count == 0);
                var lastResult = _lastGameVerificationResult;

                GameVerificationSummaryText.Text = lastResult != null
                    ? $"Проверено {lastResult.VerifiedFiles} · Пропущено {lastResult.SkippedFiles} · Исправлено {lastResult.RepairedFiles}"
                    : "Файлы приведены в актуальное состояние";
            }
        }
        catch (OperationCanceledException)
        {
            GameVerificationSummaryText.Text = "Проверка отменена";
        }
        catch (Exception ex)
        {
            GameVerificationSummaryText.Text = "Ошибка проверки";
            _ = LogToFileAsync($"GAME VERIFY ERROR: {ex}");
        }
        finally
        {
            _gameVerificationRefreshInFlight = false;

            if (ReferenceEquals(_gameManifest, manifestForCheck))
            {
                // If saving did not happen or failed, the last-verification time is reset to 0.
                if (!stateSaved)
                    _lastGameVerificationUtcTicks = 0;
                DownloadProgressBar.Value = 0;
                DownloadSpeedText.Text = "";
                UpdateGameVerificationButtons(true);
            }
        }
    }


    // ═══════════════════════════════════════════════════
    // ADMIN PANEL
    // ═══════════════════════════════════════════════════
    private async void AdminBan_Click(object? sender, RoutedEventArgs e)
    {
        // A busy flag returns silently; a missing token or selection gets a prompt.
        if (_isAdminActionBusy || _token == null || _selectedAdminPlayer == null)
        {
            if (_token == null || _selectedAdminPlayer == null) AdminStatusText.Text = "Сначала выберите игрока";
            return;
        }

        // The ban length in seconds comes from the clicked button's Tag; a missing or non-numeric
        // Tag is rejected.
        if (sender is not Button button || button.Tag?.ToString() is not { } durationText || !long.TryParse(durationText, out var banSeconds))
        {
            AdminStatusText.Text = "Некорректный срок блокировки";
            return;
        }

        // -1 means permanent and 0 lifts the ban; otherwise seconds become whole days, so 604800
        // reads as 7 days.
        var durationLabel = banSeconds switch
        {
            -1 => "заблокировать навсегда",
            0 => "снять блокировку",
            _ => $"заблокировать на {TimeSpan.FromSeconds(banSeconds).TotalDays:0} дней"
        };

        // Set only after validation, and cleared in finally, so a declined confirmation or a
        // failed call never leaves the panel locked.
        _isAdminActionBusy = true;
        try
        {
            if (!await ConfirmAdminActionAsync($"Игрок: {_selectedAdminPlayer.Login}\nДействие: {durationLabel}"))
                return;

            // Id and login are copied before the awaits because the selection may change while the
            // requests run.
            var targetAccountId = _selectedAdminPlayer.AccountId;
            var targetLogin = _selectedAdminPlayer.Login;

            var response = await _api.AdminSetBanAsync(_token, _hwid, targetAccountId, banSeconds, AdminBanReasonBox.Text);
            // Throwing routes failures into the shared catch, which shows the message.
            if (!response.IsSuccess) throw new InvalidOperationException(response.Message ?? "Ошибка блокировки");
            await TrackAdminCommandAsync(response, "Готово");
            await RefreshAdminPlayerSelectionAsync(targetAccountId, targetLogin);
        }
        catch (Exception ex)
        {
            AdminStatusText.Text = ex.Message;
        }
        finally
        {
            _isAdminActionBusy = false;
        }
    }

    private async void AdminGive_Click(object? sender, RoutedEventArgs e)
    {
        if (_isAdminActionBusy || _token == null || _selectedAdminPlayer == null)
        {
            if (_token == null || _selectedAdminPlayer == null) AdminStatusText.Text = "Сначала выберите игрока";
            return;
        }

        var itemName = AdminItemsBox.SelectedItem?.ToString();
        if (string.IsNullOrWhiteSpace(itemName))
        {
            AdminStatusText.Text = "Сначала найдите и выберите предмет";
            return;
        }

        // The mode Tag maps "7days" to 604800 seconds and "30days" to 2592000 seconds; any other
        // or missing tag gives 0, shown as permanent.
        var mode = (AdminItemModeBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "permanent";
        var durationSeconds = mode switch
        {
            "7days" => 7 * 24 * 60 * 60,
            "30days" => 30 * 24 * 60 * 60,
            _ => 0
        };

        _isAdminActionBusy = true;
        try
        {
            if (!await ConfirmAdminActionAsync($"Выдать {itemName} игроку {_selectedAdminPlayer.Login}\nСрок: {(durationSeconds == 0 ? "навсегда" : mode)}"))
                return;

            var response = await _api.AdminGiveItemAsync(_token, _hwid, _selectedAdminPlayer.AccountId, itemName, durationSeconds, 0);
            if (!response.IsSuccess) throw new InvalidOperationException(response.Message ?? "Ошибка выдачи предмета");
            AdminStatusText.Text = response.Message ?? "Предмет выдан";
        }
        catch (Exception ex)
        {
            AdminStatusText.Text = ex.Message;
        }
        finally
        {
            _isAdminActionBusy = false;
        }
    }

    private async void AdminRoleSet_Click(object? sender, RoutedEventArgs e)
    {
        if (_isAdminActionBusy || _token == null || _selectedAdminPlayer == null)
        {
            if (_token == null || _selectedAdminPlayer == null) AdminStatusText.Text = "Сначала выберите игрока";
            return;
        }

        // The role name is the selected item's displayed text, falling back to "user" when nothing
        // is selected.
        var role = (AdminRoleBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "user";

        _isAdminActionBusy = true;
        try
        {
            if (!await ConfirmAdminActionAsync($"Назначить роль {role} игроку {_selectedAdminPlayer.Login}?"))
                return;

            var response = await _api.AdminSetRoleAsync(_token, _hwid, _selectedAdminPlayer.AccountId, role);
            if (!response.IsSuccess) throw new InvalidOperationException(response.Message ?? "Ошибка назначения роли");
            AdminStatusText.Text = response.Message ?? "Роль назначена";
        }
        catch (Exception ex)
        {
            AdminStatusText.Text = ex.Message;
        }
        finally
        {
            _isAdminActionBusy = false;
        }
    }
}
