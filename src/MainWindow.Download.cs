/*
 * Drives two flows in the main window: the admin edit of a player's currency, and the game
 * client's check-then-download cycle. RefreshGameStateAsync fetches the manifest, fills
 * _pendingGameFiles with the files still missing and sets _gameReady. DownloadGameAsync then
 * installs exactly that list and clears it. Each of these two methods keeps its own
 * CancellationTokenSource in a field, so a new run cancels and disposes the previous one and
 * resets shared UI only while it is still current. ApplyAdminCurrencyAsync uses _isAdminActionBusy
 * to ignore repeated clicks while its confirmation or request is pending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JalraVo.Models;
using JalraVo.Services;

namespace JalraVo;

/// <summary>
/// Главное окно клиента.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Изменяет валюту выбранного игрока: добавляет количество или устанавливает точное значение.
    /// </summary>
    private async Task ApplyAdminCurrencyAsync(string mode)
    {
        // Re-entry guard: a second click while the confirmation dialog or the request is pending
        // returns silently.
        if (_isAdminActionBusy)
            return;
        if (_token == null || _selectedAdminPlayer == null)
        {
            AdminStatusText.Text = "Сначала выберите игрока";
            return;
        }
        // Text that is not a whole number, such as "1.5" or an empty box, stops here before the
        // busy flag is set, so no reset is needed.
        if (!long.TryParse(AdminAmountBox.Text, out long amount))
        {
            AdminStatusText.Text = "Введите целое количество валюты";
            return;
        }

        // The currency code comes from the selected item's Tag; with no selection or no Tag it
        // defaults to game_money.
        string currency = (AdminCurrencyBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "game_money";
        // Any mode other than "set" is labelled as an add in the confirmation text, while mode
        // itself is sent unchanged.
        string action = mode == "set" ? "установить точное значение" : "добавить";
        // The flag is set before the confirmation so the dialog also blocks re-entry; finally
        // clears it, including on a declined confirmation.
        _isAdminActionBusy = true;
        try
        {
            if (!await ConfirmAdminActionAsync($"Игрок: {_selectedAdminPlayer.Login}\nДействие: {action} {amount:N0} ({currency})"))
                return;

            // Id and login are captured before awaiting, so the refresh afterwards targets the
            // same player even if the selection changes meanwhile.
            int accountId = _selectedAdminPlayer.AccountId;
            string login = _selectedAdminPlayer.Login;
            var response = await _api.AdminUpdateCurrencyAsync(_token, _hwid, accountId, currency, mode, amount);
            // A failed response is turned into an exception so it reaches the same status text as
            // transport errors, with a fallback message when none is given.
            if (!response.IsSuccess)
                throw new InvalidOperationException(response.Message ?? "Ошибка изменения валюты");

            await TrackAdminCommandAsync(response, "Валюта обновлена");
            await RefreshAdminPlayerSelectionAsync(accountId, login);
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

    /// <summary>
    /// Загружает недостающие файлы клиента и показывает прогресс загрузки.
    /// </summary>
    private async Task DownloadGameAsync()
    {
        // The new source is stored before the old one is cancelled, so the older run's finally
        // sees it is no longer current and leaves the shared button and field alone.
        var previous = _gameDownloadCancellation;
        var cancellation = new CancellationTokenSource();
        _gameDownloadCancellation = cancellation;
        previous?.Cancel();
        previous?.Dispose();

        _gameInstaller.IsPaused = false;
        PauseDownloadButton.Content = "⏸ ПАУЗА";
        PauseDownloadButton.Visibility = Visibility.Visible;
        PlayButton.Content = "ЗАГРУЗКА...";
        DownloadPanel.Visibility = Visibility.Visible;
        DownloadStatusText.Foreground = new SolidColorBrush(Color.FromRgb(169, 161, 163));
        // A Progress created on the UI thread posts ApplyDownloadProgress callbacks back to it.
        var progress = new Progress<DownloadProgress>(ApplyDownloadProgress);

        try
        {
            // Exceptions, including cancellation, are not caught here and reach the caller after
            // finally; the pending list and _gameReady are left unchanged, so a retry downloads
            // the same files.
            await _gameInstaller.DownloadAsync(_pendingGameFiles, progress, cancellation.Token);
            _pendingGameFiles = new List<GameManifestFile>();
            _gameReady = true;
            DownloadProgressBar.Value = 100;
            DownloadStatusText.Text = "Клиент установлен · версия " + CleanVersion(_gameManifest?.Version);
            DownloadSpeedText.Text = "ГОТОВО";
            PlayButton.Content = "▶  ИГРАТЬ";
            SoundService.Instance.PlayReady();
        }
        finally
        {
            // Only the run that still owns the field hides the pause button and clears the field;
            // a superseded run only disposes its own source.
            if (_gameDownloadCancellation == cancellation)
            {
                _gameInstaller.IsPaused = false;
                PauseDownloadButton.Visibility = Visibility.Collapsed;
                _gameDownloadCancellation = null;
            }
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Получает манифест с сервера, проверяет установленные файлы и обновляет кнопку запуска.
    /// </summary>
    private async Task RefreshGameStateAsync(bool managePlayButton)
    {
        var previous = _gameRefreshCancellation;
        var cancellation = new CancellationTokenSource();
        _gameRefreshCancellation = cancellation;
        previous?.Cancel();
        previous?.Dispose();
        var cancellationToken = cancellation.Token;

        // With managePlayButton false, the caller keeps control of IsEnabled and only labels and
        // panels change.
        if (managePlayButton)
            PlayButton.IsEnabled = false;
        PlayButton.Content = "ПРОВЕРКА...";
        DownloadPanel.Visibility = Visibility.Visible;
        PauseDownloadButton.Visibility = Visibility.Collapsed;
        DownloadStatusText.Foreground = new SolidColorBrush(Color.FromRgb(169, 161, 163));
        DownloadProgressBar.Value = 0;
        DownloadSpeedText.Text = "";

        try
        {
            _gameManifest = await _gameInstaller.GetManifestAsync(cancellationToken);
            var status = new Progress<GameVerificationProgress>(value => ShowGameVerificationProgress(value));
            // A local copy lets the background scan use this run's manifest even if a later
            // refresh replaces the field.
            var manifestForCheck = _gameManifest;
            // The scan runs on a thread-pool thread to keep the UI responsive, while status
            // reports go through a Progress created here on the UI thread.
            _pendingGameFiles = await Task.Run(() => _gameInstaller.FindFilesToDownloadAsync(manifestForCheck, status, cancellationToken), cancellationToken);
            // Catches a cancellation that lands after the scan returns, so a superseded run does
            // not overwrite the newer run's UI.
            cancellationToken.ThrowIfCancellationRequested();

            _gameReady = _pendingGameFiles.Count == 0;
            // When files are pending, an existing executable means an update, otherwise a full
            // download; for example, 3 pending files with the executable present shows the update
            // label.
            PlayButton.Content = _gameReady
                ? "▶  ИГРАТЬ"
                : File.Exists(Path.Combine(_gameInstaller.InstallDirectory, LauncherConfig.GameExecutable)) ? "↻  ОБНОВИТЬ ИГРУ" : "↓  СКАЧАТЬ";
            string pruned = _gameInstaller.LastPrunedCount > 0 ? $" · удалено устаревших: {_gameInstaller.LastPrunedCount}" : "";
            DownloadStatusText.Text = _gameReady
                ? "Клиент актуален · версия " + CleanVersion(_gameManifest.Version) + pruned
                : $"Требуется загрузить файлов: {_pendingGameFiles.Count}{pruned}";
            DownloadProgressBar.Value = _gameReady ? 100 : 0;
            DownloadSpeedText.Text = _gameReady ? "ГОТОВО" : "";
            if (_gameReady)
                SoundService.Instance.PlayReady();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // On any other failure, state is reset so nothing stale can be downloaded or launched,
            // and the button offers a retry.
            _gameReady = false;
            _gameManifest = null;
            _pendingGameFiles = new List<GameManifestFile>();
            PlayButton.Content = "ПОВТОРИТЬ";
            DownloadStatusText.Text = "VDS недоступен: " + ex.Message;
        }
        finally
        {
            if (managePlayButton && _gameRefreshCancellation == cancellation)
                PlayButton.IsEnabled = true;
            // The current run's source stays in the field for the next refresh to cancel and
            // dispose; only a superseded source is disposed here.
            if (_gameRefreshCancellation != cancellation)
                cancellation.Dispose();
        }
    }
}
