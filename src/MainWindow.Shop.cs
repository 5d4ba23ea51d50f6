using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using JalraVo.Models;
using JalraVo.Services;

namespace JalraVo;

public partial class MainWindow
{
    /// <summary>
    /// The brushes are static and shared by every status text in the window.
    /// </summary>
    private static readonly SolidColorBrush SuccessBrush = new(Color.FromRgb(66, 216, 120));
    private static readonly SolidColorBrush ErrorBrush = new(Color.FromRgb(255, 90, 100));
    /// <summary>
    /// These flags block re-entry while the matching request is awaited. Async void handlers can
    /// fire again on a second click.
    /// </summary>
    private bool _isBuyingShopItem;
    private bool _isClaimingDailyReward;
    private bool _isSpinningWheel;

    private async Task LoadShopAsync()
    {
        // _shopLoaded caches the catalog after the first successful load. A purchase clears it to
        // force a reload.
        if (_token is null || _shopLoaded) return;
        try
        {
            var response = await _api.GetShopCatalogAsync(_token, _hwid, "", "");
            if (!response.IsSuccess || response.Data is null)
            {
                SetStatus(ShopStatusText, response.Message ?? "Не удалось загрузить магазин", false);
                return;
            }

            // A response with no settings block is treated as an enabled shop.
            var enabled = response.Data.Settings?.Enabled ?? true;
            ShopOffersList.ItemsSource = enabled ? response.Data.Offers : null;
            // Buying stays disabled until an offer is selected, because replacing ItemsSource
            // drops any previous selection.
            ShopBuyButton.IsEnabled = false;
            SetStatus(ShopStatusText, enabled ? "" : NonEmpty(response.Data.Settings?.DisabledMessage, "Магазин временно отключён"), enabled);
            _shopLoaded = true;
        }
        catch (Exception ex)
        {
            SetStatus(ShopStatusText, ex.Message, false);
        }
    }

    private void ShopOffersList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedShopItem = ShopOffersList.SelectedItem as ShopOffer;
        // The button stays off while a purchase is in flight, even if the selection changes.
        ShopBuyButton.IsEnabled = _selectedShopItem is not null && !_isBuyingShopItem;
    }

    private async void ShopBuy_Click(object sender, RoutedEventArgs e)
    {
        if (_token is null || _selectedShopItem is null || _isBuyingShopItem) return;
        // The offer is captured before awaiting, so changing the selection mid-purchase cannot
        // alter the offer named in the result.
        var offer = _selectedShopItem;
        _isBuyingShopItem = true;
        ShopBuyButton.IsEnabled = false;
        SetStatus(ShopStatusText, "Покупка...", true);
        try
        {
            var response = await _api.ShopBuyAsync(_token, _hwid, offer.OfferId);
            if (response.IsSuccess)
            {
                SoundService.Instance.PlayReady();
                // The flag is cleared first, otherwise LoadShopAsync would return at once without
                // reloading.
                _shopLoaded = false;
                await Task.WhenAll(LoadShopAsync(), LoadWalletAsync(), LoadProfileAsync());
            }
            // A non-blank server message takes precedence over the local success or failure text.
            SetStatus(ShopStatusText, NonEmpty(response.Message, response.IsSuccess ? "Куплено: " + offer.DisplayName : "Покупка не удалась"), response.IsSuccess);
        }
        catch (Exception ex)
        {
            SetStatus(ShopStatusText, ex.Message, false);
        }
        finally
        {
            _isBuyingShopItem = false;
            ShopBuyButton.IsEnabled = _selectedShopItem is not null;
        }
    }

    private async void Recharge_Click(object sender, RoutedEventArgs e)
    {
        if (_token is null || _isRecharging) return;
        // Only whole positive rubles are accepted, so "150.5", "0" and "-10" are rejected before
        // any request is made.
        if (!long.TryParse(RechargeAmountBox.Text.Trim(), out var amount) || amount <= 0)
        {
            SetStatus(RechargeStatusText, "Введите сумму пополнения в рублях", false);
            return;
        }
        // An e-mail is sent only when its field is visible. Otherwise null is passed and the '@'
        // check is skipped.
        var email = RechargeEmailBorder.Visibility == Visibility.Visible ? RechargeEmailBox.Text.Trim() : null;
        if (email is not null && !email.Contains('@'))
        {
            SetStatus(RechargeStatusText, "Укажите e-mail для чека", false);
            return;
        }

        _isRecharging = true;
        RechargeButton.IsEnabled = false;
        SetStatus(RechargeStatusText, "Создание платежа...", true);
        try
        {
            var response = await _api.PaymentCreateAsync(_token, _hwid, amount, email);
            if (!response.IsSuccess || response.Data is null)
            {
                SetStatus(RechargeStatusText, NonEmpty(response.Message, "Не удалось создать платёж"), false);
                return;
            }

            OpenSafeHttpUrl(response.Data.ConfirmationUrl);
            _pendingPaymentId = response.Data.PaymentId;
            _paymentCheckAttempts = 0;
            // The timer is created once and reused, so the Tick handler is never attached twice.
            // Each new payment restarts it with a fresh attempt count.
            if (_paymentCheckTimer is null)
            {
                _paymentCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
                _paymentCheckTimer.Tick += PaymentCheckTimer_Tick;
            }
            _paymentCheckTimer.Start();
            SetStatus(RechargeStatusText, "Оплатите счёт в открывшемся окне браузера — баланс обновится сам", true);
        }
        catch (Exception ex)
        {
            SetStatus(RechargeStatusText, ex.Message, false);
        }
        finally
        {
            _isRecharging = false;
            RechargeButton.IsEnabled = true;
        }
    }

    private async void ActivatePin_Click(object sender, RoutedEventArgs e)
    {
        var pin = PinCodeBox.Text.Trim();
        if (_token is null || _isActivatingPin) return;
        if (pin.Length == 0)
        {
            SetStatus(PinStatusText, "Введите пин-код", false);
            return;
        }

        _isActivatingPin = true;
        ActivatePinButton.IsEnabled = false;
        try
        {
            var response = await _api.ActivatePinAsync(_token, _hwid, pin);
            if (response.IsSuccess)
            {
                SoundService.Instance.PlayReady();
                // If the response carries no data, the previous balance is kept.
                _rubBalance = response.Data?.RubBalance ?? _rubBalance;
                ShopRubBalanceText.Text = $"{_rubBalance:N0} ₽";
                PinCodeBox.Clear();
                await Task.WhenAll(LoadWalletAsync(), LoadProfileAsync());
            }
            SetStatus(PinStatusText, NonEmpty(response.Message, response.IsSuccess ? $"Пин-код активирован · баланс {_rubBalance:N0} ₽" : "Пин-код не принят"), response.IsSuccess);
        }
        catch (Exception ex)
        {
            SetStatus(PinStatusText, ex.Message, false);
        }
        finally
        {
            _isActivatingPin = false;
            ActivatePinButton.IsEnabled = true;
        }
    }

    // ---- Ежедневные награды ----

    private async void OpenDailyRewards_Click(object sender, RoutedEventArgs e)
    {
        SoundService.Instance.PlayClick();
        DailyRewardsOverlay.Visibility = Visibility.Visible;
        await LoadDailyRewardsAsync();
    }

    private void CloseDailyRewards_Click(object sender, RoutedEventArgs e) => DailyRewardsOverlay.Visibility = Visibility.Collapsed;

    private async Task LoadDailyRewardsAsync()
    {
        if (_token is null) return;
        try
        {
            var response = await _api.GetDailyRewardsAsync(_token, _hwid);
            if (!response.IsSuccess || response.Data is null)
            {
                SetStatus(DailyRewardsStatusText, NonEmpty(response.Message, "Награды недоступны"), false);
                return;
            }
            var data = response.Data;
            DailyRewardsList.ItemsSource = data.Days;
            // The claim button stays disabled while a claim is running, including the reload
            // triggered by that claim.
            ClaimDailyRewardButton.IsEnabled = data.CanClaim && !_isClaimingDailyReward;
            SetStatus(DailyRewardsStatusText, data.CanClaim
                ? $"Серия: {data.Streak} дн. · Награда дня {data.NextDay} ждёт!"
                : $"Серия: {data.Streak} дн. · Следующая награда — завтра", true);
        }
        catch (Exception ex)
        {
            SetStatus(DailyRewardsStatusText, ex.Message, false);
        }
    }

    private async void ClaimDailyReward_Click(object sender, RoutedEventArgs e)
    {
        if (_token is null || _isClaimingDailyReward) return;
        _isClaimingDailyReward = true;
        ClaimDailyRewardButton.IsEnabled = false;
        bool claimed = false;
        try
        {
            var response = await _api.ClaimDailyRewardAsync(_token, _hwid);
            claimed = response.IsSuccess;
            if (response.IsSuccess)
            {
                SoundService.Instance.PlayReady();
                await Task.WhenAll(LoadDailyRewardsAsync(), LoadProfileAsync(), LoadWalletAsync());
            }
            SetStatus(DailyRewardsStatusText, NonEmpty(response.Message, response.IsSuccess ? "Награда получена!" : "Награда недоступна"), response.IsSuccess);
        }
        catch (Exception ex)
        {
            SetStatus(DailyRewardsStatusText, ex.Message, false);
        }
        finally
        {
            _isClaimingDailyReward = false;
            // After a successful claim the button is left as the reload set it. That reload ran
            // while _isClaimingDailyReward was still true, so it stays disabled until the next
            // load. Only a failure re-enables it here.
            if (!claimed) ClaimDailyRewardButton.IsEnabled = true;
        }
    }

    // ---- Колесо удачи ----

    private async void OpenLuckyWheel_Click(object sender, RoutedEventArgs e)
    {
        SoundService.Instance.PlayClick();
        LuckyWheelOverlay.Visibility = Visibility.Visible;
        await LoadLuckyWheelAsync();
    }

    private void CloseLuckyWheel_Click(object sender, RoutedEventArgs e) => LuckyWheelOverlay.Visibility = Visibility.Collapsed;

    private async Task LoadLuckyWheelAsync()
    {
        if (_token is null) return;
        try
        {
            var response = await _api.GetLuckyWheelAsync(_token, _hwid);
            if (!response.IsSuccess || response.Data is null)
            {
                SetStatus(LuckyWheelStatusText, NonEmpty(response.Message, "Колесо удачи недоступно"), false);
                return;
            }
            var wheel = response.Data;
            LuckyWheelPrizesList.ItemsSource = wheel.Prizes;
            LuckyWheelFreeSpinButton.IsEnabled = wheel.CanFreeSpin;
            LuckyWheelFreeSpinButton.Content = wheel.CanFreeSpin
                ? "КРУТИТЬ БЕСПЛАТНО"
                : $"БЕСПЛАТНО ЧЕРЕЗ {TimeSpan.FromMilliseconds(wheel.EffectiveNextFreeMs):hh\\:mm\\:ss}";
            LuckyWheelCrownsSpinButton.Content = $"КРУТИТЬ ЗА {wheel.EffectiveCostCrowns:N0} 👑";
            LuckyWheelRubSpinButton.Content = $"КРУТИТЬ ЗА {wheel.EffectiveCostRub:N0} ₽";
        }
        catch (Exception ex)
        {
            SetStatus(LuckyWheelStatusText, ex.Message, false);
        }
    }

    private async void SpinLuckyWheel_Click(object sender, RoutedEventArgs e)
    {
        if (_token is null || _isSpinningWheel) return;
        // The button's Tag selects the spin mode, and "free" is used when the sender has no Tag.
        var mode = (sender as Button)?.Tag?.ToString() ?? "free";
        _isSpinningWheel = true;
        SetStatus(LuckyWheelStatusText, "Колесо крутится...", true);
        try
        {
            var response = await _api.SpinLuckyWheelAsync(_token, mode, _hwid);
            if (response.IsSuccess)
            {
                SoundService.Instance.PlayReady();
                await Task.WhenAll(LoadLuckyWheelAsync(), LoadProfileAsync(), LoadWalletAsync());
            }
            var prize = response.Data?.WonPrize;
            // The prize is announced only on success with a prize present. Otherwise the server
            // message or a fallback is shown.
            SetStatus(LuckyWheelStatusText, response.IsSuccess && prize is not null
                ? $"Ваш выигрыш: {prize.IconGlyph} {prize.Title} ({prize.RarityBadge})"
                : NonEmpty(response.Message, response.IsSuccess ? "Готово" : "Прокрутка недоступна"), response.IsSuccess);
        }
        catch (Exception ex)
        {
            SetStatus(LuckyWheelStatusText, ex.Message, false);
        }
        finally
        {
            _isSpinningWheel = false;
        }
    }

    private static void SetStatus(TextBlock target, string text, bool success)
    {
        target.Foreground = success ? SuccessBrush : ErrorBrush;
        target.Text = text;
    }

    /// <summary>
    /// A null, empty or whitespace-only message counts as missing.
    /// </summary>
    private static string NonEmpty(string? text, string fallback) => string.IsNullOrWhiteSpace(text) ? fallback : text;
}
