/*
 * Runs the launcher's self-update prompt and cleanup, the sign-in forms (login, registration,
 * password reset by Telegram code, new-device code), session restore, the switch from the auth
 * view to the launcher view, the network status banner, and profile and match history loading.
 * Both ways into a session, Submit_Click and TryRestoreSessionAsync, set _token, apply the role
 * and permissions, call ShowLauncher, then load profile and wallet in parallel. The flags
 * _registerMode, _resetPasswordMode and _twoFactorMode pick which form ApplyAuthModeUi and
 * SetAuthBusy show. Network refreshes are guarded by _isUpdatingNetwork, and the host region is
 * kept in _cachedRegion.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using JalraVo.Models;
using JalraVo.Services;
using Microsoft.Web.WebView2.Core;
using Path = System.IO.Path;

namespace JalraVo;

public partial class MainWindow
{
    // ─── Runtime launcher update ─────────────────────────────────────────

    private async Task CheckForRuntimeLauncherUpdateAsync()
    {
        // Any exception ends the check silently, leaving the update panel as it was.
        try
        {
            // Не перебиваем панель обновлений и не отвлекаем во время игры/изменений.
            if (UpdateView.Visibility == Visibility.Visible || _gameDownloadCancellation is not null)
            {
                return;
            }

            // Looks for any running process named "Game". HasExited can throw for a process that
            // cannot be inspected, and such a process then counts as not running.
            Process[] gameProcesses = Process.GetProcessesByName("Game");
            bool gameRunning = gameProcesses.Any(static p =>
            {
                try
                {
                    return !p.HasExited;
                }
                catch
                {
                    return false;
                }
            });
            // The Process objects hold handles, so they are disposed once the check is done,
            // whatever its result.
            foreach (Process process in gameProcesses) process.Dispose();
            if (gameRunning)
            {
                return;
            }

            // A null manifest means there is nothing to offer, so the panel stays hidden.
            LauncherUpdateManifest? update = await _launcherUpdater.CheckAsync();
            if (update is null)
            {
                return;
            }

            // The manifest is kept for InstallUpdate_Click, which does nothing while this field is
            // null.
            _launcherUpdate = update;
            UpdateVersionText.Text = "Версия " + update.Version;
            LauncherUpdateProgressBar.Value = 0;
            LauncherUpdateStatusText.Text = "Вышло обновление v" + update.Version + "! Нажмите «ОБНОВИТЬ» для установки.";
            InstallUpdateButton.IsEnabled = true;
            UpdateView.Visibility = Visibility.Visible;
            SoundService.Instance.PlayReady();
        }
        catch
        {
            // Проверка обновления не должна мешать запуску лаунчера.
        }
    }

    /// <summary>
    /// The button is disabled first so a second click cannot start a parallel download. On any
    /// failure it is enabled again so the user can retry.
    /// </summary>
    private async void InstallUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (_launcherUpdate is null)
        {
            return;
        }

        InstallUpdateButton.IsEnabled = false;
        LauncherUpdateStatusText.Text = "Подготовка загрузки...";

        try
        {
            // Progress<T> is created on the UI thread, so its callback runs there and can touch
            // the progress bar and status text directly.
            var progress = new Progress<LauncherUpdateProgress>(value =>
            {
                LauncherUpdateProgressBar.Value = value.Percentage;
                LauncherUpdateStatusText.Text = $"{value.FileName}  ·  {value.Percentage:0.0}%";
            });

            string stagingDirectory = await _launcherUpdater.DownloadAsync(_launcherUpdate, progress);
            LauncherUpdateStatusText.Text = "Файлы проверены. Перезапуск...";
            // The updater is started from the staging directory, and then the process exits at
            // once with code 0. Nothing after this line runs on success, and the launcher files
            // are left free for the updater to replace.
            LauncherUpdateService.StartUpdater(stagingDirectory);
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            LauncherUpdateStatusText.Text = "Ошибка обновления: " + ex.Message;
            InstallUpdateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Fire-and-forget work on the thread pool, waiting 1.5 s first. If a VortexUpdater process is
    /// still present, the return below ends the whole lambda, so neither the temp folder nor the
    /// .vortex-bak files are touched this time.
    /// </summary>
    private static void CleanupUpdaterArtifacts()
    {
        _ = Task.Run(async () =>
        {
            // Даём завершиться лаунчеру.
            await Task.Delay(1500).ConfigureAwait(false);

            // Если VortexUpdater всё ещё жив (процесс перезапуска ещё не вышел) —
            // его трогать нельзя. Проверяем по точному имени процесса.
            try
            {
                Process[] updaterProcesses = Process.GetProcessesByName("VortexUpdater");
                try
                {
                    // Only the existence of a process with this exact name matters here. The
                    // finally block still disposes every handle when this returns.
                    if (updaterProcesses.Length > 0)
                    {
                        return;
                    }
                }
                finally
                {
                    foreach (Process process in updaterProcesses)
                    {
                        try { process.Dispose(); } catch { }
                    }
                }
            }
            catch
            {
            }

            try
            {
                // The fixed temp folder "VortexLauncherUpdate" is deleted recursively. If deletion
                // throws, the folder stays for a later run.
                string updaterDirectory = Path.Combine(Path.GetTempPath(), "VortexLauncherUpdate");
                if (Directory.Exists(updaterDirectory))
                {
                    Directory.Delete(updaterDirectory, true);
                }
            }
            catch
            {
                // VortexUpdater ещё может использовать папку — очистка будет при следующем запуске.
            }

            // Оставшиеся .vortex-bak файлы лаунчера удаляем после рестарта.
            try
            {
                // Searches the whole install tree under AppContext.BaseDirectory. Each delete is
                // tried on its own, so one locked file does not stop the rest.
                foreach (string bak in Directory.GetFiles(AppContext.BaseDirectory, "*.vortex-bak", SearchOption.AllDirectories))
                {
                    try { File.Delete(bak); } catch { }
                }
            }
            catch
            {
                // Следующая очистка подберёт файлы.
            }
        });
    }

    // ─── Auth ────────────────────────────────────────────────────────────

    private async Task TryRestoreSessionAsync()
    {
        // Restore is tried only while the "remember" box is checked. Otherwise the stored tokens
        // are neither used nor cleared here.
        if (RememberSessionBox.IsChecked != true)
        {
            return;
        }

        string? savedToken = SessionStore.Load();
        string? savedRefresh = SessionStore.LoadRefresh();
        // With neither an access token nor a refresh token stored there is nothing to validate,
        // and the user stays on the login form.
        if (string.IsNullOrWhiteSpace(savedToken) && string.IsNullOrWhiteSpace(savedRefresh))
        {
            return;
        }

        try
        {
            ApiResponse? response = null;

            // 1) Пробуем сохранённый access token
            if (!string.IsNullOrWhiteSpace(savedToken))
            {
                // The stored access token is tried first. A failed or missing result falls through
                // to the refresh path below.
                response = await _api.ValidateTokenAsync(savedToken, _hwid);
            }

            // 2) access истёк — обновляем через RefreshToken
            if (response is null || !response.IsSuccess)
            {
                if (!string.IsNullOrWhiteSpace(savedRefresh))
                {
                    // A refresh counts only if it also returns a new access token. In that case
                    // both tokens are saved, and the refreshed response stands in for the
                    // validation response.
                    ApiResponse refreshed = await _api.RefreshTokenAsync(savedRefresh, _hwid);
                    if (refreshed.IsSuccess && !string.IsNullOrWhiteSpace(refreshed.Token))
                    {
                        savedToken = refreshed.Token;
                        SessionStore.Save(savedToken, refreshed.RefreshToken);
                        response = refreshed;
                    }
                }
            }

            // The stored session is wiped only when the server answered and neither path
            // succeeded. A network exception goes to the catch instead and keeps the tokens for
            // the next start.
            if (response is null || !response.IsSuccess || string.IsNullOrWhiteSpace(savedToken))
            {
                SessionStore.Clear();
                return;
            }

            // The server may hand back a new refresh token even on plain validation, so it
            // replaces the stored one.
            if (!string.IsNullOrWhiteSpace(response.RefreshToken))
            {
                SessionStore.SaveRefresh(response.RefreshToken);
            }

            _token = savedToken;
            ApplyAdminAccess(response.Role, response.Permissions);
            ShowLauncher();
            // Profile and wallet requests run in parallel, after the launcher view is already
            // visible.
            await Task.WhenAll(LoadProfileAsync(), LoadWalletAsync());
        }
        catch
        {
            // Can stay offline at startup; the user can still retry login explicitly.
        }
    }

    /// <summary>
    /// Leaves reset and new-device modes and flips only the register flag, then redraws the form
    /// from the flags.
    /// </summary>
    private void SwitchMode_Click(object sender, RoutedEventArgs e)
    {
        _twoFactorMode = false;
        _resetPasswordMode = false;
        _registerMode = !_registerMode;
        ApplyAuthModeUi();
    }

    private void ForgotPassword_Click(object sender, RoutedEventArgs e)
    {
        _twoFactorMode = false;
        // Entering reset mode clears register mode, so leaving reset mode again always lands on
        // the plain login form.
        _resetPasswordMode = !_resetPasswordMode;
        if (_resetPasswordMode)
        {
            _registerMode = false;
        }

        ApplyAuthModeUi();
    }

    /// <summary>
    /// Reset mode takes priority over register mode. The repeat-password field shows in both, the
    /// invite key only in registration, and the code panel only in reset. _twoFactorMode is not
    /// read here, so callers clear it first.
    /// </summary>
    private void ApplyAuthModeUi()
    {
        if (_resetPasswordMode)
        {
            AuthTitle.Text = "Восстановление пароля через Telegram";
            PasswordLabel.Text = "НОВЫЙ ПАРОЛЬ (ОТ 8 СИМВОЛОВ)";
            SubmitButton.Content = "СБРОСИТЬ ПАРОЛЬ";
            SwitchModeButton.Content = "Уже есть аккаунт? Войти";
            ForgotPasswordButton.Content = "← Вернуться ко входу";

            RepeatPasswordLabel.Visibility = RepeatPasswordBorder.Visibility = Visibility.Visible;
            InviteKeyLabel.Visibility = InviteKeyBorder.Visibility = Visibility.Collapsed;
            ResetCodePanel.Visibility = Visibility.Visible;
        }
        else
        {
            AuthTitle.Text = _registerMode ? "Регистрация аккаунта" : "Вход в систему лаунчера";
            PasswordLabel.Text = "ПАРОЛЬ";
            SubmitButton.Content = _registerMode ? "СОЗДАТЬ АККАУНТ" : "ВОЙТИ";
            SwitchModeButton.Content = _registerMode ? "Уже есть аккаунт? Войти" : "Нет аккаунта? Зарегистрироваться";
            ForgotPasswordButton.Content = "Забыли пароль? Восстановить через Telegram";

            RepeatPasswordLabel.Visibility = RepeatPasswordBorder.Visibility = _registerMode ? Visibility.Visible : Visibility.Collapsed;
            InviteKeyLabel.Visibility = InviteKeyBorder.Visibility = _registerMode ? Visibility.Visible : Visibility.Collapsed;
            ResetCodePanel.Visibility = Visibility.Collapsed;
        }

        // The new-device branch of Submit_Click hides this button, so each redraw shows it again.
        SendResetCodeButton.Visibility = Visibility.Visible; // вход с кодом нового устройства скрывает её

        AuthError.Foreground = new SolidColorBrush(Color.FromRgb(0xff, 0x56, 0x60));
        // Clears the message and turns its colour back to red, so a message set before a redraw is
        // lost. Callers set success text after calling this.
        AuthError.Text = "";
    }

    private async void SendResetCode_Click(object sender, RoutedEventArgs e)
    {
        string login = LoginBox.Text.Trim();
        // Only the login is needed to ask for a reset code. The server message is shown whether
        // the request succeeds or fails.
        if (string.IsNullOrWhiteSpace(login))
        {
            AuthError.Foreground = new SolidColorBrush(Color.FromRgb(0xff, 0x56, 0x60));
            AuthError.Text = "Введите логин или игровой никнейм.";
            return;
        }

        SendResetCodeButton.IsEnabled = false;
        SendResetCodeButton.Content = "ОТПРАВКА...";
        try
        {
            ApiResponse res = await _api.PasswordResetRequestAsync(login);
            AuthError.Foreground = res.IsSuccess ? SuccessBrush : new SolidColorBrush(Color.FromRgb(0xff, 0x56, 0x60));
            // The server's message wins. The local text, chosen by IsSuccess, is used only when
            // the server sends none.
            AuthError.Text = res.Message ?? (res.IsSuccess ? "Код отправлен в Telegram." : "Не удалось отправить код.");
        }
        catch (Exception ex)
        {
            AuthError.Foreground = new SolidColorBrush(Color.FromRgb(0xff, 0x56, 0x60));
            AuthError.Text = "Ошибка связи с сервером: " + ex.Message;
        }
        finally
        {
            SendResetCodeButton.IsEnabled = true;
            // The finally block restores the button even after a connection error, so the code can
            // be requested again.
            SendResetCodeButton.Content = "ПОЛУЧИТЬ КОД В TELEGRAM";
        }
    }

    /// <summary>
    /// Handles three cases in order: confirming a password reset, checking the registration fields,
    /// then one login or register request. The login must have non-space characters, while the
    /// password only has to be non-empty, so a password of spaces passes this check.
    /// </summary>
    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        string login = LoginBox.Text.Trim();
        string password = PasswordBox.Password;
        string invite = InviteKeyBox.Text.Trim();

        AuthError.Foreground = new SolidColorBrush(Color.FromRgb(0xff, 0x56, 0x60));

        if (string.IsNullOrWhiteSpace(login) || string.IsNullOrEmpty(password))
        {
            AuthError.Text = "Введите логин и пароль.";
            return;
        }

        if (_resetPasswordMode)
        {
            string code = ResetCodeBox.Text.Trim();
            if (password != RepeatPasswordBox.Password)
            {
                AuthError.Text = "Пароли не совпадают.";
                return;
            }

            // Only the length of the trimmed code is checked. "12 34" fails on length, and six
            // non-digit characters would pass to the server.
            if (code.Length != 6)
            {
                AuthError.Text = "Введите 6-значный код из Telegram.";
                return;
            }

            SetAuthBusy(true);
            try
            {
                ApiResponse res = await _api.PasswordResetConfirmAsync(login, code, password);
                if (!res.IsSuccess)
                {
                    AuthError.Text = res.Message ?? "Не удалось сбросить пароль.";
                    return;
                }

                // On success the form goes back to plain login with the code and both password
                // boxes emptied. ApplyAuthModeUi clears AuthError, so the green success text is
                // set after it.
                _resetPasswordMode = false;
                _registerMode = false;
                ResetCodeBox.Clear();
                PasswordBox.Clear();
                RepeatPasswordBox.Clear();
                ApplyAuthModeUi();
                AuthError.Foreground = SuccessBrush;
                AuthError.Text = res.Message ?? "Пароль успешно изменён! Войдите с новым паролем.";
            }
            catch (Exception ex)
            {
                AuthError.Text = "Ошибка связи с сервером: " + ex.Message;
            }
            finally
            {
                SetAuthBusy(false);
            }

            // The reset branch always ends here, so it never goes on to a login request.
            return;
        }

        if (_registerMode)
        {
            // Registration also needs matching passwords and a non-empty invite key before any
            // request is sent.
            if (password != RepeatPasswordBox.Password)
            {
                AuthError.Text = "Пароли не совпадают.";
                return;
            }

            if (string.IsNullOrWhiteSpace(invite))
            {
                AuthError.Text = "Введите ключ приглашения (Invite Key).";
                return;
            }
        }

        SetAuthBusy(true);
        try
        {
            // Captured before the await so the post-register overlay depends on the mode the
            // request was sent in.
            bool wasRegister = _registerMode;
            // The code box is shared with password reset. In new-device mode its contents go with
            // the login as the confirmation code, and otherwise no code is sent.
            ApiResponse result = wasRegister
                ? await _api.RegisterAsync(login, password, _hwid, invite)
                : await _api.LoginAsync(login, password, _hwid, _twoFactorMode ? ResetCodeBox.Text.Trim() : null);

            // Вход с нового устройства: аккаунт требует подтверждения через Telegram.
            if (string.Equals(result.Status, "2fa_required", StringComparison.OrdinalIgnoreCase))
            {
                // Switching to new-device mode makes the next click resend the login with the
                // code. The finally block's SetAuthBusy(false) then sets the same "ПОДТВЕРДИТЬ
                // ВХОД" label, because _twoFactorMode is now true.
                _twoFactorMode = true;
                ResetCodePanel.Visibility = Visibility.Visible;
                SendResetCodeButton.Visibility = Visibility.Collapsed; // у входа код уже авто-отправлен ботом
                AuthError.Foreground = new SolidColorBrush(Color.FromRgb(0x4a, 0xde, 0x80));
                AuthError.Text = "🛡 " + (result.Message ?? "Вход с нового устройства. Введите код из Telegram.");
                SubmitButton.Content = "ПОДТВЕРДИТЬ ВХОД";
                ResetCodeBox.Focus();
                return;
            }

            // Sets the colour back to red after the green new-device message.
            AuthError.Foreground = new SolidColorBrush(Color.FromRgb(0xff, 0x56, 0x60));
            // A success status without a token is treated as a rejection.
            if (!result.IsSuccess || string.IsNullOrWhiteSpace(result.Token))
            {
                AuthError.Text = result.Message ?? "Сервер отклонил запрос.";
                return;
            }

            _twoFactorMode = false;
            _token = result.Token;
            ApplyAdminAccess(result.Role, result.Permissions);
            // The session is saved only when "remember" is checked. Otherwise any earlier stored
            // session is cleared, so a later start will not restore it.
            if (RememberSessionBox.IsChecked == true)
            {
                SessionStore.Save(_token, result.RefreshToken);
            }
            else
            {
                SessionStore.Clear();
            }

            ShowLauncher();

            // Only after a registration does the security overlay open, with its status line
            // hidden and empty.
            if (wasRegister)
            {
                PostRegisterSecurityStatus.Visibility = Visibility.Collapsed;
                PostRegisterSecurityStatus.Text = "";
                PostRegisterSecurityOverlay.Visibility = Visibility.Visible;
            }

            await Task.WhenAll(LoadProfileAsync(), LoadWalletAsync());
        }
        catch (Exception ex)
        {
            AuthError.Text = "Не удалось подключиться к серверу: " + ex.Message;
        }
        finally
        {
            SetAuthBusy(false);
        }
    }

    /// <summary>
    /// Locks the three auth buttons during a request. On release the label follows reset, then
    /// register, then new-device, then plain login, in that priority.
    /// </summary>
    private void SetAuthBusy(bool busy)
    {
        SubmitButton.IsEnabled = !busy;
        SwitchModeButton.IsEnabled = !busy;
        ForgotPasswordButton.IsEnabled = !busy;
        SubmitButton.Content = busy ? "ПОДКЛЮЧЕНИЕ..." : (_resetPasswordMode ? "СБРОСИТЬ ПАРОЛЬ" : (_registerMode ? "СОЗДАТЬ АККАУНТ" : (_twoFactorMode ? "ПОДТВЕРДИТЬ ВХОД" : "ВОЙТИ")));
    }

    /// <summary>
    /// Matches the number's text to each ComboBoxItem's Tag, so 10 selects the item tagged "10". If
    /// nothing matches, the first item is selected.
    /// </summary>
    private void SelectSpeedLimitComboItem(int speedLimitMb)
    {
        string value = speedLimitMb.ToString();
        foreach (object item in DownloadSpeedLimitBox.Items)
        {
            if (item is ComboBoxItem comboItem && string.Equals(comboItem.Tag?.ToString(), value, StringComparison.OrdinalIgnoreCase))
            {
                DownloadSpeedLimitBox.SelectedItem = item;
                return;
            }
        }

        DownloadSpeedLimitBox.SelectedIndex = 0;
    }

    private void ShowLauncher()
    {
        // The window is taken out of maximized or minimized state before it is resized for the
        // launcher view.
        WindowState = WindowState.Normal;
        ApplyResponsiveWindowSize();
        AuthView.Visibility = Visibility.Collapsed;
        LauncherView.Visibility = Visibility.Visible;

        // При открытии лаунчера сразу показываем реальное состояние:
        // ИГРАТЬ только когда файлы игры на месте, иначе СКАЧАТЬ.
        if (File.Exists(Path.Combine(_gameInstaller.InstallDirectory, LauncherConfig.GameExecutable)))
        {
            PlayButton.Content = "▶  ИГРАТЬ";
            PlayButton.IsEnabled = true;
        }
        else
        {
            PlayButton.Content = "↓  СКАЧАТЬ";
            PlayButton.IsEnabled = true;
        }

        DownloadPanel.Visibility = Visibility.Collapsed;
        StartRuntimeUpdateChecker();
        // The update check and the support and network calls below are started without being
        // awaited, so ShowLauncher returns at once.
        CheckForGameUpdateAsync();

        // Opens the home page by calling the navigation handler as though its button had been
        // clicked.
        Navigate_Click(HomeNavButton, new RoutedEventArgs());
        StartSupportTimer();
        LoadSupportMessagesAsync(true);
        UpdateNetworkStatusAsync();
    }

    private async Task UpdateNetworkStatusAsync()
    {
        // Does nothing while a refresh is already running or the window is closing. The flag is
        // reset in finally, so a failed run does not block later ones.
        if (_isUpdatingNetwork || _isClosing) return;
        _isUpdatingNetwork = true;

        try
        {
            // The probe runs on the thread pool. Any exception there, including the 2.5 s connect
            // timeout or a failing stats request after a good connect, gives the offline tuple.
            var (isOnline, pingMs, regionText, serverStats) = await Task.Run(async () =>
            {
                try
                {
                    var sw = Stopwatch.StartNew();
                    using var tcp = new System.Net.Sockets.TcpClient();
                    
                    using var cts = new CancellationTokenSource(2500);
                    await tcp.ConnectAsync(LauncherConfig.ApiHost, LauncherConfig.ApiPort, cts.Token);
                    
                    sw.Stop();
                    
                    if (tcp.Connected)
                    {
                        // Ping is only the TCP connect time, because the stopwatch stops before
                        // the stats request. It is at least 1, so a 0 ms connect shows as 1 ms.
                        long ping = Math.Max(1, sw.ElapsedMilliseconds);
                        
                        var statsResult = await _api.GetServerStatsAsync(_hwid);
                        // The server-reported region is used unless it is blank or "LOCAL". In
                        // those cases the host is looked up by geolocation.
                        string region = (!string.IsNullOrWhiteSpace(statsResult.Data?.Region) && statsResult.Data.Region != "LOCAL") 
                            ? statsResult.Data.Region 
                            : await ResolveHostRegionAsync(LauncherConfig.ApiHost);
                            
                        return (true, ping, region, statsResult.Data);
                    }
                    else
                    {
                        return (false, -1L, "ОФЛАЙН", (ServerStatsData?)null);
                    }
                }
                catch
                {
                    return (false, -1L, "ОФЛАЙН", (ServerStatsData?)null);
                }
            });

            if (isOnline)
            {
                NetworkStatusText.Text = "●  Серверы Онлайн";
                NetworkStatusText.Foreground = SuccessBrush;
                
                NetworkPingText.Text = $"{pingMs} ms";
                // Colour bands: under 45 ms green, 45–99 ms amber, 100 ms and above red. For
                // example, 60 ms shows amber.
                if (pingMs < 45)
                {
                    NetworkPingText.Foreground = SuccessBrush;
                }
                else if (pingMs < 100)
                {
                    NetworkPingText.Foreground = new SolidColorBrush(Color.FromRgb(0xf5, 0xb0, 0x41));
                }
                else
                {
                    NetworkPingText.Foreground = new SolidColorBrush(Color.FromRgb(0xe2, 0x3a, 0x45));
                }
                
                NetworkRegionText.Text = regionText;

                // Живой онлайн — из статистики сервера.
                if (serverStats != null)
                {
                    _hasLiveOnlineCount = true;
                    HeaderOnlineText.Text = $"Онлайн: {serverStats.GameOnline:N0}";
                    HeaderOnlineText.ToolTip = $"В игре: {serverStats.GameOnline:N0} · В лаунчере: {serverStats.LauncherOnline:N0} · Рекорд: {serverStats.RecordCount:N0}";
                    HeaderOnlineText.Foreground = Brushes.White;
                    ProfileOnlineNow.Text = serverStats.GameOnline.ToString("N0");
                    _discordRpc.Refresh();
                }
                
                // After an offline spell the first successful probe reloads profile and wallet
                // once, and only while logged in.
                if (_wasServerOffline)
                {
                    _wasServerOffline = false;
                    if (_token != null)
                    {
                        _ = LoadProfileAsync();
                        _ = LoadWalletAsync();
                    }
                }
            }
            else
            {
                _wasServerOffline = true;
                _hasLiveOnlineCount = false; // сервер офлайн — live-count устарел
                NetworkStatusText.Text = "●  Техработы / Переподключение...";
                NetworkStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xf5, 0xb0, 0x41));
                NetworkPingText.Text = "— ms";
                NetworkPingText.Foreground = Brushes.Gray;
                NetworkRegionText.Text = regionText; // Displays "ОФЛАЙН"
                HeaderOnlineText.Text = "Реконнект...";
                HeaderOnlineText.Foreground = Brushes.OrangeRed;
            }
        }
        finally
        {
            _isUpdatingNetwork = false;
        }
    }

    /// <summary>
    /// Резолв домена/IP в "СТРАНА · ГОРОД" через ip-api.com.
    /// Результат кэшируется до перезапуска лаунчера. Fallback — "RU · MSK".
    /// </summary>
    private async Task<string> ResolveHostRegionAsync(string host)
    {
        // Резолвленный регион меняется крайне редко (geo-DNS переехал) —
        // кэшируем навсегда до рестарта лаунчера, чтобы фоновые запросы
        // не дёргали ip-api.com (лимит 45/мин).
        if (!string.IsNullOrWhiteSpace(_cachedRegion)) return _cachedRegion;
        try
        {
            // For an empty, loopback or "localhost" host, ip-api is queried without an address,
            // which returns the location of this machine's public IP.
            string query = string.IsNullOrWhiteSpace(host) || host == "127.0.0.1" || host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                ? "http://ip-api.com/json/?fields=status,countryCode,city"
                : $"http://ip-api.com/json/{Uri.EscapeDataString(host)}?fields=status,countryCode,city";
            string raw = await RegionHttp.GetStringAsync(query);
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            // Only a "success" status is used. Any other status falls through to the fallback
            // below.
            if (root.TryGetProperty("status", out var st) && st.GetString() == "success")
            {
                string country = root.TryGetProperty("countryCode", out var cc) ? (cc.GetString() ?? "RU").ToUpperInvariant() : "RU";
                string city = root.TryGetProperty("city", out var ct) ? (ct.GetString() ?? "").ToUpperInvariant() : "";
                // Known cities map to fixed codes. Any other city gives its first three letters,
                // for example "BERLIN" gives "BER", and a city shorter than three letters gives
                // "MSK". The result looks like "DE · FRA".
                string sub = city switch
                {
                    _ when city.StartsWith("MOSCOW") => "MSK",
                    _ when city.StartsWith("SAINT PETERSBURG") || city.StartsWith("ST PETERSBURG") => "SPB",
                    _ when city.StartsWith("NOVOSIBIRSK") => "NSK",
                    _ when city.StartsWith("YEKATERINBURG") => "EKB",
                    _ when city.StartsWith("FRANKFURT") => "FRA",
                    _ when city.StartsWith("AMSTERDAM") => "AMS",
                    _ when city.StartsWith("HELSINKI") => "HEL",
                    _ => city.Length >= 3 ? city.Substring(0, 3) : "MSK"
                };
                _cachedRegion = $"{country} · {sub}";
                return _cachedRegion;
            }
        }
        catch { }
        // The fallback is cached too, so after one failed lookup this value stays until restart
        // and ip-api is not queried again.
        _cachedRegion = "RU · MSK";
        return _cachedRegion;
    }

    // ─── Profile ─────────────────────────────────────────────────────────

    private async Task LoadProfileAsync()
    {
        // Without a token nothing is requested and the current profile fields stay as they are.
        if (_token is null)
        {
            return;
        }

        try
        {
            ApiResponse res = await _api.GetProfileAsync(_token, _hwid);
            if (res.IsSuccess && res.Data is not null)
            {
                // The role and permissions from the profile replace those set at login, so
                // server-side changes take effect on each reload.
                ApplyAdminAccess(res.Data.Role, res.Data.Permissions);
                await ApplyProfileAsync(res.Data);
                // Match history loads only after a successful profile response.
                await LoadMatchHistoryAsync();
            }
            else
            {
                // Without profile data, the typed login, or "Новый игрок" when the box is empty,
                // is shown as the name.
                ProfileName.Text = LoginBox.Text.Trim().Length > 0 ? LoginBox.Text.Trim() : "Новый игрок";
                UpdateWelcomeNick(ProfileName.Text);
                ProfileLogin.Text = "ПРОФИЛЬ БУДЕТ СОЗДАН В ИГРЕ";
            }
        }
        catch
        {
            // A failed request changes only the header's online text, not the profile fields.
            HeaderOnlineText.Text = "Офлайн";
            HeaderOnlineText.Foreground = Brushes.OrangeRed;
        }
    }

    private async Task LoadMatchHistoryAsync()
    {
        if (_token is null)
        {
            return;
        }

        try
        {
            MatchHistoryResponse res = await _api.GetMatchHistoryAsync(_token, _hwid, 4);
            // An unsuccessful response shows the same empty placeholder as a player with no
            // matches.
            List<MatchInfo> matches = res.IsSuccess && res.Data is not null ? res.Data.Matches : new List<MatchInfo>();
            MatchHistoryItems.ItemsSource = matches;
            MatchHistoryEmpty.Visibility = matches.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch
        {
            // On an exception the list is unbound, rather than set to an empty list, and the
            // placeholder is shown.
            MatchHistoryItems.ItemsSource = null;
            MatchHistoryEmpty.Visibility = Visibility.Visible;
        }
    }

    private async void RefreshMatchHistory_Click(object sender, RoutedEventArgs e)
    {
        SoundService.Instance.PlayClick();
        RefreshMatchHistoryButton.IsEnabled = false;
        try
        {
            // Reloads the whole profile, so history refreshes only if the profile request
            // succeeds. The button is enabled again in finally whatever the outcome.
            await LoadProfileAsync();
        }
        finally
        {
            RefreshMatchHistoryButton.IsEnabled = true;
        }
    }
}
