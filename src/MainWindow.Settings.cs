using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using JalraVo.Services;

namespace JalraVo;

public partial class MainWindow
{
    private void SavePreferences_Changed(object sender, RoutedEventArgs e)
    {
        // Changing the checkboxes and combo while the constructor restores preferences fires this
        // handler before the window has loaded. Returning early here keeps a half-restored state
        // from being saved over the stored preferences.
        if (!IsLoaded) return;
        // If the Tag is missing or not a number, TryParse leaves speedLimitMb at 0, which the next
        // lines treat as no limit.
        int.TryParse((DownloadSpeedLimitBox.SelectedItem as ComboBoxItem)?.Tag?.ToString(), out var speedLimitMb);
        var prefs = new LauncherPreferences(
            RememberSessionBox.IsChecked == true,
            (LanguageBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Русский",
            SoundEnabledBox.IsChecked == true,
            MinimizeOnLaunchBox.IsChecked == true,
            HighPriorityLaunchBox.IsChecked == true,
            speedLimitMb);
        // Sound and the speed cap are applied before Save, so they take effect for this session
        // even if writing the preferences fails.
        SoundService.Instance.Enabled = prefs.SoundEnabled;
        // The limit is stored in megabytes and the installer takes bytes, for example 5 becomes 5
        // * 1024 * 1024 = 5,242,880. The long literals keep the multiplication from overflowing
        // int. Zero or a negative value is passed as 0. The constructor does the same conversion,
        // so keep the two in step.
        _gameInstaller.SpeedLimitBytesPerSec = prefs.SpeedLimitMb > 0 ? prefs.SpeedLimitMb * 1024L * 1024L : 0L;
        try
        {
            prefs.Save();
        }
        catch (Exception ex)
        {
            ShowSettingsError("Не удалось сохранить настройки: " + ex.Message);
        }
    }

    private async void ChangeInstallFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Папка установки игры", InitialDirectory = _gameInstaller.InstallDirectory };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            _gameInstaller.SetInstallDirectory(dialog.FolderName);
            GamePathBox.Text = _gameInstaller.InstallDirectory;
            SettingsStatusText.Foreground = SuccessBrush;
            SettingsStatusText.Text = "Папка установки: " + _gameInstaller.InstallDirectory;
            // The game state is refreshed because the files found in the new folder may differ
            // from the old one.
            await RefreshGameStateAsync(true);
        }
        catch (Exception ex)
        {
            ShowSettingsError(ex.Message);
        }
    }

    private async void CleanCache_Click(object sender, RoutedEventArgs e)
    {
        SoundService.Instance.PlayClick();
        // The cache cleanup runs on a pool thread so the window keeps responding while files are
        // deleted.
        var (deleted, freedBytes) = await Task.Run(_gameInstaller.CleanGameAndShaderCache);
        SettingsStatusText.Foreground = SuccessBrush;
        SettingsStatusText.Text = $"Кэш очищен: удалено файлов {deleted:N0}, освобождено {FormatBytes(freedBytes)}";
    }

    private void OpenScreenshots_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo(_gameInstaller.GetScreenshotsFolder()) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ShowSettingsError(ex.Message);
        }
    }

    private async void SettingsTgLink_Click(object sender, RoutedEventArgs e) => await StartTelegramLinkAsync();

    private async void PostRegisterTgLink_Click(object sender, RoutedEventArgs e)
    {
        await StartTelegramLinkAsync();
        // Whatever the link attempt left in the Telegram status, success or error, is mirrored
        // onto the post-registration overlay along with its colour.
        PostRegisterSecurityStatus.Text = SettingsTgStatusText.Text;
        PostRegisterSecurityStatus.Foreground = SettingsTgStatusText.Foreground;
        PostRegisterSecurityStatus.Visibility = Visibility.Visible;
    }

    private void ClosePostRegisterSecurity_Click(object sender, RoutedEventArgs e) =>
        PostRegisterSecurityOverlay.Visibility = Visibility.Collapsed;

    private async Task StartTelegramLinkAsync()
    {
        // Linking needs a session token, so without one nothing happens and no error is shown.
        if (string.IsNullOrWhiteSpace(_token)) return;
        SettingsTgLinkButton.IsEnabled = false;
        try
        {
            var response = await _api.TelegramLinkStartAsync(_token, _hwid);
            if (!response.IsSuccess || response.Data is null)
            {
                ShowSettingsError(response.Message ?? "Не удалось создать код привязки Telegram.");
                // The error text set by ShowSettingsError is copied so the Telegram status shows
                // the same failure.
                SettingsTgStatusText.Text = SettingsStatusText.Text;
                return;
            }

            bool copied = true;
            // The clipboard can throw when another process holds it open. Failing to copy only
            // changes the wording of the message, because the code is still displayed.
            try { Clipboard.SetText(response.Data.Code); } catch { copied = false; }
            OpenSafeHttpUrl(response.Data.DeepLink);

            SettingsTgStatusText.Foreground = new SolidColorBrush(Color.FromRgb(245, 176, 65));
            SettingsTgStatusText.Text = $"Отправьте боту @{response.Data.BotUsername.TrimStart('@')} код {response.Data.Code}{(copied ? " (код скопирован в буфер)" : "")}";
            SettingsStatusText.Foreground = SuccessBrush;
            SettingsStatusText.Text = "Код " + response.Data.Code + (copied ? " скопирован!" : ":") + " Отправьте его боту Vortex в Telegram";

            // Polling starts only after a code has been issued and shown, so a failed request
            // never starts it.
            StartSocialLinkPolling("telegram");
        }
        catch (Exception ex)
        {
            ShowSettingsError(ex.Message);
        }
        finally
        {
            // The button is re-enabled in finally so an exception cannot leave it disabled.
            SettingsTgLinkButton.IsEnabled = true;
        }
    }

    private async void SettingsTgUnlink_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_token)) return;
        SettingsTgUnlinkButton.IsEnabled = false;
        try
        {
            var response = await _api.TelegramUnlinkAsync(_token, _hwid);
            if (!response.IsSuccess)
            {
                ShowSettingsError(response.Message ?? "Не удалось отвязать Telegram.");
                return;
            }

            UpdateTelegramLinkUi(false, "");
            SettingsStatusText.Foreground = SuccessBrush;
            SettingsStatusText.Text = "Telegram отвязан от аккаунта";
        }
        catch (Exception ex)
        {
            ShowSettingsError(ex.Message);
        }
        finally
        {
            SettingsTgUnlinkButton.IsEnabled = true;
        }
    }
}
