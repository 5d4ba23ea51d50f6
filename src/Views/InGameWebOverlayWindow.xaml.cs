using System;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace JalraVo
{
    public partial class InGameWebOverlayWindow : Window
    {
        /// <summary>
        /// The token is added only to https URLs on exactly this host.
        /// </summary>
        private const string PortalHost = "game-portal.example";

        private string _targetUrl;
        /// <summary>
        /// At most one overlay is reused through ShowOverlay. It is cleared when that window
        /// closes.
        /// </summary>
        private static InGameWebOverlayWindow? _activeInstance;

        private bool _isMaximizedCard;

        public InGameWebOverlayWindow(string url)
        {
            InitializeComponent();
            _targetUrl = string.IsNullOrWhiteSpace(url) ? "https://game-portal.example" : url;

            // Динамический расчет размера в зависимости от разрешения экрана пользователя
            Loaded += async (_, _) =>
            {
                // The card is sized before the browser starts, so the loading view already has its
                // final size.
                ApplyResponsiveSize();
                await InitBrowserAsync();
            };
        }

        private void ApplyResponsiveSize()
        {
            // Width is 94% of the screen, at least min(1360, screen) and at most 1820: 1920 →
            // 1804.8, 1280 → 1280, 2560 → 1820.
            double screenWidth = SystemParameters.PrimaryScreenWidth;
            double screenHeight = SystemParameters.PrimaryScreenHeight;

            // Растягиваем мод на 94% ширины и 94% высоты экрана игрока
            double targetWidth = Math.Min(1820, Math.Max(Math.Min(1360, screenWidth), screenWidth * 0.94));
            // Height works the same way with 780 and 1020: 1080 → 1015.2, 768 → 768, 1440 → 1020.
            double targetHeight = Math.Min(1020, Math.Max(Math.Min(780, screenHeight), screenHeight * 0.94));

            ModalCard.Width = targetWidth;
            ModalCard.Height = targetHeight;
        }

        public static void ShowOverlay(string url)
        {
            // This can be called from any thread. It blocks until the UI thread has run it, and
            // does nothing without an Application.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                // A window is reused only once loaded. Otherwise a new one is created.
                if (_activeInstance != null && _activeInstance.IsLoaded)
                {
                    _activeInstance.NavigateTo(url);
                    _activeInstance.Activate();
                }
                else
                {
                    _activeInstance = new InGameWebOverlayWindow(url);
                    _activeInstance.Closed += (_, _) => _activeInstance = null;
                    _activeInstance.Show();
                    _activeInstance.Activate();
                }
            });
        }

        public void NavigateTo(string url)
        {
            try
            {
                // The raw URL is stored so that an InitBrowserAsync still in progress navigates to
                // the latest request.
                _targetUrl = url;
                string cleaned = CleanUrl(url);
                string? token = Services.SessionStore.Load();

                // An existing "token=" stops a second one. "…/shop" gets "?token=…", and
                // "…/shop?a=1" gets "&token=…".
                if (!string.IsNullOrWhiteSpace(token) && IsPortalUrl(cleaned) && !cleaned.Contains("token=", StringComparison.OrdinalIgnoreCase))
                {
                    var sep = cleaned.Contains('?') ? "&" : "?";
                    cleaned = cleaned + sep + "token=" + Uri.EscapeDataString(token);
                }

                // Before the browser is ready, navigation is left to InitBrowserAsync.
                if (Browser.CoreWebView2 != null)
                {
                    Browser.CoreWebView2.Navigate(cleaned);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не удалось открыть страницу: " + ex.Message, "Vortex In-Game Web", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private static bool IsPortalUrl(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var uri)
                && uri.Scheme == Uri.UriSchemeHttps
                && string.Equals(uri.Host, PortalHost, StringComparison.OrdinalIgnoreCase);
        }

        private static string CleanUrl(string? rawUrl)
        {
            if (string.IsNullOrWhiteSpace(rawUrl)) return "https://game-portal.example";

            // Quotes are stripped from links passed as shell arguments.
            string cleaned = rawUrl.Trim().Trim('"', '\'');

            // Глубокий парсинг вложенности параметра url=... в кастомных схемах протокола
            int urlParamIndex = cleaned.IndexOf("?url=", StringComparison.OrdinalIgnoreCase);
            if (urlParamIndex < 0) urlParamIndex = cleaned.IndexOf("&url=", StringComparison.OrdinalIgnoreCase);
            if (urlParamIndex >= 0)
            {
                string extracted = cleaned.Substring(urlParamIndex + 5);
                extracted = Uri.UnescapeDataString(extracted);
                if (!extracted.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                    !extracted.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    extracted = "https://" + extracted.TrimStart('/');
                }
                return extracted;
            }

            // Убираем callback-хвосты Vortex:// коллбеков
            if (cleaned.StartsWith("vortex://", StringComparison.OrdinalIgnoreCase))
            {
                cleaned = cleaned.Substring("vortex://".Length);
            }
            else if (cleaned.StartsWith("vortex:", StringComparison.OrdinalIgnoreCase))
            {
                cleaned = cleaned.Substring("vortex:".Length);
            }

            // "open/" and "open?" go before the bare "open" for the same reason.
            if (cleaned.StartsWith("open/", StringComparison.OrdinalIgnoreCase))
            {
                cleaned = cleaned.Substring("open/".Length);
            }
            else if (cleaned.StartsWith("open?", StringComparison.OrdinalIgnoreCase))
            {
                cleaned = cleaned.Substring("open?".Length);
            }
            else if (cleaned.StartsWith("open", StringComparison.OrdinalIgnoreCase))
            {
                cleaned = cleaned.Substring("open".Length);
            }

            // Полную ссылку не раскодируем: закодированные значения её параметров должны дойти до страницы как есть.
            cleaned = cleaned.TrimStart('/');
            if (!cleaned.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !cleaned.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                cleaned = Uri.UnescapeDataString(cleaned).TrimStart('/');

            // An empty or bare "open" remainder opens the portal home.
            if (string.IsNullOrWhiteSpace(cleaned) || cleaned.Equals("open", StringComparison.OrdinalIgnoreCase))
            {
                return "https://game-portal.example";
            }

            if (!cleaned.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !cleaned.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // Every battle-pass link goes to one fixed page, and any rest of its path is
                // dropped.
                if (cleaned.StartsWith("vortexbattlepass", StringComparison.OrdinalIgnoreCase) ||
                    cleaned.StartsWith("battlepass", StringComparison.OrdinalIgnoreCase))
                {
                    cleaned = "https://game-portal.example/vortexbattlepass";
                }
                else if (!cleaned.Contains('.'))
                {
                    cleaned = "https://game-portal.example/" + cleaned.TrimStart('/');
                }
                else
                {
                    cleaned = "https://" + cleaned;
                }
            }

            return cleaned;
        }

        private async Task InitBrowserAsync()
        {
            try
            {
                // This fixed profile folder keeps portal localStorage between overlays.
                var userData = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "VortexLauncher", "WebView2Data"
                );
                System.IO.Directory.CreateDirectory(userData);

                var env = await CoreWebView2Environment.CreateAsync(null, userData);
                await Browser.EnsureCoreWebView2Async(env);

                Browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
                Browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
                Browser.CoreWebView2.Settings.IsZoomControlEnabled = false;

                var localStorageJwt = Services.SessionStore.Load();
                if (!string.IsNullOrWhiteSpace(localStorageJwt))
                {
                    try
                    {
                        // This runs before page scripts in every document. JSON serialization
                        // quotes and escapes the host and token for JavaScript. localStorage
                        // access can throw, hence the JS try.
                        var initScript = $"try {{ if (location.protocol === 'https:' && location.hostname === {JsonSerializer.Serialize(PortalHost)}) {{ localStorage.setItem('vortex_token', {JsonSerializer.Serialize(localStorageJwt)}); }} }} catch(e) {{}}";
                        await Browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(initScript);
                    }
                    catch { }
                }

                // This is registered before the first Navigate, so the first completion hides the
                // loader. It rewrites the token only if the page removed it.
                Browser.CoreWebView2.NavigationCompleted += async (_, args) =>
                {
                    LoadingOverlay.Visibility = Visibility.Collapsed;

                    if (!string.IsNullOrWhiteSpace(localStorageJwt))
                    {
                        try
                        {
                            var verifyScript = $"try {{ if (location.protocol === 'https:' && location.hostname === {JsonSerializer.Serialize(PortalHost)} && !localStorage.getItem('vortex_token')) {{ localStorage.setItem('vortex_token', {JsonSerializer.Serialize(localStorageJwt)}); }} }} catch(e) {{}}";
                            await Browser.CoreWebView2.ExecuteScriptAsync(verifyScript);
                        }
                        catch { }
                    }
                };

                // _targetUrl is read after the awaits, so it picks up NavigateTo calls made
                // meanwhile.
                string cleanedTarget = CleanUrl(_targetUrl);
                if (!string.IsNullOrWhiteSpace(localStorageJwt) && IsPortalUrl(cleanedTarget) && !cleanedTarget.Contains("token=", StringComparison.OrdinalIgnoreCase))
                {
                    var sep = cleanedTarget.Contains('?') ? "&" : "?";
                    cleanedTarget = cleanedTarget + sep + "token=" + Uri.EscapeDataString(localStorageJwt);
                }

                Browser.CoreWebView2.Navigate(cleanedTarget);
            }
            catch (Exception ex)
            {
                LoadingOverlay.Visibility = Visibility.Collapsed;
                MessageBox.Show("Ошибка инициализации браузера: " + ex.Message, "Vortex In-Game Web", MessageBoxButton.OK, MessageBoxImage.Warning);
                // The window closes when the browser cannot start.
                Close();
            }
        }

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            _isMaximizedCard = !_isMaximizedCard;

            if (_isMaximizedCard)
            {
                // Разворачиваем Vortex строго на весь игровой экран
                ModalCard.Width = double.NaN;
                // NaN means Auto, so the Stretch alignments below can fill the window.
                ModalCard.Height = double.NaN;
                ModalCard.HorizontalAlignment = HorizontalAlignment.Stretch;
                ModalCard.VerticalAlignment = VerticalAlignment.Stretch;
                ModalCard.Margin = new Thickness(0);
                ModalCard.CornerRadius = new CornerRadius(0);
                MaximizeButton.Content = "🗗";
            }
            else
            {
                ModalCard.HorizontalAlignment = HorizontalAlignment.Center;
                ModalCard.VerticalAlignment = VerticalAlignment.Center;
                ModalCard.CornerRadius = new CornerRadius(14);
                // This restores fixed sizes in place of the NaN set when maximizing.
                ApplyResponsiveSize();
                MaximizeButton.Content = "🗖";
            }
        }

        private void Backdrop_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        private void Card_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marks the click handled so it does not bubble to enclosing elements.
            e.Handled = true;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        }
    }
}
