using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using JalraVo.Models;
using JalraVo.Services;

namespace JalraVo;

public partial class MainWindow
{
    /// <summary>
    /// Twenty titles, five ranks each: ranks 1–5 get the first title and 96–100 the last.
    /// GetRankTitle clamps anything outside that range.
    /// </summary>
    private static readonly string[] RankTitles =
    [
        "Новобранец", "Рядовой", "Ефрейтор", "Младший сержант", "Сержант", "Старший сержант", "Старшина",
        "Прапорщик", "Старший прапорщик", "Младший лейтенант", "Лейтенант", "Старший лейтенант", "Капитан",
        "Майор", "Подполковник", "Полковник", "Генерал-майор", "Генерал-лейтенант", "Генерал-полковник", "Генерал армии"
    ];

    private void AnimatePageIn(UIElement page) =>
        page.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));

    private void ApplyResponsiveWindowSize()
    {
        // A maximized or minimized window keeps its size and position. Only a normal window is
        // fitted to the work area.
        if (WindowState != WindowState.Normal) return;
        var area = SystemParameters.WorkArea;
        // Min is applied last, so when MinWidth exceeds the work area, the work area wins.
        Width = Math.Min(Math.Max(Width, MinWidth), area.Width);
        Height = Math.Min(Math.Max(Height, MinHeight), area.Height);
        // Adding area.Left keeps the window centred when the taskbar sits on the left or top.
        Left = area.Left + (area.Width - Width) / 2;
        Top = area.Top + (area.Height - Height) / 2;
    }

    private static string CleanVersion(string? version) =>
        string.IsNullOrWhiteSpace(version) ? "—" : version.Trim().TrimStart('v', 'V');

    private static string FormatBytes(double bytes)
    {
        string[] units = ["Б", "КБ", "МБ", "ГБ", "ТБ"];
        var unit = 0;
        // Scaling stops at ТБ, so larger values stay in terabytes. Abs lets negative sizes scale
        // too. Example: 1536 gives "1.5 КБ" and 1024 gives "1 КБ".
        while (Math.Abs(bytes) >= 1024 && unit < units.Length - 1)
        {
            bytes /= 1024;
            unit++;
        }
        return $"{bytes:0.#} {units[unit]}";
    }

    private static string GetCurrentVersion() =>
        "v" + (Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0");

    private static string GetRankTitle(int rank) =>
        RankTitles[Math.Clamp((rank - 1) / 5, 0, RankTitles.Length - 1)];

    private void SetRankImage(int rank) =>
        RankImage.Source = LoadRemoteImage($"{LauncherConfig.HttpBaseUrl}assets/ranks/{Math.Max(1, rank)}.png");

    private static ImageSource? LoadRemoteImage(string url)
    {
        // Only absolute http or https addresses are loaded; anything else returns null, like a
        // failed load. Only exceptions from the constructor are caught, because the remote
        // download happens later.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return null;
        try
        {
            return new BitmapImage(uri);
        }
        catch
        {
            return null;
        }
    }

    private void ShowSettingsError(string message)
    {
        SettingsStatusText.Foreground = ErrorBrush;
        SettingsStatusText.Text = message;
    }

    private static void OpenSafeHttpUrl(string url)
    {
        // Anything other than an absolute, non-UNC http or https address is ignored without a
        // message.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.IsUnc || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return;
        try
        {
            // Shell execution hands the address to the default browser. Start failures are
            // swallowed.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch { }
    }

    /// <summary>
    /// Logging never throws into the caller; every I/O error is swallowed. CreateDirectory does
    /// nothing when the folder already exists.
    /// </summary>
    private static async Task LogToFileAsync(string message)
    {
        try
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VortexLauncher");
            Directory.CreateDirectory(directory);
            await File.AppendAllTextAsync(Path.Combine(directory, "launcher.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>
    /// Clearing _token also ends StartSocialLinkPolling, whose loop runs only while a token is set.
    /// A failing SessionStore.Clear must not block the rest of the logout.
    /// </summary>
    private void Logout_Click(object sender, RoutedEventArgs e)
    {
        SoundService.Instance.PlayClick();
        _token = null;
        try { SessionStore.Clear(); } catch { }
        _supportTimer?.Stop();
        _paymentCheckTimer?.Stop();
        _runtimeUpdateTimer?.Stop();
        _runtimeUpdateTimer = null;
        _socialLinkPollCts?.Cancel();
        _pendingPaymentId = null;
        _shopLoaded = false;
        // This resets to a user role with no permissions, which hides every admin button.
        ApplyAdminAccess("user", []);
        PasswordBox.Clear();
        _twoFactorMode = false;
        ResetCodeBox.Clear();
        ApplyAuthModeUi();
        SupportMessagesList.ItemsSource = null;
        _attachedImageBase64 = null;
        SupportAttachmentImage.Source = null;
        SupportAttachmentPreview.Visibility = Visibility.Collapsed;
        _lastSupportMessageCount = _unreadSupportCount = 0;
        SupportUnreadBadge.Visibility = Visibility.Collapsed;
        HeaderWelcomePanel.Visibility = Visibility.Collapsed;
        LauncherView.Visibility = Visibility.Collapsed;
        AuthView.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Starting a new poll cancels the previous one. Each poll checks every 4 seconds and gives up
    /// after 15 minutes.
    /// </summary>
    private async void StartSocialLinkPolling(string provider)
    {
        _socialLinkPollCts?.Cancel();
        var cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(15));
        _socialLinkPollCts = cancellation;
        var telegram = provider == "telegram";
        string? startState = null;
        try
        {
            // Первый опрос сразу: он запоминает состояние, с которого начали (привязка могла уже быть).
            for (var first = true; _token is not null; first = false)
            {
                if (!first) await Task.Delay(TimeSpan.FromSeconds(4), cancellation.Token);
                ProfileInfo? profile;
                try
                {
                    profile = (await _api.GetProfileAsync(_token, _hwid, cancellation.Token)).Data;
                }
                catch (Exception) when (!cancellation.IsCancellationRequested)
                {
                    // continue runs the loop increment, so a failed request is retried after the
                    // usual 4-second delay.
                    continue;
                }

                if (profile is null) continue;
                var linked = telegram ? profile.TelegramLinked : profile.DiscordLinked;
                var state = $"{linked}|{(telegram ? profile.TelegramUsername : profile.DiscordUsername)}";
                // The first successful response becomes the baseline. Only a later linked state
                // that differs from it ends the poll, so an account already linked at the start
                // needs a new username to finish early.
                if ((startState ??= state) == state || !linked) continue;

                if (telegram)
                {
                    UpdateTelegramLinkUi(true, profile.TelegramUsername);
                    // This copies the text UpdateTelegramLinkUi just set, so it must run after
                    // that call.
                    PostRegisterSecurityStatus.Text = SettingsTgStatusText.Text;
                }
                else
                {
                    UpdateDiscordLinkUi(true, profile.DiscordUsername);
                }
                SettingsStatusText.Foreground = SuccessBrush;
                SettingsStatusText.Text = (telegram ? "Telegram" : "Discord") + " привязан к аккаунту";
                SoundService.Instance.PlayReady();
                return;
            }
        }
        catch (OperationCanceledException) { }
    }
}
