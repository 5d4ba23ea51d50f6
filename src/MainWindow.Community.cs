/*
 * Partial MainWindow code that drives the community-facing panels: the news feed, the support chat
 * with image attachments, the admin pin-code and payment-settings editors, the referral program,
 * and opening the leaderboard. Each panel calls the _api service with the session token and _hwid,
 * then either binds the returned data to controls or writes a status message; several loaders
 * return at once when _token is null. The support chat is polled every five seconds, and new admin
 * replies are found by comparing the message count with the previous poll. The file picker,
 * clipboard paste, remove and send all share _attachedImageBase64, while _editingPin switches the
 * pin form between create and update.
 */
namespace JalraVo;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using JalraVo.Services;
using JalraVo.Models;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

public partial class MainWindow
{
    /// <summary>
    /// Shows the list only when the call succeeded and returned at least one item. An unsuccessful
    /// reply, an empty list and a thrown exception all fall back to the empty state, so exactly one
    /// of the two controls ends up visible.
    /// </summary>
    private async Task LoadNewsAsync()
    {
        try
        {
            var resp = await _api.GetNewsAsync();
            if (resp.IsSuccess && resp.Data != null && resp.Data.News.Count > 0)
            {
                NewsItemsControl.ItemsSource = resp.Data.News;
                NewsItemsControl.Visibility = Visibility.Visible;
                NewsEmptyState.Visibility = Visibility.Collapsed;
            }
            else
            {
                NewsItemsControl.Visibility = Visibility.Collapsed;
                NewsEmptyState.Visibility = Visibility.Visible;
            }
        }
        catch (Exception)
        {
            NewsItemsControl.Visibility = Visibility.Collapsed;
            NewsEmptyState.Visibility = Visibility.Visible;
        }
    }

    private void StartSupportTimer()
    {
        // Stopping the previous timer before replacing it keeps repeated calls from leaving two
        // timers ticking and polling twice.
        _supportTimer?.Stop();
        _supportTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(5)
        };
        // DispatcherTimer ticks run on the UI thread, so the handler may touch controls. Ticks
        // pass silent: true so background refreshes never yank the scroll position to the bottom.
        _supportTimer.Tick += async (_, _) => await LoadSupportMessagesAsync(silent: true);
        _supportTimer.Start();
    }

    private void StopSupportTimer()
    {
        // Only pauses polling; StartSupportTimer builds a fresh timer when the page is shown
        // again.
        _supportTimer?.Stop();
    }

    private async Task LoadSupportMessagesAsync(bool silent = false)
    {
        // Without a session token there is nothing to fetch, and the method leaves the current
        // list untouched.
        if (_token == null) return;
        try
        {
            var resp = await _api.SupportGetMessagesAsync(_token, _hwid);
            if (resp.IsSuccess && resp.Data != null)
            {
                var messages = resp.Data.Messages;
                // The whole list is rebound on every poll; the count saved below is the only state
                // carried between polls.
                SupportEmptyText.Visibility = messages.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                SupportMessagesList.ItemsSource = messages;

                // Оповещение при новом сообщении от администратора
                if (_lastSupportMessageCount > 0 && messages.Count > _lastSupportMessageCount)
                {
                    // Messages past the old count are treated as new. For example, if the old
                    // count is 4 and the reply holds 6 messages of which only the 6th is from an
                    // admin, the result is 1. The outer check skips the first load (count 0), so
                    // existing history never triggers a sound.
                    int newAdminMessages = messages.Skip(_lastSupportMessageCount).Count(m => m.IsAdmin);
                    if (newAdminMessages > 0)
                    {
                        SoundService.Instance.PlayNotification();
                        if (SupportPage.Visibility != Visibility.Visible)
                        {
                            // The badge only accumulates while the support page is hidden, and it
                            // shows "9+" once the total passes 9, e.g. 12 unread.
                            _unreadSupportCount += newAdminMessages;
                            SupportUnreadCountText.Text = _unreadSupportCount > 9 ? "9+" : _unreadSupportCount.ToString();
                            SupportUnreadBadge.Visibility = Visibility.Visible;
                        }
                    }
                }
                // The count is stored even when nothing was new, so the next poll compares against
                // this reply. A shorter list simply lowers the baseline.
                _lastSupportMessageCount = messages.Count;

                if (!silent)
                {
                    // Only explicit loads, such as after sending, jump to the newest message.
                    SupportMessagesScroll.ScrollToEnd();
                }
            }
        }
        catch { }
    }

    private void SupportAttachScreenshot_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = "Изображения (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp|Все файлы (*.*)|*.*",
            Title = "Выберите скриншот для отправки в техподдержку"
        };
        if (dlg.ShowDialog() == true)
        {
            // The chosen path goes through the same size check and preview logic as any other file
            // attachment.
            AttachImageFromFile(dlg.FileName);
        }
    }

    /// <summary>
    /// Reads the whole file into memory, stores it as Base64 for the next send, and builds a
    /// preview. Any read or decode error is reported through a notification instead of being
    /// thrown.
    /// </summary>
    private void AttachImageFromFile(string filePath)
    {
        try
        {
            var bytes = File.ReadAllBytes(filePath);
            // The limit is 8 × 1024 × 1024 = 8,388,608 raw bytes, checked before encoding; the
            // Base64 text sent afterwards is about a third larger.
            if (bytes.Length > 8 * 1024 * 1024)
            {
                ShowNotification("Размер скриншота не должен превышать 8 МБ", "СКРИНШОТ", "⚠");
                return;
            }
            _attachedImageBase64 = Convert.ToBase64String(bytes);
            
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.StreamSource = new MemoryStream(bytes);
            // OnLoad decodes all pixels during EndInit, so the bitmap no longer depends on the
            // MemoryStream afterwards.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            
            SupportAttachmentImage.Source = bitmap;
            SupportAttachmentFileName.Text = System.IO.Path.GetFileName(filePath);
            SupportAttachmentPreview.Visibility = Visibility.Visible;
            SoundService.Instance.PlayClick();
        }
        catch (Exception ex)
        {
            ShowNotification($"Ошибка прикрепления: {ex.Message}", "ОШИБКА", "⚠");
        }
    }

    private void SupportInputBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // PreviewKeyDown sees Ctrl+V before the TextBox does. An image on the clipboard is turned
        // into an attachment instead of being pasted.
        if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            if (Clipboard.ContainsImage())
            {
                var clipboardImage = Clipboard.GetImage();
                if (clipboardImage != null)
                {
                    try
                    {
                        // The clipboard bitmap is re-encoded as PNG so the uploaded bytes have a
                        // known format, whatever format the source used.
                        var encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(clipboardImage));
                        using var ms = new MemoryStream();
                        encoder.Save(ms);
                        var bytes = ms.ToArray();
                        if (bytes.Length > 8 * 1024 * 1024)
                        {
                            ShowNotification("Размер скриншота из буфера не должен превышать 8 МБ", "СКРИНШОТ", "⚠");
                            // Marking the event handled here and on success stops the TextBox from
                            // also running its own paste. When the clipboard holds no image, the
                            // event passes through and plain text pastes normally.
                            e.Handled = true;
                            return;
                        }
                        _attachedImageBase64 = Convert.ToBase64String(bytes);
                        SupportAttachmentImage.Source = clipboardImage;
                        // The name is only a label for the preview built from the current time;
                        // the send call passes just the text and the Base64 data.
                        SupportAttachmentFileName.Text = $"Снимок_{DateTime.Now:HH-mm-ss}.png";
                        SupportAttachmentPreview.Visibility = Visibility.Visible;
                        SoundService.Instance.PlayClick();
                        e.Handled = true;
                    }
                    catch { }
                }
            }
        }
    }

    private void SupportRemoveAttachment_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the Base64 field is what actually drops the attachment from the next send; the
        // preview reset is only visual.
        _attachedImageBase64 = null;
        SupportAttachmentImage.Source = null;
        SupportAttachmentPreview.Visibility = Visibility.Collapsed;
        SoundService.Instance.PlayClick();
    }

    private void SupportImage_Click(object sender, MouseButtonEventArgs e)
    {
        // The bound message's SafeImageUrl is preferred. A bitmap's own UriSource is used only
        // when the clicked element carries no such message, and both paths go through
        // OpenSafeHttpUrl.
        if (sender is FrameworkElement fe && fe.DataContext is SupportMessageItem msg && !string.IsNullOrWhiteSpace(msg.SafeImageUrl))
        {
            OpenSafeHttpUrl(msg.SafeImageUrl);
        }
        else if (sender is Image img && img.Source is BitmapImage bitmap)
        {
            if (bitmap.UriSource != null)
            {
                OpenSafeHttpUrl(bitmap.UriSource.AbsoluteUri);
            }
        }
    }

    private async void SupportInputBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Any Enter press sends, with no modifier check; the send method itself guards against
        // empty input and double sends.
        if (e.Key == Key.Enter)
        {
            await SendSupportMessageAsync();
        }
    }

    private async void SupportSendMessage_Click(object sender, RoutedEventArgs e)
    {
        await SendSupportMessageAsync();
    }

    private async Task SendSupportMessageAsync()
    {
        // _sendingSupportMessage blocks a second send while one is in flight, for example Enter
        // followed quickly by a click on the send button.
        if (_token == null || _sendingSupportMessage) return;
        var text = SupportInputBox.Text.Trim();
        // The attachment is captured once so the same value is both checked and sent.
        var image = _attachedImageBase64;
        // A message needs text or an image; a lone screenshot with an empty box is allowed.
        if (string.IsNullOrWhiteSpace(text) && string.IsNullOrWhiteSpace(image)) return;
        _sendingSupportMessage = true;
        try
        {
            var resp = await _api.SupportSendMessageAsync(_token, _hwid, text, image);
            if (resp.IsSuccess)
            {
                // Inputs are cleared only on success, so a failed send keeps the draft and the
                // attachment for another try.
                SupportInputBox.Text = "";
                _attachedImageBase64 = null;
                SupportAttachmentImage.Source = null;
                SupportAttachmentPreview.Visibility = Visibility.Collapsed;
                SoundService.Instance.PlayClick();
                // This reload is not silent, so the list scrolls to the message just sent.
                await LoadSupportMessagesAsync();
            }
            else
            {
                MessageBox.Show(this, resp.Message ?? "Не удалось отправить сообщение", "Чат", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Ошибка отправки", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Reset in finally so an exception cannot leave sending locked forever.
            _sendingSupportMessage = false;
        }
    }

    // ---- Admin Pin Code Panel ----

    private async void AdminPinsOpen_Click(object sender, RoutedEventArgs e)
    {
        // The panel is shown first so the loading status text is visible while the request runs.
        AdminPinsPanel.Visibility = Visibility.Visible;
        await LoadAdminPinsAsync();
    }

    private void AdminPinsClose_Click(object sender, RoutedEventArgs e)
    {
        AdminPinsPanel.Visibility = Visibility.Collapsed;
    }

    private async void AdminPinRefresh_Click(object sender, RoutedEventArgs e)
    {
        await LoadAdminPinsAsync();
    }

    /// <summary>
    /// Replaces the list binding with the server's current pins and shows the count. Failures only
    /// update the status line and keep the previous list.
    /// </summary>
    private async Task LoadAdminPinsAsync()
    {
        if (_token == null) return;
        AdminPinsStatusText.Text = "Загрузка пин-кодов...";
        try
        {
            var resp = await _api.AdminPinListAsync(_token, _hwid);
            if (resp.IsSuccess && resp.Data != null)
            {
                AdminPinsListBox.ItemsSource = resp.Data.Pins;
                AdminPinsStatusText.Text = $"Всего пин-кодов: {resp.Data.Pins.Count}";
            }
            else
            {
                AdminPinsStatusText.Text = resp.Message ?? "Ошибка";
            }
        }
        catch (Exception ex)
        {
            AdminPinsStatusText.Text = ex.Message;
        }
    }

    private void AdminPinEdit_Click(object sender, RoutedEventArgs e)
    {
        // The row button's Tag carries the pin model itself; both this and selecting a row lead to
        // the same edit mode.
        if (sender is Button btn && btn.Tag is AdminPinModel pin)
        {
            SetPinEditMode(pin);
        }
    }

    private void AdminPinsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (AdminPinsListBox.SelectedItem is AdminPinModel pin)
        {
            SetPinEditMode(pin);
        }
    }

    /// <summary>
    /// Fills the form from an existing pin and sets _editingPin, which makes submit send an update.
    /// The code box is locked because the code identifies the pin being updated.
    /// </summary>
    private void SetPinEditMode(AdminPinModel pin)
    {
        _editingPin = pin;
        AdminPinFormTitle.Text = "РЕДАКТИРОВАТЬ: " + pin.Code;
        AdminPinCodeLabel.Text = "Код пин-кода (зафиксирован):";
        AdminPinCodeBox.Text = pin.Code;
        AdminPinCodeBox.IsEnabled = false;

        // Populate currencies
        long rub = 0, cry = 0, crown = 0, game = 0;
        if (pin.Currencies != null)
        {
            // TryGetValue sets the out value to 0 when a key is missing, so absent currencies
            // display as 0.
            pin.Currencies.TryGetValue("rub", out rub);
            pin.Currencies.TryGetValue("cry_money", out cry);
            pin.Currencies.TryGetValue("crown_money", out crown);
            pin.Currencies.TryGetValue("game_money", out game);
        }
        AdminPinRubBox.Text = rub.ToString();
        AdminPinCryBox.Text = cry.ToString();
        AdminPinCrownBox.Text = crown.ToString();
        AdminPinGameBox.Text = game.ToString();

        // Populate items description and days
        if (pin.RawItems != null && pin.RawItems.Count > 0)
        {
            AdminPinItemBox.Text = string.Join(", ", pin.RawItems.Select(x => x.Name));
            // Only the first item's days are shown, and submit applies that one value to every
            // item. For example, items of 7 and 30 days display as 7.
            AdminPinItemDaysBox.Text = pin.RawItems[0].Days.ToString();
        }
        else if (pin.Items != null && pin.Items.Count > 0)
        {
            // Pins that only carry plain item names have no days to show, so 0 is used.
            AdminPinItemBox.Text = string.Join(", ", pin.Items);
            AdminPinItemDaysBox.Text = "0";
        }
        else
        {
            AdminPinItemBox.Text = "";
            AdminPinItemDaysBox.Text = "0";
        }

        AdminPinMaxActBox.Text = pin.MaxActivations.ToString();
        AdminPinSubmitButton.Content = "СОХРАНИТЬ ИЗМЕНЕНИЯ";
        AdminPinCancelEditButton.Visibility = Visibility.Visible;
        AdminPinsStatusText.Text = $"Редактирование пин-кода {pin.Code}";
    }

    private void AdminPinCancelEdit_Click(object sender, RoutedEventArgs e)
    {
        ResetPinForm();
    }

    /// <summary>
    /// Returns the form to create mode with default values, 0 for amounts and 1 for activations.
    /// </summary>
    private void ResetPinForm()
    {
        _editingPin = null;
        AdminPinFormTitle.Text = "СОЗДАТЬ ПИН-КОД";
        AdminPinCodeLabel.Text = "Код (пусто = сгенерировать)";
        AdminPinCodeBox.Text = "";
        AdminPinCodeBox.IsEnabled = true;

        AdminPinRubBox.Text = "0";
        AdminPinCryBox.Text = "0";
        AdminPinCrownBox.Text = "0";
        AdminPinGameBox.Text = "0";
        AdminPinItemBox.Text = "";
        AdminPinItemDaysBox.Text = "0";
        AdminPinMaxActBox.Text = "1";

        AdminPinSubmitButton.Content = "СОЗДАТЬ ПИН-КОД";
        AdminPinCancelEditButton.Visibility = Visibility.Collapsed;
        // Clearing the selection does not re-enter edit mode, because the SelectionChanged handler
        // ignores a null item.
        AdminPinsListBox.SelectedItem = null;
        AdminPinsStatusText.Text = "";
    }

    /// <summary>
    /// Validates the form, builds an anonymous payload and calls update or create depending on
    /// _editingPin. On success it resets the form and reloads the list.
    /// </summary>
    private async void AdminPinSubmit_Click(object sender, RoutedEventArgs e)
    {
        if (_token == null) return;
        bool isEdit = _editingPin != null;
        AdminPinsStatusText.Text = isEdit ? "Сохранение изменений..." : "Создание пин-кода...";
        try
        {
            // The non-short-circuit &= runs all four parses and fails if any one fails. For
            // example, "10", "x", "0", "5" rejects the whole submit.
            long rub = 0; bool amountsValid = long.TryParse(AdminPinRubBox.Text.Trim(), out rub);
            long cry = 0; amountsValid &= long.TryParse(AdminPinCryBox.Text.Trim(), out cry);
            long crown = 0; amountsValid &= long.TryParse(AdminPinCrownBox.Text.Trim(), out crown);
            long game = 0; amountsValid &= long.TryParse(AdminPinGameBox.Text.Trim(), out game);
            if (!amountsValid) { AdminPinsStatusText.Text = "Суммы валют должны быть целыми числами"; return; }
            // Activations and days are not validated: unparsable text becomes 0, later clamped to
            // at least 1 activation and at least 0 days, so "abc" gives maxActivations 1.
            int maxAct = 0; int.TryParse(AdminPinMaxActBox.Text.Trim(), out maxAct);
            int days = 0; int.TryParse(AdminPinItemDaysBox.Text.Trim(), out days);
            string itemsDesc = AdminPinItemBox.Text.Trim();

            var pinItems = new List<object>();
            if (!string.IsNullOrWhiteSpace(itemsDesc))
            {
                // Items split on commas or semicolons, empty pieces are dropped, and each name
                // gets the same days and count 0. For example, "Sword; Shield,," with days 30
                // gives two items of 30 days.
                var names = itemsDesc.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var name in names)
                {
                    string trimmedName = name.Trim();
                    if (!string.IsNullOrEmpty(trimmedName))
                    {
                        pinItems.Add(new { name = trimmedName, days = Math.Max(0, days), count = 0 });
                    }
                }
            }

            // In edit mode the code comes from the pin being edited, never from the locked box. It
            // is upper-cased in both modes.
            string code = (isEdit ? _editingPin!.Code : AdminPinCodeBox.Text.Trim()).ToUpperInvariant();
            var payload = new
            {
                token = _token,
                hwid = _hwid,
                code = code,
                maxActivations = Math.Max(1, maxAct),
                currencies = new
                {
                    rub = rub,
                    cry_money = cry,
                    crown_money = crown,
                    game_money = game
                },
                items = pinItems
            };

            AdminResponse resp;
            if (isEdit)
            {
                resp = await _api.AdminPinUpdateAsync(_token, _hwid, payload);
            }
            else
            {
                resp = await _api.AdminPinCreateAsync(_token, _hwid, payload);
            }

            // The server message is shown for both success and failure.
            AdminPinsStatusText.Text = resp.Message ?? "";
            if (resp.IsSuccess)
            {
                ResetPinForm();
                await LoadAdminPinsAsync();
            }
        }
        catch (Exception ex)
        {
            AdminPinsStatusText.Text = ex.Message;
        }
    }

    private async void AdminPinDelete_Click(object sender, RoutedEventArgs e)
    {
        // The delete button's Tag must be the pin code string; anything else makes the click do
        // nothing.
        if (_token == null || !(sender is Button btn) || !(btn.Tag is string code)) return;
        if (MessageBox.Show(this, $"Удалить пин-код {code}?", "Удаление", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        try
        {
            var resp = await _api.AdminPinDeleteAsync(_token, _hwid, code);
            AdminPinsStatusText.Text = resp.Message ?? "";
            if (resp.IsSuccess)
            {
                // If the deleted pin is the one in the form, the form is reset so a later submit
                // cannot send an update for a code that no longer exists.
                if (_editingPin != null && _editingPin.Code == code)
                {
                    ResetPinForm();
                }
                await LoadAdminPinsAsync();
            }
        }
        catch (Exception ex)
        {
            AdminPinsStatusText.Text = ex.Message;
        }
    }

    // ---- Admin Payments Panel ----

    private async void AdminPaymentsOpen_Click(object sender, RoutedEventArgs e)
    {
        // The panel is shown before loading so the loading status is visible.
        AdminPaymentsPanel.Visibility = Visibility.Visible;
        await LoadAdminPaymentsAsync();
    }

    private void AdminPaymentsClose_Click(object sender, RoutedEventArgs e)
    {
        AdminPaymentsPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Loads payment settings into the form and caches them in _loadedPaymentSettings, which save
    /// reuses for fields the form does not show. A successful reply without settings leaves the
    /// controls and the loading status text as they were.
    /// </summary>
    private async Task LoadAdminPaymentsAsync()
    {
        if (_token == null) return;
        AdminPaymentsStatusText.Text = "Загрузка настроек...";
        try
        {
            var resp = await _api.AdminPaymentsGetAsync(_token, _hwid);
            if (resp.IsSuccess)
            {
                if (resp.Data?.Settings != null)
                {
                    var s = resp.Data.Settings;
                    _loadedPaymentSettings = s;
                    AdminYooEnabledBox.IsChecked = s.YookassaEnabled;
                    AdminYooShopIdBox.Text = s.ShopId;
                    AdminYooSecretBox.Text = ""; // Never pre-populate secret keys for security
                    AdminRateGameBox.Text = s.RateGameMoney.ToString();
                    AdminRateCryBox.Text = s.RateCryMoney.ToString();
                    AdminRateCrownBox.Text = s.RateCrownMoney.ToString();
                    AdminSocialVkBox.Text = s.SupportVk;
                    AdminSocialTgBox.Text = s.SupportTelegram;
                    AdminSocialDsBox.Text = s.SupportDiscord;
                    AdminPaymentsStatusText.Text = s.HasSecret ? "Настройки загружены (секретный ключ сохранен на сервере — оставьте поле пустым, чтобы не менять)" : "Настройки загружены";
                }
            }
            else
            {
                AdminPaymentsStatusText.Text = resp.Message ?? "Ошибка загрузки настроек";
            }
        }
        catch (Exception ex)
        {
            AdminPaymentsStatusText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Validates the three rates, then sends the form values merged with the cached settings. On
    /// success it reloads both the settings and the wallet.
    /// </summary>
    private async void AdminPaymentsSave_Click(object sender, RoutedEventArgs e)
    {
        if (_token == null) return;

        // Parse and validate rates
        long rateGame, rateCry, rateCrown;
        // Each rate must parse and be zero or more; the || chain stops at the first failure. For
        // example, "-5" for the game rate rejects the save.
        if (!long.TryParse(AdminRateGameBox.Text.Trim(), out rateGame) || rateGame < 0 ||
            !long.TryParse(AdminRateCryBox.Text.Trim(), out rateCry) || rateCry < 0 ||
            !long.TryParse(AdminRateCrownBox.Text.Trim(), out rateCrown) || rateCrown < 0)
        {
            AdminPaymentsStatusText.Text = "Курсы валют должны быть неотрицательными целыми числами";
            return;
        }

        AdminPaymentsStatusText.Text = "Сохранение...";
        try
        {
            // When nothing was loaded, a new AdminPaymentSettings supplies the values for the
            // fields the form does not show.
            var prev = _loadedPaymentSettings ?? new AdminPaymentSettings();
            var payload = new
            {
                token = _token,
                hwid = _hwid,
                yookassaEnabled = AdminYooEnabledBox.IsChecked ?? false,
                shopId = AdminYooShopIdBox.Text.Trim(),
                secretKey = AdminYooSecretBox.Text.Trim(),
                returnUrl = prev.ReturnUrl,
                description = string.IsNullOrWhiteSpace(prev.Description) ? "Пополнение счёта Vortex" : prev.Description,
                minAmount = Math.Max(1, prev.MinAmount),
                maxAmount = Math.Max(Math.Max(1, prev.MinAmount), prev.MaxAmount),
                sendReceipt = prev.SendReceipt,
                defaultVatCode = prev.VatCode is >= 1 and <= 12 ? prev.VatCode : 1,
                rateGameMoney = Math.Max(1L, rateGame),
                rateCryMoney = Math.Max(1L, rateCry),
                rateCrownMoney = Math.Max(1L, rateCrown),
                supportVk = AdminSocialVkBox.Text.Trim(),
                supportTelegram = AdminSocialTgBox.Text.Trim(),
                supportDiscord = AdminSocialDsBox.Text.Trim()
            };

            var resp = await _api.AdminPaymentsSaveAsync(_token, _hwid, payload);
            AdminPaymentsStatusText.Text = resp.Message ?? "Настройки сохранены";

            if (resp.IsSuccess)
            {
                await LoadAdminPaymentsAsync();
                await LoadWalletAsync();
            }
        }
        catch (Exception ex)
        {
            AdminPaymentsStatusText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Fills the referral page from the server. A null token is sent as an empty string rather than
    /// skipping the call, and every failure is silent.
    /// </summary>
    private async Task LoadReferralsAsync()
    {
        try
        {
            var resp = await _api.GetReferralsAsync(_token ?? "", _hwid);
            if (resp.IsSuccess && resp.Data != null)
            {
                var data = resp.Data;
                LauncherRefCodeText.Text = data.ReferralCode;
                // When the server sends no link, one is built from the referral code, escaped for
                // use as a query value.
                string link = data.ReferralLink ?? "https://referral.example/?ref=" + Uri.EscapeDataString(data.ReferralCode ?? "");
                if (link.Contains("203.0.113.10", StringComparison.OrdinalIgnoreCase))
                {
                    // A specific host in the link is rewritten: the http form is replaced first,
                    // then any remaining bare occurrence.
                    link = link.Replace("http://203.0.113.10", "https://referral.example", StringComparison.OrdinalIgnoreCase)
                               .Replace("203.0.113.10", "referral.example", StringComparison.OrdinalIgnoreCase);
                }
                LauncherRefLinkText.Text = link;
                LauncherRefCountText.Text = data.ReferralCount.ToString();
                // Shows claimed tiers over total tiers. A missing tier list counts as 5, so two
                // claims and no tiers display "2 / 5".
                LauncherRefClaimedText.Text = $"{data.ClaimedTiers?.Count ?? 0} / {data.Tiers?.Count ?? 5}";
                LauncherRefTiersList.ItemsSource = data.Tiers;

                // The friends list and its empty text are switched together, and the list binding
                // is cleared when there are no referrals.
                if (data.Referrals != null && data.Referrals.Count > 0)
                {
                    LauncherRefFriendsEmptyText.Visibility = Visibility.Collapsed;
                    LauncherRefFriendsList.Visibility = Visibility.Visible;
                    LauncherRefFriendsList.ItemsSource = data.Referrals;
                }
                else
                {
                    LauncherRefFriendsEmptyText.Visibility = Visibility.Visible;
                    LauncherRefFriendsList.Visibility = Visibility.Collapsed;
                    LauncherRefFriendsList.ItemsSource = null;
                }
            }
        }
        catch (Exception)
        {
            // Handled silently
        }
    }

    private async void CopyLauncherRefCode_Click(object sender, RoutedEventArgs e)
    {
        var code = LauncherRefCodeText.Text;
        if (!string.IsNullOrWhiteSpace(code))
        {
            bool copied = true;
            // A clipboard exception, for example when another process holds the clipboard, is
            // recorded as a failed copy instead of being thrown.
            try { Clipboard.SetText(code); } catch { copied = false; }
            if (copied) SoundService.Instance.PlayReady();
            // The "__copying" tag marks a button already showing feedback. Without it, a second
            // click within two seconds would save the temporary label as the "previous" content
            // and never restore the real one.
            if (sender is Button btn && btn.Tag?.ToString() != "__copying")
            {
                var prevTag = btn.Tag;
                var prevContent = btn.Content;
                btn.Tag = "__copying";
                btn.Content = new TextBlock { Text = copied ? "✔ СКОПИРОВАНО" : "✖ НЕ СКОПИРОВАНО", Foreground = copied ? SuccessBrush : ErrorBrush, FontWeight = FontWeights.Bold, FontSize = 10 };
                // The finally restores the original content and tag after two seconds, even if the
                // delay is interrupted.
                try { await Task.Delay(2000); } finally { btn.Content = prevContent; btn.Tag = prevTag; }
            }
        }
    }

    private async void CopyLauncherRefLink_Click(object sender, RoutedEventArgs e)
    {
        // Same flow as copying the code, but for the link text.
        var link = LauncherRefLinkText.Text;
        if (!string.IsNullOrWhiteSpace(link))
        {
            bool copied = true;
            try { Clipboard.SetText(link); } catch { copied = false; }
            if (copied) SoundService.Instance.PlayReady();
            if (sender is Button btn && btn.Tag?.ToString() != "__copying")
            {
                var prevTag = btn.Tag;
                var prevContent = btn.Content;
                btn.Tag = "__copying";
                btn.Content = new TextBlock { Text = copied ? "✔ СКОПИРОВАНО" : "✖ НЕ СКОПИРОВАНО", Foreground = copied ? SuccessBrush : ErrorBrush, FontWeight = FontWeights.Bold, FontSize = 10 };
                try { await Task.Delay(2000); } finally { btn.Content = prevContent; btn.Tag = prevTag; }
            }
        }
    }

    private async void ClaimRefTier_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the tier index. The button stays disabled after a successful
        // claim and is re-enabled only on a failure or an exception.
        if (sender is Button btn && btn.Tag is int tierIndex)
        {
            btn.IsEnabled = false;
            try
            {
                var resp = await _api.ClaimReferralTierAsync(_token ?? "", _hwid, tierIndex);
                if (resp.IsSuccess)
                {
                    SoundService.Instance.PlayReady();
                    ShowNotification(resp.Message ?? "Награда успешно зачислена в ваш инвентарь на сервере!", "РЕФЕРАЛЬНЫЙ БОНУС", "🎁");
                    // These refreshes are started without awaiting, so referrals, wallet and
                    // profile reload at the same time and their errors stay inside each loader.
                    _ = LoadReferralsAsync();
                    _ = LoadWalletAsync();
                    _ = LoadProfileAsync();
                }
                else
                {
                    ShowNotification(resp.Message ?? "Не удалось получить награду", "ВНИМАНИЕ", "⚠");
                    btn.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                ShowNotification(ex.Message, "ОШИБКА", "✕");
                btn.IsEnabled = true;
            }
        }
    }

    private async void OpenLeaderboard_Click(object sender, RoutedEventArgs e)
    {
        // The overlay is shown before the data arrives, so it opens at once.
        LeaderboardOverlay.Visibility = Visibility.Visible;
        await LoadLeaderboardAsync();
    }

    private void CloseLeaderboard_Click(object sender, RoutedEventArgs e)
    {
        LeaderboardOverlay.Visibility = Visibility.Collapsed;
    }
}
