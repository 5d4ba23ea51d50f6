/*
 * Runs the account and settings actions of the main window: loading the leaderboard, changing the
 * password through an overlay, ending all sessions, and a network check. Each handler uses the
 * window's shared session token and hardware id, calls the API client, and reports back through
 * status text, overlay text or a notification popup. The password overlay must first be reset and
 * shown by OpenChangePassword_Click, after which SubmitChangePassword_Click validates and sends
 * the request. The network check probes three endpoints off the UI thread, then updates the status
 * line and shows the full report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JalraVo.Models;
using JalraVo.Services;

namespace JalraVo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Asks for the top 15 leaders. A failed or empty response leaves the list's previous items
        /// in place with no message; only a thrown exception shows a notification.
        /// </summary>
        private async Task LoadLeaderboardAsync()
        {
            try
            {
                LeaderboardResponse resp = await _api.GetLeaderboardAsync(15);
                if (resp.IsSuccess && resp.Data != null)
                {
                    LeaderboardItemsList.ItemsSource = resp.Data.Leaders;
                }
            }
            catch (Exception ex)
            {
                ShowNotification($"Ошибка загрузки зала славы: {ex.Message}", "ЗАЛ СЛАВЫ", "⚠️");
            }
        }

        private void OpenChangePassword_Click(object sender, RoutedEventArgs e)
        {
            // Clears all three boxes and hides the old status each time the overlay opens, so
            // earlier input and errors never carry over.
            OldPasswordBox.Password = "";
            NewPasswordBox.Password = "";
            ConfirmNewPasswordBox.Password = "";
            ChangePasswordStatusText.Visibility = Visibility.Collapsed;
            ChangePasswordOverlay.Visibility = Visibility.Visible;
        }

        private void CloseChangePassword_Click(object sender, RoutedEventArgs e)
        {
            ChangePasswordOverlay.Visibility = Visibility.Collapsed;
        }

        private async void SubmitChangePassword_Click(object sender, RoutedEventArgs e)
        {
            // Without a session token the click does nothing and shows no message.
            if (string.IsNullOrWhiteSpace(_token)) return;

            string oldPass = OldPasswordBox.Password;
            string newPass = NewPasswordBox.Password;
            string confirmPass = ConfirmNewPasswordBox.Password;

            ChangePasswordStatusText.Visibility = Visibility.Visible;
            // The status is made visible in the error color before any checks, so each failing
            // check below only has to set the text.
            ChangePasswordStatusText.Foreground = ErrorBrush;

            // Checks run in a fixed order: empty fields, then length, then match. For example, a
            // new password "abc12" fails the length check (5 < 6) before the confirmation is
            // compared. The confirmation box is never checked for emptiness on its own, only for
            // equality.
            if (string.IsNullOrWhiteSpace(oldPass) || string.IsNullOrWhiteSpace(newPass))
            {
                ChangePasswordStatusText.Text = "Заполните текущий и новый пароль";
                return;
            }

            if (newPass.Length < 6)
            {
                ChangePasswordStatusText.Text = "Новый пароль должен содержать минимум 6 символов";
                return;
            }

            if (newPass != confirmPass)
            {
                ChangePasswordStatusText.Text = "Новые пароли не совпадают";
                return;
            }

            // The button stays disabled while the request runs, which blocks repeat submissions.
            // The finally block turns it back on after success, failure or an exception.
            SubmitChangePasswordButton.IsEnabled = false;
            try
            {
                ApiResponse resp = await _api.ChangePasswordAsync(_token, oldPass, newPass, _hwid);
                if (resp.IsSuccess)
                {
                    SoundService.Instance.PlayReady();
                    ChangePasswordOverlay.Visibility = Visibility.Collapsed;
                    ShowNotification(resp.Message ?? "Пароль успешно изменён!", "БЕЗОПАСНОСТЬ АККАУНТА", "🔑");
                }
                else
                {
                    ChangePasswordStatusText.Text = resp.Message ?? "Не удалось изменить пароль";
                }
            }
            catch (Exception ex)
            {
                ChangePasswordStatusText.Text = ex.Message;
            }
            finally
            {
                SubmitChangePasswordButton.IsEnabled = true;
            }
        }

        private async void LogoutAllSessions_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_token)) return;

            try
            {
                ApiResponse resp = await _api.LogoutAllSessionsAsync(_token, _hwid);
                if (resp.IsSuccess)
                {
                    SoundService.Instance.PlayReady();
                    ShowNotification(resp.Message ?? "Все сессии на других устройствах завершены. Войдите заново.", "БЕЗОПАСНОСТЬ", "🛡");
                    // Once the server has ended the sessions, the local logout handler is reused
                    // with the same arguments so that this client's session is cleared as well.
                    Logout_Click(sender, e);
                }
                else
                {
                    ShowSettingsError(resp.Message ?? "Не удалось завершить сессии");
                }
            }
            catch (Exception ex)
            {
                ShowSettingsError(ex.Message);
            }
        }

        private async void RunNetworkDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            SettingsStatusText.Foreground = new SolidColorBrush(Color.FromRgb(245, 176, 65));
            SettingsStatusText.Text = "Выполняется диагностика узлов Vortex (API, Игровой сервер, CDN)...";

            string host = LauncherConfig.ApiHost;
            int apiPort = LauncherConfig.ApiPort;
            int xmppPort = 5222;
            string cdnUrl = LauncherConfig.GameBaseUrl.TrimEnd('/') + "/manifest.json";

            // The probes run inside Task.Run, with the API port checked first and then port 5222.
            // The outer await resumes on the UI thread, which lets the controls be updated
            // afterward.
            var diagRes = await Task.Run(async () =>
            {
                var apiRes = await ProbeServerAsync(host, apiPort);
                var xmppRes = await ProbeServerAsync(host, xmppPort);

                var swCdn = Stopwatch.StartNew();
                bool cdnOk = false;
                long cdnMs = -1;
                string cdnMsg = "";
                try
                {
                    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
                    // ResponseHeadersRead makes the call finish once headers arrive, so the timing
                    // covers reaching the server and not downloading the manifest body.
                    using var res = await http.GetAsync(cdnUrl, HttpCompletionOption.ResponseHeadersRead);
                    swCdn.Stop();
                    cdnOk = res.IsSuccessStatusCode;
                    // A successful latency is raised to at least 1 ms, so a very fast reply never
                    // shows as 0 ms.
                    cdnMs = cdnOk ? Math.Max(1L, swCdn.ElapsedMilliseconds) : swCdn.ElapsedMilliseconds;
                    cdnMsg = cdnOk ? $"HTTP {(int)res.StatusCode} OK" : $"HTTP {(int)res.StatusCode}";
                }
                catch (Exception cdnEx)
                {
                    swCdn.Stop();
                    // On any exception, including the 4-second timeout, cdnOk stays false and the
                    // report shows the exception text.
                    cdnMsg = cdnEx.Message;
                }
                var report = new List<string>
                {
                    (apiRes.Success ? "✅" : "❌") + " Сервер авторизации API: " + (apiRes.Success ? $"{apiRes.LatencyMs} мс" : apiRes.Message),
                    (xmppRes.Success ? "✅" : "❌") + " Игровой Мастер-сервер: " + (xmppRes.Success ? $"{xmppRes.LatencyMs} мс" : xmppRes.Message),
                    (cdnOk ? "✅" : "❌") + " Файловый сервер CDN: " + (cdnOk ? $"{cdnMs} мс ({cdnMsg})" : cdnMsg)
                };

                // The verdict is positive only when all three checks succeed.
                bool overall = apiRes.Success && xmppRes.Success && cdnOk;
                report.Add("");
                report.Add(overall 
                    ? "Вердикт: Все сетевые узлы Vortex работают идеально!" 
                    : "Вердикт: Обнаружены ограничения соединения. Проверьте антивирус/брандмауэр или VPN.");

                // The empty entry added above becomes a blank line between the per-endpoint
                // results and the verdict once the lines are joined with "\n".
                return (overall, summary: string.Join("\n", report));
            });

            // The status line gives only a short result; the full per-endpoint report goes into
            // the notification.
            SettingsStatusText.Foreground = diagRes.overall ? SuccessBrush : ErrorBrush;
            SettingsStatusText.Text = diagRes.overall 
                ? "Диагностика сети: все узлы доступны ✓" 
                : "Диагностика сети: обнаружены проблемы с подключением";

            ShowNotification(diagRes.summary, "ДИАГНОСТИКА СЕТИ VORTEX", diagRes.overall ? "🌐" : "⚠");
        }
    }
}
