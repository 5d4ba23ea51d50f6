/*
 * Drives page switching in the main window and the admin panel that acts on players and shop
 * offers. Admin actions that change data share one pattern: check that a token and a selected
 * player or offer exist, validate the inputs, await a yes/no overlay backed by a
 * TaskCompletionSource, call the API with the token and hardware id, then report progress in a
 * status text. Player actions poll the returned command id through TrackAdminCommandAsync and then
 * re-run the player search to reselect the same account. A shared _isAdminActionBusy flag is set
 * around each call and cleared in finally. Shop editing keeps _selectedAdminOffer across list
 * reloads.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using JalraVo.Models;
using JalraVo.Services;

namespace JalraVo;

public partial class MainWindow : Window
{
    /// <summary>
    /// Collapses every page and resets every nav button, then shows the page named by the sender's
    /// Tag and starts that page's loads. A missing or unknown tag falls back to HomePage.
    /// </summary>
    private void Navigate_Click(object sender, RoutedEventArgs e)
    {
        SoundService.Instance.PlayTab();
        // One chained assignment collapses all eight pages, so only the target chosen below is
        // visible afterwards.
        HomePage.Visibility        = SettingsPage.Visibility
            = AdminPage.Visibility = SupportPage.Visibility
            = NewsPage.Visibility   = ReferralsPage.Visibility
            = ShopPage.Visibility   = ProfilePage.Visibility
            = Visibility.Collapsed;

        // Every nav button gets the inactive gray look with no glow; the clicked button is
        // restyled at the end of the method.
        foreach (var nav in new[] { HomeNavButton, ProfileNavButton, ShopNavButton, ReferralNavButton, NewsNavButton, SupportNavButton, AdminNavButton, SettingsNavButton })
        {
            nav.Background = Brushes.Transparent;
            nav.Foreground = new SolidColorBrush(Color.FromRgb(136, 129, 132));
            nav.Effect     = null;
        }

        var tag = (sender as Button)?.Tag?.ToString();
        // The "Admin" tag opens AdminPage only when _permissions contains "admin.panel"; without
        // that permission the home page is shown instead.
        var target = tag switch
        {
            "Profile"   => ProfilePage,
            "Shop"      => ShopPage,
            "Referrals" => ReferralsPage,
            "News"      => NewsPage,
            "Support"   => SupportPage,
            "Admin"     => _permissions.Contains("admin.panel") ? AdminPage : HomePage,
            "Settings"  => SettingsPage,
            _           => HomePage
        };
        target.Visibility = Visibility.Visible;
        AnimatePageIn(target);

        // Loads are started and their tasks discarded, so the page is shown at once and fills in
        // when data arrives. "Home" and "Profile" both refresh the profile, and "Shop" loads
        // offers and wallet side by side.
        if (tag is "Home" or "Profile") _ = LoadProfileAsync();
        if (tag == "Shop") { _ = LoadShopAsync(); _ = LoadWalletAsync(); }
        if (tag == "Referrals") _ = LoadReferralsAsync();
        if (tag == "News") _ = LoadNewsAsync();
        // Opening support resets the unread counter and hides its badge. The greeting uses the
        // profile name, or a fallback when that is blank. It then loads messages and starts the
        // support timer.
        if (tag == "Support")
        {
            _unreadSupportCount = 0;
            SupportUnreadBadge.Visibility = Visibility.Collapsed;
            SupportWelcomeNick.Text = string.IsNullOrWhiteSpace(ProfileName.Text) ? "Боец" : ProfileName.Text;
            _ = LoadSupportMessagesAsync();
            StartSupportTimer();
        }

        // The active button gets the red background, white text and a red shadow with zero depth,
        // so the glow sits evenly around it.
        if (sender is Button btn)
        {
            btn.Background = new SolidColorBrush(Color.FromRgb(194, 29, 40));
            btn.Foreground = Brushes.White;
            btn.Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Color.FromRgb(194, 29, 40), BlurRadius = 12, ShadowDepth = 0, Opacity = .35 };
        }
    }

    /// <summary>
    /// Searches with the trimmed query. A failed response is turned into an exception so its
    /// message ends up in the status text; null Data yields an empty list and a count of 0.
    /// </summary>
    private async void AdminSearch_Click(object sender, RoutedEventArgs e)
    {
        if (_token == null) return;
        AdminStatusText.Text = "Поиск...";
        try
        {
            var response = await _api.AdminSearchPlayersAsync(_token, _hwid, AdminSearchBox.Text.Trim());
            if (!response.IsSuccess) throw new InvalidOperationException(response.Message ?? "Ошибка поиска");
            AdminPlayersList.ItemsSource = response.Data?.Players ?? [];
            AdminStatusText.Text = $"Найдено: {response.Data?.Players.Count ?? 0}";
        }
        catch (Exception ex) { AdminStatusText.Text = ex.Message; }
    }

    /// <summary>Подтверждение нужно именно для действий, меняющих состояние учётной записи.</summary>
    private Task<bool> ConfirmAdminActionAsync(string message)
    {
        // A prompt that is still pending is completed as false before it is replaced, so the
        // handler awaiting the earlier prompt resumes as a cancel instead of waiting forever.
        _confirmationSource?.TrySetResult(false);
        ConfirmationMessage.Text = message;
        ConfirmationOverlay.Visibility = Visibility.Visible;
        // RunContinuationsAsynchronously keeps the awaiting admin handler from running inline
        // inside TrySetResult, which is called from a button click.
        _confirmationSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        return _confirmationSource.Task;
    }
    private void ConfirmationYes_Click(object sender, RoutedEventArgs e) => CloseConfirmation(true);
    private void ConfirmationNo_Click(object sender, RoutedEventArgs e) => CloseConfirmation(false);

    /// <summary>
    /// The source is taken and the field cleared before completing it, so a second Yes/No click
    /// finds null and does nothing. Each prompt completes only once.
    /// </summary>
    private void CloseConfirmation(bool result)
    {
        ConfirmationOverlay.Visibility = Visibility.Collapsed;
        var source = _confirmationSource;
        _confirmationSource = null;
        source?.TrySetResult(result);
    }

    /// <summary>
    /// The sound plays on the calling thread; the overlay update goes through Dispatcher.Invoke so
    /// callers on other threads can use it. The title is shown upper-cased.
    /// </summary>
    public void ShowNotification(string message, string title = "УВЕДОМЛЕНИЕ", string icon = "ℹ")
    {
        SoundService.Instance.PlayNotification();
        Dispatcher.Invoke(() =>
        {
            NotificationTitleText.Text = title.ToUpperInvariant();
            NotificationMessageText.Text = message;
            NotificationIconText.Text = icon;
            NotificationOverlay.Visibility = Visibility.Visible;
        });
    }

    private void NotificationOk_Click(object sender, RoutedEventArgs e)
    {
        SoundService.Instance.PlayClick();
        NotificationOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// A blank nickname falls back to a default name. The update runs through Dispatcher.Invoke,
    /// like ShowNotification.
    /// </summary>
    private void UpdateWelcomeNick(string nick)
    {
        Dispatcher.Invoke(() =>
        {
            var displayName = !string.IsNullOrWhiteSpace(nick) ? nick : "Игрок";
            HeaderWelcomeNick.Text = displayName;
            HeaderWelcomePanel.Visibility = Visibility.Visible;
        });
    }

    /// <summary>
    /// True when the name starts with ar, mg, smg, shg, sr, pt or kn followed directly by a digit
    /// (case-insensitive) and does not contain "skin". For example, "ar05" gives true, "ar05_skin"
    /// gives false, and "armor1" gives false because "ar" is followed by a letter.
    /// </summary>
    private static bool IsWeaponItem(string name) =>
        Regex.IsMatch(name, @"^(?:ar|mg|smg|shg|sr|pt|kn)\d", RegexOptions.IgnoreCase)
        && !name.Contains("skin", StringComparison.OrdinalIgnoreCase);

    /// <summary>Команда доходит не сразу: ждём её исполнения и показываем фактический статус.</summary>
    private async Task TrackAdminCommandAsync(AdminResponse response, string fallbackMessage)
    {
        // The server's message, or the fallback, is shown at once. Without a CommandId there is
        // nothing to poll, and that text stays.
        AdminStatusText.Text = response.Message ?? fallbackMessage;
        if (_token == null || string.IsNullOrWhiteSpace(response.CommandId)) return;

        // Polls up to 16 times, 750 ms apart, which is about 12 seconds. "completed" and
        // "completed_offline" end with a suffix on the fallback text. "failed" throws into the
        // caller's catch, and an unsuccessful status request stops polling. Any other status keeps
        // waiting.
        for (int attempt = 0; attempt < 16; attempt++)
        {
            await Task.Delay(750);
            var status = await _api.AdminGetCommandStatusAsync(_token, _hwid, response.CommandId);
            if (!status.IsSuccess) break;
            if (status.CommandStatus == "completed") { AdminStatusText.Text = fallbackMessage + " · применено онлайн"; return; }
            if (status.CommandStatus == "completed_offline") { AdminStatusText.Text = fallbackMessage + " · применено к офлайн-профилю"; return; }
            if (status.CommandStatus == "failed") throw new InvalidOperationException(status.Message ?? "Команда реального времени завершилась ошибкой");
        }

        // Reached when polling times out or a status request fails. It reports that the database
        // was updated and the change waits for the player to log in.
        AdminStatusText.Text = fallbackMessage + " · база обновлена, ожидается вход игрока";
    }

    /// <summary>
    /// Re-runs the player search and reselects the account by id. Setting SelectedItem raises
    /// AdminPlayer_SelectionChanged, which redraws the details with fresh values. A non-empty
    /// fallbackQuery first replaces the search text. A failed search leaves the list untouched
    /// without any message.
    /// </summary>
    private async Task RefreshAdminPlayerSelectionAsync(int accountId, string? fallbackQuery = null)
    {
        if (_token == null) return;
        if (!string.IsNullOrWhiteSpace(fallbackQuery)) AdminSearchBox.Text = fallbackQuery;
        var response = await _api.AdminSearchPlayersAsync(_token, _hwid, AdminSearchBox.Text.Trim());
        if (!response.IsSuccess) return;
        var players = response.Data?.Players ?? [];
        AdminPlayersList.ItemsSource = players;
        var updated = players.FirstOrDefault(p => p.AccountId == accountId);
        if (updated != null) AdminPlayersList.SelectedItem = updated;
    }

    /// <summary>
    /// A mode of "set" sets the balance; any other mode adds to it. The currency is the combo
    /// item's text, with "WB" as the fallback.
    /// </summary>
    private async Task AdminUpdateCurrencyAsync(string mode)
    {
        if (_token == null || _selectedAdminPlayer == null) { AdminStatusText.Text = "Сначала выберите игрока"; return; }
        // int.TryParse rejects non-numbers and values outside the int range; the check then limits
        // the amount to 1 through 1,000,000,000.
        if (!int.TryParse(AdminAmountBox.Text.Trim(), out var amount) || amount < 1 || amount > 1000000000)
        {
            AdminStatusText.Text = "Введите сумму от 1 до 1 000 000 000";
            return;
        }
        var currency = (AdminCurrencyBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "WB";
        var command = mode == "set" ? $"Установить {currency}" : $"Выдать {currency}";
        var verb = mode == "set" ? $"установить {amount} {currency}" : $"начислить {amount} {currency}";
        if (!await ConfirmAdminActionAsync($"{command} игроку {_selectedAdminPlayer.Login}?")) return;

        // The busy flag is raised only after the admin confirms, so a cancelled prompt never sets
        // it.
        _isAdminActionBusy = true;
        try
        {
            var response = await _api.AdminUpdateCurrencyAsync(_token, _hwid, _selectedAdminPlayer.AccountId, currency, mode, amount);
            if (!response.IsSuccess) throw new InvalidOperationException(response.Message ?? "Ошибка операции");
            await TrackAdminCommandAsync(response, $"Игроку {verb}. Действие записано в журнал.");
            // Re-selects the player so the details panel shows the new balances.
            await RefreshAdminPlayerSelectionAsync(_selectedAdminPlayer.AccountId);
        }
        catch (Exception ex) { AdminStatusText.Text = ex.Message; }
        finally { _isAdminActionBusy = false; }
    }
    private async void AdminAddCurrency_Click(object sender, RoutedEventArgs e) => await ApplyAdminCurrencyAsync("add");
    private async void AdminSetCurrency_Click(object sender, RoutedEventArgs e) => await ApplyAdminCurrencyAsync("set");

    private async void AdminBanHours_Click(object sender, RoutedEventArgs e)
    {
        if (_token == null || _selectedAdminPlayer == null) { AdminStatusText.Text = "Сначала выберите игрока"; return; }
        // Hours may be 0 through 87600, which is ten 365-day years.
        if (!int.TryParse(AdminHoursBox.Text.Trim(), out var hours) || hours < 0 || hours > 87600)
        {
            AdminStatusText.Text = "Укажите часы бана от 0 до 87600";
            return;
        }
        if (!await ConfirmAdminActionAsync("Заблокировать аккаунт " + _selectedAdminPlayer.Login + " и закрыть сессию?")) return;

        _isAdminActionBusy = true;
        try
        {
            // Hours are sent as seconds using long arithmetic; for example, 24 hours becomes
            // 86,400 seconds.
            var response = await _api.AdminSetBanAsync(_token, _hwid, _selectedAdminPlayer.AccountId, hours * 3600L, AdminReasonBox.Text.Trim());
            if (!response.IsSuccess) throw new InvalidOperationException(response.Message ?? "Ошибка модерации");
            await TrackAdminCommandAsync(response, $"Бан игрока {_selectedAdminPlayer.Login} записан в журнал");
        }
        catch (Exception ex) { AdminStatusText.Text = ex.Message; }
        finally { _isAdminActionBusy = false; }
    }

    private async void AdminSetRole_Click(object sender, RoutedEventArgs e)
    {
        if (_token == null || _selectedAdminPlayer == null) { AdminStatusText.Text = "Сначала выберите игрока"; return; }
        if (AdminRoleBox.SelectedItem is not ComboBoxItem role) { AdminStatusText.Text = "Выберите роль"; return; }
        // The role sent to the server is the selected combo item's text.
        var roleName = role.Content?.ToString() ?? "Player";
        if (!await ConfirmAdminActionAsync($"Изменить роль аккаунта {_selectedAdminPlayer.Login} на {roleName}?")) return;

        _isAdminActionBusy = true;
        try
        {
            var response = await _api.AdminSetRoleAsync(_token, _hwid, _selectedAdminPlayer.AccountId, roleName);
            if (!response.IsSuccess) throw new InvalidOperationException(response.Message ?? "Ошибка изменения роли");
            await TrackAdminCommandAsync(response, $"Роль игрока {_selectedAdminPlayer.Login}: {roleName}. Операция сохранена в журнале.");
            await RefreshAdminPlayerSelectionAsync(_selectedAdminPlayer.AccountId);
        }
        catch (Exception ex) { AdminStatusText.Text = ex.Message; }
        finally { _isAdminActionBusy = false; }
    }

    private void AdminPlayer_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null selection, such as after the list is replaced, keeps the current details and
        // inventory on screen.
        _selectedAdminPlayer = AdminPlayersList.SelectedItem as AdminPlayer;
        if (_selectedAdminPlayer == null) return;

        var p = _selectedAdminPlayer;
        AdminPlayerTitle.Text = $"{p.Login}  ·  ID {p.AccountId}";
        // A player counts as banned only while BanUntil, in Unix seconds, is later than the
        // current UTC time; a ban that has expired shows as active.
        AdminPlayerDetails.Text =
            $"Ник: {p.Nick}\n" +
            $"Роль: {p.Role}  ·  Ранг: {p.Rank}\n" +
            $"Варбаксы: {p.GameMoney:N0}  ·  Кредиты: {p.CryMoney:N0}  ·  Короны: {p.CrownMoney:N0}\n" +
            $"Предметов: {p.ItemCount}  ·  IP: {p.IpAddress}\n" +
            (p.BanUntil > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? "ЗАБЛОКИРОВАН: " + p.BanReason : "Аккаунт активен");

        // The item box shows this player's inventory, and its first entry is preselected for
        // removal or re-issue.
        AdminItemsBox.ItemsSource = p.Items;
        if (AdminItemsBox.Items.Count > 0) AdminItemsBox.SelectedIndex = 0;

        // Selects the role entry whose text matches the player's role, ignoring case. With no
        // match, the previous role selection stays.
        foreach (ComboBoxItem item in AdminRoleBox.Items)
        {
            if (string.Equals(item.Content?.ToString(), p.Role, StringComparison.OrdinalIgnoreCase))
            {
                AdminRoleBox.SelectedItem = item;
                break;
            }
        }
    }

    /// <summary>
    /// Replaces the item box with catalog search results, so the same box holds either the player's
    /// inventory or search hits, depending on what ran last.
    /// </summary>
    private async void AdminItemSearch_Click(object sender, RoutedEventArgs e)
    {
        if (_token == null) return;
        try
        {
            var response = await _api.AdminSearchItemsAsync(_token, _hwid, AdminItemSearchBox.Text.Trim());
            if (!response.IsSuccess) throw new InvalidOperationException(response.Message ?? "Ошибка поиска предметов");
            AdminItemsBox.ItemsSource = response.Data?.Items ?? [];
            if (AdminItemsBox.Items.Count > 0) AdminItemsBox.SelectedIndex = 0;
            AdminStatusText.Text = $"Найдено предметов: {AdminItemsBox.Items.Count}";
        }
        catch (Exception ex) { AdminStatusText.Text = ex.Message; }
    }

    private async void AdminGiveItem_Click(object sender, RoutedEventArgs e)
    {
        if (_token == null || _selectedAdminPlayer == null) { AdminStatusText.Text = "Сначала выберите игрока"; return; }
        // The selected entry is used only when it is a string; otherwise the typed search text is
        // used.
        var item = (AdminItemsBox.SelectedItem as string ?? AdminItemSearchBox.Text).Trim();
        // Names that IsWeaponItem treats as weapons cannot be issued until a tier is chosen.
        if (IsWeaponItem(item) && WeaponTierBox.SelectedItem is not ComboBoxItem) { AdminStatusText.Text = "Выберите тип cdi для оружия"; return; }
        var levelTag = (WeaponTierBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "10";
        bool extending = ExtendCheck.IsChecked == true;
        // An empty item name is allowed only when extending, which applies the extension to the
        // whole inventory.
        if (string.IsNullOrWhiteSpace(item) && !extending) { AdminStatusText.Text = "Выберите предмет из списка"; return; }
        // Days must be 1 through 36500; the error text depends on whether this is an extension.
        if (!int.TryParse(DaysBox.Text, out var days) || days < 1 || days > 36500) { AdminStatusText.Text = extending ? "Введите дни продления между 1 и 36500" : "Введите срок от 1 до 36500 дней"; return; }
        bool permanent = PermanentCheck.IsChecked == true;
        bool stackable = StackableCheck.IsChecked == true;
        if (!await ConfirmAdminActionAsync($"{(extending ? "Продлить" : "Выдать")} {item}{(string.IsNullOrWhiteSpace(item) ? "всему инвентарю" : "")} игроку {_selectedAdminPlayer.Login}?")) return;

        _isAdminActionBusy = true;
        try
        {
            // Permanent items are sent with a duration of 0. Otherwise the duration is days times
            // 86,400; for example, 30 days becomes 2,592,000 seconds. Stackable is sent as 1 or 0.
            var response = await _api.AdminGiveItemAsync(_token, _hwid, _selectedAdminPlayer.AccountId, item, permanent ? 0 : days * 86400, stackable ? 1 : 0);
            if (!response.IsSuccess) throw new InvalidOperationException(response.Message ?? "Ошибка выдачи предмета");
            await TrackAdminCommandAsync(response, extending ? "Доступ продлён всему инвентарю" : "Предмет выдан");
            // The item name is passed as fallbackQuery, so the player search box is set to it
            // before the re-search.
            await RefreshAdminPlayerSelectionAsync(_selectedAdminPlayer.AccountId, item);
        }
        catch (Exception ex) { AdminStatusText.Text = ex.Message; }
        finally { _isAdminActionBusy = false; }
    }

    private async void AdminRemoveItem_Click(object sender, RoutedEventArgs e)
    {
        // Unlike give and ban, this handler sets the busy flag before the prompt. While the prompt
        // is open, other handlers that check the flag return at once, and a cancel still clears
        // the flag in finally.
        if (_isAdminActionBusy) return;
        if (_token == null || _selectedAdminPlayer == null) { AdminStatusText.Text = "Сначала выберите игрока"; return; }
        // The inventory entry's ToString() is the name sent for removal.
        var itemName = AdminItemsBox.SelectedItem?.ToString();
        if (string.IsNullOrWhiteSpace(itemName)) { AdminStatusText.Text = "Выберите предмет из инвентаря"; return; }

        _isAdminActionBusy = true;
        try
        {
            if (!await ConfirmAdminActionAsync($"Безвозвратно удалить {itemName} у игрока {_selectedAdminPlayer.Login}?")) return;
            var response = await _api.AdminRemoveItemAsync(_token, _hwid, _selectedAdminPlayer.AccountId, itemName);
            if (!response.IsSuccess) throw new InvalidOperationException(response.Message ?? "Ошибка удаления предмета");
            await TrackAdminCommandAsync(response, "Предмет удалён");
        }
        catch (Exception ex) { AdminStatusText.Text = ex.Message; }
        finally { _isAdminActionBusy = false; }
    }

    private async void AdminResetSession_Click(object sender, RoutedEventArgs e)
    {
        // Same order as item removal: check the busy flag, set it, then confirm inside try so
        // finally always clears it.
        if (_isAdminActionBusy) return;
        if (_token == null || _selectedAdminPlayer == null) { AdminStatusText.Text = "Сначала выберите игрока"; return; }

        _isAdminActionBusy = true;
        try
        {
            if (!await ConfirmAdminActionAsync("Сбросить активную сессию игрока " + _selectedAdminPlayer.Login + "?")) return;
            var response = await _api.AdminResetSessionAsync(_token, _hwid, _selectedAdminPlayer.AccountId);
            if (!response.IsSuccess) throw new InvalidOperationException(response.Message ?? "Ошибка сброса сессии");
            await TrackAdminCommandAsync(response, "Сессия сброшена");
        }
        catch (Exception ex) { AdminStatusText.Text = ex.Message; }
        finally { _isAdminActionBusy = false; }
    }

    /// <summary>
    /// Loads the audit entries into the list and shows the audit panel; errors go to the player
    /// status text.
    /// </summary>
    private async void AdminAudit_Click(object sender, RoutedEventArgs e)
    {
        if (_token == null) return;
        try
        {
            var response = await _api.AdminGetAuditAsync(_token, _hwid);
            if (!response.IsSuccess) throw new InvalidOperationException(response.Message ?? "Ошибка загрузки журнала");
            AdminAuditList.ItemsSource = response.Data?.Entries ?? [];
            AdminAuditPanel.Visibility = Visibility.Visible;
        }
        catch (Exception ex) { AdminStatusText.Text = ex.Message; }
    }

    private void AdminAuditClose_Click(object sender, RoutedEventArgs e) => AdminAuditPanel.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Opening passes applySettings true, so the global settings fields are filled from the server.
    /// Searches pass false, which leaves any unsaved edits in those fields alone.
    /// </summary>
    private async void AdminShopOpen_Click(object sender, RoutedEventArgs e)
    {
        AdminShopPanel.Visibility = Visibility.Visible;
        await LoadAdminShopAsync(true);
    }

    private void AdminShopClose_Click(object sender, RoutedEventArgs e)
    {
        // Clears _shopLoaded on close; the save handlers below also clear it after a successful
        // change.
        AdminShopPanel.Visibility = Visibility.Collapsed;
        _shopLoaded = false;
    }

    private async void AdminShopSearch_Click(object sender, RoutedEventArgs e) =>
        await LoadAdminShopAsync(false);

    private async void AdminShopSearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) await LoadAdminShopAsync(false);
    }

    private async Task LoadAdminShopAsync(bool applySettings = false)
    {
        if (_token == null) return;
        AdminShopStatusText.Text = "Загрузка...";
        try
        {
            // Sends the trimmed filter and the changed-only flag; the server returns a page of
            // offers and optionally a total.
            var response = await _api.AdminShopGetAsync(_token, _hwid, AdminShopSearchBox.Text.Trim(), AdminShopChangedOnly.IsChecked == true);
            if (!response.IsSuccess) throw new InvalidOperationException(response.Message ?? "Ошибка загрузки магазина");
            // The selected offer's id is captured before the list is replaced, and the offer with
            // that id is reselected. If no offer matches, SelectedItem becomes null.
            var selectedId = _selectedAdminOffer?.OfferId;
            var offers = response.Data?.Offers ?? [];
            AdminShopList.ItemsSource = offers;
            AdminShopList.SelectedItem = offers.FirstOrDefault(x => x.OfferId == selectedId);
            if (applySettings && response.Data?.Settings is { } s)
            {
                ShopEnabledBox.IsChecked = s.Enabled;
                ShopDisabledMessageBox.Text = s.DisabledMessage;
                ShopGlobalDiscountBox.Text = s.GlobalDiscount.ToString();
            }
            // Total falls back to the offer count. When the server total is larger, a partial
            // count is shown; for example, 50 offers with a total of 320 shows "Показано 50 из
            // 320".
            var total = response.Data?.Total ?? offers.Count;
            AdminShopStatusText.Text = total > offers.Count ? $"Показано {offers.Count} из {total}" : $"Товаров: {total}";
        }
        catch (Exception ex) { AdminShopStatusText.Text = ex.Message; }
    }

    private void AdminShopList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The ?? keeps the last chosen offer when the selection becomes null, for example after a
        // reload or filter that does not include it, so save and reset still target it while the
        // editor keeps its old values.
        _selectedAdminOffer = AdminShopList.SelectedItem as ShopOffer ?? _selectedAdminOffer;
        if (AdminShopList.SelectedItem is not ShopOffer offer) return;
        AdminShopOfferTitle.Text = offer.DisplayName;
        // Shows the ruble price when it is positive, otherwise the current game price in the
        // offer's currency.
        AdminShopOfferDetails.Text = $"#{offer.OfferId} · {offer.Name}\nИгровая цена: {offer.BasePrice:N0} {offer.CurrencyShort} · {offer.DurationText}\nСейчас продаётся за {(offer.RubPrice > 0 ? $"{offer.RubPrice:N0} ₽" : $"{offer.Price:N0} {offer.CurrencyShort}")}";
        // Override price, ruble price and discount are loaded into the editor boxes as raw
        // numbers, ready for AdminShopSaveOffer_Click to parse.
        AdminShopPriceBox.Text = offer.OverridePrice.ToString();
        AdminShopRubPriceBox.Text = offer.RubPrice.ToString();
        AdminShopDiscountBox.Text = offer.OverrideDiscount.ToString();
        AdminShopHiddenBox.IsChecked = offer.Hidden;
        AdminShopFeaturedBox.IsChecked = offer.Featured;
    }

    private async void AdminShopSaveSettings_Click(object sender, RoutedEventArgs e)
    {
        if (_isAdminActionBusy || _token == null) return;
        // The global discount must parse as an int; no range is checked before it is sent.
        if (!int.TryParse(ShopGlobalDiscountBox.Text.Trim(), out var discount)) { AdminShopStatusText.Text = "Скидка должна быть числом"; return; }
        _isAdminActionBusy = true;
        try
        {
            var response = await _api.AdminShopSaveSettingsAsync(_token, _hwid, ShopEnabledBox.IsChecked == true, ShopDisabledMessageBox.Text.Trim(), discount);
            // The server message is shown whatever the outcome; the offers are reloaded only on
            // success, and without applySettings.
            AdminShopStatusText.Text = response.Message ?? "";
            _shopLoaded = false;
            if (response.IsSuccess) await LoadAdminShopAsync();
        }
        catch (Exception ex) { AdminShopStatusText.Text = ex.Message; }
        finally { _isAdminActionBusy = false; }
    }
    private async void AdminShopSaveOffer_Click(object sender, RoutedEventArgs e)
    {
        if (_isAdminActionBusy) return;
        if (_token == null || _selectedAdminOffer == null) { AdminShopStatusText.Text = "Выберите товар"; return; }
        // The price and ruble price are parsed as long and the discount as int; the save stops if
        // any of them does not parse.
        if (!long.TryParse(AdminShopPriceBox.Text.Trim(), out var price) || !int.TryParse(AdminShopDiscountBox.Text.Trim(), out var discount)) { AdminShopStatusText.Text = "Цена и скидка должны быть числами"; return; }
        if (!long.TryParse(AdminShopRubPriceBox.Text.Trim(), out var rubPrice)) { AdminShopStatusText.Text = "Цена в рублях должна быть числом"; return; }
        _isAdminActionBusy = true;
        try
        {
            // Hidden and featured are taken from the checkboxes as true only when checked, never
            // from an indeterminate state.
            var response = await _api.AdminShopSaveOfferAsync(_token, _hwid, _selectedAdminOffer.OfferId, price, discount, rubPrice, AdminShopHiddenBox.IsChecked == true, AdminShopFeaturedBox.IsChecked == true);
            AdminShopStatusText.Text = response.Message ?? "";
            _shopLoaded = false;
            if (response.IsSuccess) await LoadAdminShopAsync();
        }
        catch (Exception ex) { AdminShopStatusText.Text = ex.Message; }
        finally { _isAdminActionBusy = false; }
    }
    private async void AdminShopResetOffer_Click(object sender, RoutedEventArgs e)
    {
        if (_isAdminActionBusy) return;
        if (_token == null || _selectedAdminOffer == null) { AdminShopStatusText.Text = "Выберите товар"; return; }
        _isAdminActionBusy = true;
        try
        {
            // The ruble box is cleared before the request. After a successful reset the list is
            // reloaded, and the reselection refills the editor from server values.
            AdminShopRubPriceBox.Text = "0";
            var response = await _api.AdminShopResetOfferAsync(_token, _hwid, _selectedAdminOffer.OfferId);
            AdminShopStatusText.Text = response.Message ?? "";
            if (response.IsSuccess) await LoadAdminShopAsync();
        }
        catch (Exception ex) { AdminShopStatusText.Text = ex.Message; }
        finally { _isAdminActionBusy = false; }
    }
}
