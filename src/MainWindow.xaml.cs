/*
 * Runs the launcher's main window. The constructor wires the API-backed services, restores saved
 * preferences into the controls, hooks tray restore and shutdown cleanup, and starts an 8-second
 * network poll. On load it sizes the window and runs InitializeAsync, which shows the launcher
 * update view if an update exists and otherwise moves on to session restore; the skip and postpone
 * buttons continue from that view. A two-minute runtime timer rechecks the launcher and the game.
 * The game check compares a locally stored client version with the server manifest and downloads
 * any missing files.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using JalraVo.Models;
using Microsoft.Win32;
using JalraVo.Services;

namespace JalraVo;

public partial class MainWindow : Window
{
    private readonly LauncherApiClient _api;
    private readonly GameInstallService _gameInstaller = new();
    private readonly LauncherUpdateService _launcherUpdater = new();
    private readonly ArmoryCatalogService _armoryCatalog = new();
    /// <summary>
    /// Computed once per window by HwidProvider.Get and kept for the window's lifetime.
    /// </summary>
    private readonly string _hwid = HwidProvider.Get();
    /// <summary>
    /// Permission names are matched case-insensitively, so "Admin" and "admin" count as one entry.
    /// </summary>
    private readonly HashSet<string> _permissions = new(StringComparer.OrdinalIgnoreCase);
    private readonly DiscordRpcService _discordRpc = new(null);
    private readonly VortexGuardService _guardService;
    private readonly VortexGameBridge _gameBridge;
    /// <summary>
    /// Set first thing in the Closed handler; asynchronous callbacks check it so they don't touch
    /// the UI after the window has closed.
    /// </summary>
    private bool _isClosing;
    private bool _sendingSupportMessage;
    private bool _isRecharging;
    private bool _isActivatingPin;
    private bool _hasLiveOnlineCount;
    private int _paymentCheckAttempts;
    private bool _isUpdatingNetwork;
    private bool _isCheckClientBusy;
    private bool _isAdminActionBusy;
    private bool _registerMode;
    private string? _token;
    private GameManifest? _gameManifest;
    private bool _gameReady;
    private LauncherUpdateManifest? _launcherUpdate;
    private CancellationTokenSource? _gameRefreshCancellation;
    /// <summary>
    /// CheckForGameUpdateAsync treats a non-null value as a running download and skips its check.
    /// </summary>
    private CancellationTokenSource? _gameDownloadCancellation;
    private TaskCompletionSource<bool>? _confirmationSource;
    private AdminPlayer? _selectedAdminPlayer;
    private DispatcherTimer? _runtimeUpdateTimer;
    /// <summary>
    /// Holds files found by the last check that are still to be downloaded; while the list is
    /// non-empty, a matching version does not mark the game ready.
    /// </summary>
    private List<GameManifestFile> _pendingGameFiles = [];
    private long _rubBalance;
    private PaymentSettingsInfo? _paymentSettings;
    private AdminPaymentSettings? _loadedPaymentSettings;
    private bool _resetPasswordMode;
    private bool _twoFactorMode;
    private ShopOffer? _selectedShopItem;
    private DispatcherTimer? _supportTimer;
    private string? _pendingPaymentId;
    private System.Windows.Threading.DispatcherTimer? _paymentCheckTimer;
    private DispatcherTimer _networkTimer;
    private TrayIconService? _trayIcon;
    private bool _wasServerOffline;
    private string? _cachedRegion;
    private CancellationTokenSource? _socialLinkPollCts;
    private bool _shopLoaded;
    private ShopOffer? _selectedAdminOffer;
    private string? _attachedImageBase64;
    private int _lastSupportMessageCount;
    private int _unreadSupportCount;
    private AdminPinModel? _editingPin;

    public MainWindow()
    {
        InitializeComponent();
        // _api must exist before the guard service and the game bridge, because both take it in
        // their constructors.
        _api = new LauncherApiClient();
        _guardService = new VortexGuardService(_api);
        _gameBridge = new VortexGameBridge(_api, _armoryCatalog);

        // The violation event may be raised off the UI thread. _isClosing is tested before
        // dispatching and again inside the callback, because the window can close between the two.
        _guardService.ViolationOccurred += (type, details) =>
        {
            if (_isClosing || Dispatcher.HasShutdownStarted) return;
            Dispatcher.InvokeAsync(() =>
            {
                if (_isClosing) return;
                RestoreFromTray();
                ShowNotification($"VortexGuard зафиксировал угрозу безопасности:\n{details}\nИгра была немедленно закрыта.", "БЕЗОПАСНОСТЬ", "🛑");
            });
        };
        GamePathBox.Text = _gameInstaller.InstallDirectory;

        // Restore preferences
        var prefs = LauncherPreferences.Load();
        RememberSessionBox.IsChecked = prefs.RememberSession;
        SoundEnabledBox.IsChecked = prefs.SoundEnabled;
        SoundService.Instance.Enabled = prefs.SoundEnabled;
        MinimizeOnLaunchBox.IsChecked = prefs.MinimizeOnLaunch;
        HighPriorityLaunchBox.IsChecked = prefs.HighPriorityGame;
        // Only "English", in any letter case, selects index 1; any other stored language selects
        // index 0.
        LanguageBox.SelectedIndex = string.Equals(prefs.Language, "English", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        SelectSpeedLimitComboItem(prefs.SpeedLimitMb);
        // Megabytes become bytes per second in long arithmetic, so 5 gives 5 × 1024 × 1024 =
        // 5,242,880. A value of 0 or less gives 0.
        _gameInstaller.SpeedLimitBytesPerSec = prefs.SpeedLimitMb > 0 ? prefs.SpeedLimitMb * 1024L * 1024L : 0L;

        CurrentVersionText.Text = $"Vortex Launcher  {GetCurrentVersion()}";

        // System tray
        _trayIcon = new TrayIconService(this);
        _trayIcon.TrayClicked += RestoreFromTray;
        // Timers are stopped and pending game work is cancelled before the services are disposed,
        // so no tick or download continuation runs against a disposed service.
        Closed += (_, _) =>
        {
            _isClosing = true;
            _networkTimer?.Stop();
            _supportTimer?.Stop();
            _paymentCheckTimer?.Stop();
            _gameRefreshCancellation?.Cancel();
            _gameDownloadCancellation?.Cancel();
            _gameBridge?.Dispose();
            _guardService?.Dispose();
            _trayIcon?.Dispose();
            _discordRpc.Dispose();
        };

        // Any exception from sizing or initialization is swallowed here, including exceptions
        // raised when the window closes mid-startup.
        Loaded += async (_, _) =>
        {
            try
            {
                ApplyResponsiveWindowSize();
                await InitializeAsync();
            }
            catch 
            {
                // App was closed while initializing
            }
        };

        // The network poll starts in the constructor, before Loaded fires. Each tick's exceptions
        // are swallowed so a failed poll never stops the timer.
        _networkTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(8)
        };
        _networkTimer.Tick += async (_, _) =>
        {
            try
            {
                await UpdateNetworkStatusAsync();
            }
            catch (Exception)
            {
                // Ignore UI issues during shutdown or background polling.
            }
        };
        _networkTimer.Start();
    }

    /// <summary>
    /// Called from the tray icon and from the guard-violation handler. Dispatcher.Invoke runs the
    /// body synchronously on the UI thread, and the IsLoaded check skips restoring a window that is
    /// not loaded.
    /// </summary>
    private void RestoreFromTray()
    {
        if (_isClosing) return;
        try
        {
            Dispatcher.Invoke(() =>
            {
                if (_isClosing || !IsLoaded) return;
                _trayIcon?.Hide();
                Show();
                // The window is returned to Normal before ApplyResponsiveWindowSize runs, so the
                // size is applied to a restored window, not a minimized one.
                WindowState = WindowState.Normal;
                ApplyResponsiveWindowSize();
                ShowInTaskbar = true;
                Activate();
                SoundService.Instance.PlayTab();
            });
        }
        catch
        {
            // Ignore tray double-clicks while the launcher is shutting down.
        }
    }


    // ---------------- Launcher update gate ----------------

    private async Task InitializeAsync()
    {
        // Clean up leftover files from a previous updater run.
        CleanupUpdaterArtifacts();

        // When an update is found, the method returns without restoring the session;
        // SkipUpdate_Click or PostponeUpdate_Click resume that path later.
        try
        {
            var update = await _launcherUpdater.CheckAsync();
            _launcherUpdate = update;
            if (update is not null)
            {
                UpdateVersionText.Text = $"Версия {update.Version}";
                UpdateView.Visibility = Visibility.Visible;
                return;
            }
        }
        catch
        {
            // Offline/server outage: proceed to login. Players can re-check later.
        }

        await TryRestoreSessionAsync();
    }

    /// <summary>
    /// This is an async void event handler, so exceptions from TryRestoreSessionAsync are not
    /// caught here.
    /// </summary>
    private async void SkipUpdate_Click(object sender, RoutedEventArgs e)
    {
        SoundService.Instance.PlayClick();
        // Remember the skipped version so it won't show again until a new one drops.
        if (_launcherUpdate is not null)
            LauncherUpdateService.MarkVersionAsSkipped(_launcherUpdate.Version);
        UpdateView.Visibility = Visibility.Collapsed;
        await TryRestoreSessionAsync();
    }

    private void PostponeUpdate_Click(object sender, RoutedEventArgs e)
    {
        SoundService.Instance.PlayClick();
        UpdateView.Visibility = Visibility.Collapsed;

        // Ensure we react to pending session restoration when returning from prompt without skipping
        if (AuthView.Visibility == Visibility.Visible && _token is null)
        {
            // The task is discarded, so the click handler returns immediately while the restore
            // continues.
            _ = TryRestoreSessionAsync();
        }
    }

    // ---------------- Runtime update checker ----------------

    private void StartRuntimeUpdateChecker()
    {
        // Repeated calls leave a single timer running.
        if (_runtimeUpdateTimer is not null) return;

        _runtimeUpdateTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(2) };
        // Each tick finishes the launcher check before it starts the game check.
        _runtimeUpdateTimer.Tick += async (_, _) =>
        {
            await CheckForRuntimeLauncherUpdateAsync();
            await CheckForGameUpdateAsync();
        };
        _runtimeUpdateTimer.Start();
    }

    /// <summary>
    /// Reads the trimmed contents of client_version.txt under LocalApplicationData\VortexLauncher.
    /// If the file is missing or cannot be read, it returns an empty string.
    /// </summary>
    private string GetLocalGameVersion()
    {
        try
        {
            var baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VortexLauncher");
            var versionFile = Path.Combine(baseDir, "client_version.txt");
            if (File.Exists(versionFile))
            {
                return File.ReadAllText(versionFile).Trim();
            }
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Creates the folder if needed and overwrites the file. Write failures are ignored, so the
    /// next check compares against the old value again.
    /// </summary>
    private void SetLocalGameVersion(string version)
    {
        try
        {
            var baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VortexLauncher");
            Directory.CreateDirectory(baseDir);
            var versionFile = Path.Combine(baseDir, "client_version.txt");
            File.WriteAllText(versionFile, version);
        }
        catch { }
    }

    private async Task CheckForGameUpdateAsync()
    {
        try
        {
            // Skips the check while a download or a verification refresh is in progress, so two
            // checks never modify _pendingGameFiles at the same time.
            if (_gameDownloadCancellation is not null || _gameVerificationRefreshInFlight)
            {
                return;
            }

            // Reading HasExited can throw for processes the launcher cannot inspect. Such
            // processes count as not running, and every process handle is disposed afterwards.
            Process[] gameProcesses = Process.GetProcessesByName("Game");
            bool gameRunning = gameProcesses.Any(p =>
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
            foreach (Process process in gameProcesses) process.Dispose();
            if (gameRunning)
            {
                return;
            }

            var gameExe = Path.Combine(_gameInstaller.InstallDirectory, LauncherConfig.GameExecutable);
            // With no executable installed, the check only switches the button to its download
            // label and leaves installation to the player.
            if (!File.Exists(gameExe))
            {
                _gameReady = false;
                PlayButton.Content = "↓  СКАЧАТЬ";
                return;
            }

            var manifest = await _gameInstaller.GetManifestAsync();
            var localVersion = GetLocalGameVersion();
            _gameManifest = manifest;

            // The version comparison ignores letter case. For example, local "1.2" against
            // manifest "1.3" with 4 missing files shows "(4 файлов)", downloads them, then stores
            // "1.3".
            if (!string.Equals(localVersion, manifest.Version, StringComparison.OrdinalIgnoreCase))
            {
                _pendingGameFiles = await _gameInstaller.FindFilesToDownloadAsync(manifest);
                if (_pendingGameFiles.Count > 0)
                {
                    DownloadPanel.Visibility = Visibility.Visible;
                    DownloadStatusText.Text = $"Обнаружено обновление ({_pendingGameFiles.Count} файлов). Загрузка...";
                    PlayButton.Content = "ОБНОВЛЕНИЕ...";
                    await DownloadGameAsync();
                }
                // The new version is written only after DownloadGameAsync returns. It is also
                // written when no files differed.
                SetLocalGameVersion(manifest.Version);
                _gameReady = true;
                PlayButton.Content = "▶  ИГРАТЬ";
                PlayButton.IsEnabled = true;
                return;
            }

            // Версии совпадают, но файлы, которые нашла проверка, ещё ждут загрузки.
            _gameReady = _pendingGameFiles.Count == 0;
            UpdateGameVerificationButtons(true);
        }
        catch
        {
            // On any failure, such as the manifest being unreachable, an installed executable is
            // still marked playable, so an outage does not block launching.
            if (File.Exists(Path.Combine(_gameInstaller.InstallDirectory, LauncherConfig.GameExecutable)))
            {
                _gameReady = true;
                PlayButton.Content = "▶  ИГРАТЬ";
                PlayButton.IsEnabled = true;
            }
        }
    }
}
