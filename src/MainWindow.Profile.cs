/*
 * Fills the profile, account, wallet, match-detail and Discord-linking parts of the main window
 * from API responses. ApplyProfileAsync first resets every field to placeholders through
 * ResetAllProfileUI. It then either fills only the login-level fields for an account without a
 * game profile, or computes rank and stats and hands the rest to ApplyAccountBlocks. Currency
 * amounts go through SetCurrencyValues, which animates counters with per-TextBlock
 * DispatcherTimers kept in _currencyCounterTimers; the ruble amount comes from _rubBalance, which
 * LoadWalletAsync refreshes. Handlers that call the API need _token, open overlays by setting
 * Visibility, and either ignore failures quietly or report them through ShowSettingsError.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using JalraVo.Models;
using JalraVo.Services;
using Microsoft.Web.WebView2.Core;

namespace JalraVo
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Opens the match details overlay for the clicked history entry. The MatchInfo must sit in
        /// the button's Tag, and nothing happens without a session token. The overlay becomes
        /// visible only after a successful response with a match. A failed or empty response, or
        /// any exception, leaves it closed and keeps the previous modal contents.
        /// </summary>
        private async void MatchHistoryItem_Click(object sender, RoutedEventArgs e)
        {
            if (_token is null ||
                sender is not Button button ||
                button.Tag is not MatchInfo item)
            {
                return;
            }

            try
            {
                var response = await _api.GetMatchDetailsAsync(
                    _token,
                    _hwid,
                    item.MatchId);

                // Data and Match can each be null; a failed status and a missing match both end
                // the handler quietly.
                var match = response.Data?.Match;
                if (!response.IsSuccess || match is null)
                {
                    return;
                }

                MatchModalMap.Text = match.MapName;
                MatchModalMode.Text = match.ModeName;
                MatchModalResult.Text = match.Result.ToUpperInvariant();
                MatchModalMapImage.Source = LoadRemoteImage(match.MapImage);
                MatchModalDate.Text = match.DateText;
                MatchModalScore.Text = match.ScoreText;
                MatchModalDuration.Text = "ДЛИТЕЛЬНОСТЬ  " + match.DurationText;

                // Players are split by TeamId 1 and 2, highest score first, and a player with any
                // other TeamId appears in neither list. These queries are deferred, so they run
                // when the item controls enumerate them.
                MatchTeamOneItems.ItemsSource = match.Players
                    .Where(x => x.TeamId == 1)
                    .OrderByDescending(x => x.Score);

                MatchTeamTwoItems.ItemsSource = match.Players
                    .Where(x => x.TeamId == 2)
                    .OrderByDescending(x => x.Score);

                // Set last so the overlay never appears half filled.
                MatchDetailsOverlay.Visibility = Visibility.Visible;
            }
            catch
            {
                // Детали матча не должны ломать профиль.
            }
        }

        /// <summary>
        /// Only hides the overlay; its fields keep the last match until the next history click
        /// overwrites them.
        /// </summary>
        private void MatchDetailsClose_Click(
            object sender,
            RoutedEventArgs e)
        {
            MatchDetailsOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Puts every profile widget back to a placeholder, so ApplyProfileAsync only has to write
        /// the fields it knows. Anything it skips keeps these defaults instead of data from a
        /// previously shown profile. Community counters, link status and the achievements list are
        /// not touched here.
        /// </summary>
        private void ResetAllProfileUI()
        {
            ProfileName.Text = "Игрок";
            DetailedNick.Text = "Игрок";
            UpdateWelcomeNick("Игрок");
            ProfileLogin.Text = "—";
            ProfileExperience.Text = "ПРОФИЛЬ БУДЕТ СОЗДАН ПРИ ПЕРВОМ ВХОДЕ В ИГРУ";
            
            HomeRankLabel.Text = "РАНГ 1  ·  0 / 1 000";
            HomeRankPercent.Text = "0%";
            HomeRankProgress.Value = 0;
            // Animates the three currencies toward zero from whatever is displayed and also pushes
            // _rubBalance to both ruble fields; see AnimateCurrencyCounter for how a later call
            // takes over.
            SetCurrencyValues(0, 0, 0);
            
            SetRankImage(1);
            DetailedClan.Text = "НЕ СОСТОИТ В КЛАНЕ";

            DetailedStats.Text = "Игровой профиль ещё не создан";
            DetailedInventory.Text = "Предметов: 0";
            InventoryItems.ItemsSource = null;

            DetailedKills.Text = "0";
            DetailedDeaths.Text = "0";
            DetailedKd.Text = "0.00";
            DetailedRankPoints.Text = "0";
            DetailedRankProgress.Value = 0;
            DetailedRankProgressText.Text = "До ранга 2: 1 000 опыта";
            DetailedRegistration.Text = "—";
            
            InfoLogin.Text = "—";
            InfoRole.Text = "Игрок";
            InfoLastSeen.Text = "—";
            InfoWinLoss.Text = "0 / 0";
            InfoPlaytime.Text = "0 ч";
            InfoBanner.Text = "Не выбрана";

            BannerNickText.Text = "Боец";
            BannerClanText.Text = "";

            BannerBadgeImage.Source = null;
            BannerStripeImage.Source = null;
            BannerMarkImage.Source = null;

            ProfileRankNumber.Text = "1";
            ProfileRankTitle.Text = "Новобранец";
            ProfileClanPoints.Text = "0";
            ProfileClanDate.Text = "—";
            ProfileClanRole.Text = "—";
            ProfileCaptainText.Text = "—";
            ProfileGamesPlayed.Text = "0";
            
            MatchHistoryItems.ItemsSource = null;
            MatchHistoryEmpty.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Entry point for showing a profile. After the reset it takes one of two paths. An account
        /// without a game profile gets only login, role, registration, link and community fields. A
        /// full profile gets rank, experience, currencies, PvP stats, the top weapons and clan,
        /// then ApplyAccountBlocks for the rest. It awaits the armory lookups, so callers must
        /// await it before relying on the inventory list.
        /// </summary>
        private async Task ApplyProfileAsync(ProfileInfo profile)
        {
            ResetAllProfileUI();

            if (!profile.ProfileExists)
            {
                ProfileName.Text = DetailedNick.Text = profile.Username;
                UpdateWelcomeNick(profile.Username);
                ProfileLogin.Text = profile.Username.ToUpperInvariant();
                InfoLogin.Text = profile.Username;
                BannerNickText.Text = profile.Username;
                // Role matching ignores case, and any role other than owner, admin or moderator
                // shows as a plain player; ApplyAccountBlocks repeats this mapping.
                InfoRole.Text = profile.Role.ToLowerInvariant() switch
                {
                    "owner" => "Владелец",
                    "admin" => "Администратор",
                    "moderator" => "Модератор",
                    _ => "Игрок"
                };
                DetailedRegistration.Text = profile.RegisteredAt?.ToLocalTime().ToString("dd.MM.yyyy") ?? "—";

                UpdateTelegramLinkUi(profile.TelegramLinked, profile.TelegramUsername);
                UpdateDiscordLinkUi(profile.DiscordLinked, profile.DiscordUsername);
                // Without a game profile the rank passed along is 1, matching the rank image set
                // by the reset.
                _discordRpc.UpdateProfile(profile.Username, 1);

                if (profile.Community is not null)
                {
                    CommunityActive.Text = profile.Community.Active24h.ToString("N0");
                    CommunityRecord.Text = profile.Community.ActiveRecord.ToString("N0");
                    CommunityPlayers.Text = profile.Community.PlayersTotal.ToString("N0");
                    CommunityClans.Text = profile.Community.ClansTotal.ToString("N0");
                    // The zero placeholder is written only while no live online count has arrived,
                    // so a live value already on screen is not replaced.
                    if (!_hasLiveOnlineCount)
                    {
                        ProfileOnlineNow.Text = "0";
                        HeaderOnlineText.Text = "Онлайн: 0";
                    }
                }
                return;
            }

            // A blank nick falls back to the login name, the same rule ApplyAccountBlocks uses for
            // the banner and the presence update.
            var nick = string.IsNullOrWhiteSpace(profile.Nick)
                ? profile.Username
                : profile.Nick;

            // All four values derive from total experience. The ProgressToNextRank percentage
            // drives both progress bars and the percent label, while NextRankExperience is shown
            // as the target total in the home label.
            var rank = WarfaceRankCalculator.FromExperience(profile.Experience);
            var currentProgress = WarfaceRankCalculator.ProgressToNextRank(profile.Experience, rank);
            var nextRankExp = WarfaceRankCalculator.NextRankExperience(rank);
            var expRemaining = WarfaceRankCalculator.ExperienceRemaining(profile.Experience, rank);

            ProfileName.Text = DetailedNick.Text = nick;
            UpdateWelcomeNick(nick);
            ProfileLogin.Text = profile.Username.ToUpperInvariant();

            ProfileExperience.Text = $"РАНГ: {rank}  ·  ОПЫТ: {profile.Experience:N0}";
            // Rank 100 and above is treated as the cap and drops the experience fraction.
            HomeRankLabel.Text = rank >= 100
                ? "МАКСИМАЛЬНЫЙ РАНГ"
                : $"РАНГ {rank}  ·  {profile.Experience:N0} / {nextRankExp:N0}";
                
            HomeRankPercent.Text = $"{currentProgress:0}%";
            HomeRankProgress.Value = currentProgress;
            // This runs before the method's first await, so the counter animation started by the
            // reset has not ticked yet and the counters still show the old text. The new animation
            // therefore runs straight from the old value to the new one.
            SetCurrencyValues(profile.GameMoney, profile.CryMoney, profile.CrownMoney);
            
            SetRankImage(rank);

            DetailedKills.Text = profile.Statistics.PvpKills.ToString("N0");
            DetailedDeaths.Text = profile.Statistics.PvpDeaths.ToString("N0");
            // With no deaths the kill count itself is shown as the ratio: 12 kills and 0 deaths
            // gives 12.00, while 12 kills and 5 deaths gives 2.40.
            DetailedKd.Text = profile.Statistics.PvpDeaths == 0
                ? profile.Statistics.PvpKills.ToString("0.00")
                : (
                    profile.Statistics.PvpKills /
                    (double)profile.Statistics.PvpDeaths
                ).ToString("0.00");

            DetailedStats.Text =
                $"Ранг: {rank}\n" +
                $"Опыт: {profile.Experience:N0}\n" +
                $"PvP: {profile.Statistics.PvpKills:N0} убийств / {profile.Statistics.PvpDeaths:N0} смертей\n" +
                $"Победы / поражения: {profile.Statistics.PvpWins:N0} / {profile.Statistics.PvpLosses:N0}\n" +
                $"PvE убийств: {profile.Statistics.PveKills:N0}";

            DetailedRankPoints.Text = profile.Experience.ToString("N0");
            DetailedRankProgress.Value = currentProgress;
            DetailedRankProgressText.Text =
                rank >= 100
                    ? "Достигнут максимальный ранг"
                    : $"До ранга {rank + 1}: {expRemaining:N0} опыта";

            DetailedRegistration.Text =
                profile.RegisteredAt?.ToLocalTime()
                    .ToString("dd.MM.yyyy") ?? "—";

            // The total shown is the server's ItemCount, while the equipped count is taken from
            // the loaded Items list.
            var equippedCount = profile.Items.Count(x => x.Equipped);

            DetailedInventory.Text =
                $"Предметов: {profile.ItemCount:N0} · " +
                $"Экипировано: {equippedCount:N0}";

            // Keeps at most two named weapon items, most weapon kills first; on equal kills an
            // equipped item comes before an unequipped one. With no matching items the list ends
            // up empty.
            var weaponItems = profile.Items
                .Where(x =>
                    !string.IsNullOrWhiteSpace(x.Name) &&
                    IsWeaponItem(x.Name))
                .OrderByDescending(x => x.WeaponKills)
                .ThenByDescending(x => x.Equipped)
                .Take(2)
                .ToArray();

            // The catalog lookups run concurrently, and Task.WhenAll returns results in the order
            // of weaponItems, so the kill ranking is kept.
            InventoryItems.ItemsSource = await Task.WhenAll(
                weaponItems.Select(
                    x => _armoryCatalog.ResolveAsync(x)));

            DetailedClan.Text =
                string.IsNullOrWhiteSpace(profile.ClanName)
                    ? "НЕ СОСТОИТ В КЛАНЕ"
                    : profile.ClanName;

            ApplyAccountBlocks(profile);
        }

        /// <summary>
        /// Replaces the stored permission set rather than merging into it. admin.panel alone
        /// decides the navigation, shop, pins and payments buttons and the role caption.
        /// roles.write separately enables the role selector, so a user can hold either permission
        /// without the other.
        /// </summary>
        private void ApplyAdminAccess(string role, IEnumerable<string> permissions)
        {
            _permissions.Clear();
            foreach (var permission in permissions)
                _permissions.Add(permission);

            AdminNavButton.Visibility = _permissions.Contains("admin.panel")
                ? Visibility.Visible
                : Visibility.Collapsed;
            AdminRoleBox.IsEnabled = _permissions.Contains("roles.write");
            AdminShopButton.Visibility = AdminNavButton.Visibility;
            AdminPinsButton.Visibility = AdminNavButton.Visibility;
            AdminPaymentsButton.Visibility = AdminNavButton.Visibility;
            AdminStatusText.Text = AdminNavButton.Visibility == Visibility.Visible ? "Ваша роль: " + role : "";
        }

        /// <summary>
        /// Holds one running counter timer per TextBlock, keyed by the target, so a new value for
        /// the same block can stop the old animation.
        /// </summary>
        private readonly Dictionary<TextBlock, DispatcherTimer> _currencyCounterTimers = new();

        /// <summary>
        /// Counts a TextBlock from its displayed number to targetVal over about 450 ms with a 25 ms
        /// tick. The start value is parsed from the current text after stripping every non-digit,
        /// so group separators and the suffix drop out: "1 250 ₽" starts at 1250. Text that yields
        /// no number starts from zero.
        /// </summary>
        private void AnimateCurrencyCounter(TextBlock target, long targetVal, string suffix = "")
        {
            if (target == null) return;
            // Новое значение отменяет незаконченную анимацию прежнего: побеждает последнее.
            if (_currencyCounterTimers.Remove(target, out var running)) running.Stop();
            long startVal = 0;
            long.TryParse(Regex.Replace(target.Text ?? "0", @"[^\d]", ""), out startVal);
            // Equal values skip the timer and only rewrite the text in its final format.
            if (startVal == targetVal) { target.Text = $"{targetVal:N0}{suffix}"; return; }
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(25) };
            _currencyCounterTimers[target] = timer;
            var sw = Stopwatch.StartNew();
            timer.Tick += (s, e) => {
                double progress = Math.Min(1.0, sw.ElapsedMilliseconds / 450.0);
                // Cubic ease-out, fast at first and slow near the end. At 225 ms progress is 0.5
                // and ease is 0.875, so counting from 0 to 1000 shows 875.
                double ease = 1 - Math.Pow(1 - progress, 3);
                long currentVal = (long)(startVal + (targetVal - startVal) * ease);
                target.Text = $"{currentVal:N0}{suffix}";
                // Progress is clamped to 1, so a late tick cannot overshoot. The final tick writes
                // targetVal exactly and stops the timer.
                if (progress >= 1.0) { timer.Stop(); target.Text = $"{targetVal:N0}{suffix}"; }
            };
            timer.Start();
        }

        /// <summary>
        /// The three profile counters animate, while the shop and profile value copies are set at
        /// once and skipped when null. Both ruble fields animate toward the cached _rubBalance
        /// rather than an argument, so they show whatever LoadWalletAsync last stored.
        /// </summary>
        private void SetCurrencyValues(long gameMoney, long cryMoney, long crownMoney)
        {
            AnimateCurrencyCounter(ProfileGameMoney, gameMoney, "");
            AnimateCurrencyCounter(ProfileCryMoney, cryMoney, "");
            AnimateCurrencyCounter(ProfileCrownMoney, crownMoney, "");

            if (ShopGameMoney != null) ShopGameMoney.Text = gameMoney.ToString("N0");
            if (ProfileGameMoneyVal != null) ProfileGameMoneyVal.Text = gameMoney.ToString("N0");
            if (ShopCryMoney != null) ShopCryMoney.Text = cryMoney.ToString("N0");
            if (ProfileCryMoneyVal != null) ProfileCryMoneyVal.Text = cryMoney.ToString("N0");
            if (ShopCrownMoney != null) ShopCrownMoney.Text = crownMoney.ToString("N0");
            if (ProfileCrownMoneyVal != null) ProfileCrownMoneyVal.Text = crownMoney.ToString("N0");
            AnimateCurrencyCounter(ProfileRubMoneyVal, _rubBalance, " ₽");

            AnimateCurrencyCounter(ShopRubBalanceText, _rubBalance, " ₽");
        }

        /// <summary>
        /// Refreshes the cached ruble balance, payment settings and transaction history. It does
        /// nothing without a token and leaves everything as it is on a failed response. It swallows
        /// exceptions, so callers cannot tell whether the refresh happened.
        /// </summary>
        private async Task LoadWalletAsync()
        {
            if (_token is null) return;
            try
            {
                var wallet = await _api.GetWalletAsync(_token, _hwid);
                if (wallet.IsSuccess && wallet.Data is not null)
                {
                    _rubBalance = wallet.Data.RubBalance;
                    _paymentSettings = wallet.Data.Payments;
                    // Only the shop balance is animated here; the profile ruble field picks up the
                    // new _rubBalance on the next SetCurrencyValues call.
                    AnimateCurrencyCounter(ShopRubBalanceText, _rubBalance, " ₽");

                    // The null-coalescing operator binds before the conditional, so missing
                    // settings count as false and hide the receipt e-mail field.
                    RechargeEmailBorder.Visibility = _paymentSettings?.SendReceipt ?? false ? Visibility.Visible : Visibility.Collapsed;

                    // A null history is treated as empty, which shows the empty-list text.
                    var history = wallet.Data.Transactions ?? new List<WalletTransactionItem>();
                    WalletHistoryItems.ItemsSource = history;
                    WalletHistoryEmptyText.Visibility = history.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            catch { }
        }

        private async void OpenWalletHistory_Click(object sender, RoutedEventArgs e)
        {
            // The overlay opens before the request, so it shows the previously loaded history
            // until the response replaces it.
            WalletHistoryOverlay.Visibility = Visibility.Visible;
            await LoadWalletAsync();
        }

        private void CloseWalletHistory_Click(object sender, RoutedEventArgs e)
        {
            WalletHistoryOverlay.Visibility = Visibility.Collapsed;
        }

        private void OpenAchievementsModal_Click(object sender, RoutedEventArgs e)
        {
            AchievementsOverlay.Visibility = Visibility.Visible;
        }

        private void CloseAchievementsModal_Click(object sender, RoutedEventArgs e)
        {
            AchievementsOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Fills the achievements modal, account info, community counters, banner, rank and clan
        /// blocks for a full profile, then updates link status and the presence data. In this file
        /// only ApplyProfileAsync calls it, after the reset.
        /// </summary>
        private void ApplyAccountBlocks(ProfileInfo profile)
        {
            // Достижения
            var achievements = profile.Achievements?.Items ?? new List<ProfileAchievementItem>();
            // Missing achievement data shows as an empty list, with zero unlocked and zero tracked
            // in the subtitle and on the button.
            AchievementsListItems.ItemsSource = achievements;
            AchievementsEmptyText.Visibility = achievements.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            AchievementsSubtitleText.Text = $"Разблокировано достижений: {profile.Achievements?.UnlockedCount ?? 0} (отслеживается: {profile.Achievements?.TotalTracked ?? 0})";
            ProfileAchievementsButton.Content = $"🏆  Достижения ({profile.Achievements?.UnlockedCount ?? 0})";
            
            // Аккаунт
            InfoLogin.Text = profile.Username;

            var clan = profile.Clan;

            InfoRole.Text = profile.Role.ToLowerInvariant() switch
            {
                "owner" => "Владелец",
                "admin" => "Администратор",
                "moderator" => "Модератор",
                _ => "Игрок"
            };

            InfoLastSeen.Text =
                profile.LastSeen?.ToLocalTime()
                    .ToString("dd.MM.yyyy HH:mm") ?? "—";

            InfoWinLoss.Text =
                $"{profile.Statistics.PvpWins:N0} / " +
                $"{profile.Statistics.PvpLosses:N0}";

            // Playtime arrives in seconds and is divided by 3600 to show hours.
            InfoPlaytime.Text =
                $"{profile.Statistics.PlaytimeSeconds / 3600:N0} ч";

            CommunityActive.Text = profile.Community.Active24h.ToString("N0");
            CommunityRecord.Text = profile.Community.ActiveRecord.ToString("N0");
            CommunityPlayers.Text = profile.Community.PlayersTotal.ToString("N0");
            CommunityClans.Text = profile.Community.ClansTotal.ToString("N0");

            // The banner is named by its stripe number, and zero or below counts as none chosen.
            InfoBanner.Text =
                profile.Banner.Stripe > 0
                    ? $"№ {profile.Banner.Stripe}"
                    : "Не выбрана";

            BannerNickText.Text =
                string.IsNullOrWhiteSpace(profile.Nick)
                    ? profile.Username
                    : profile.Nick;

            BannerClanText.Text =
                profile.Clan?.Name ?? "";

            // Each banner image loads only for a non-blank URL, and a blank one leaves that image
            // collapsed. The whole banner card hides when all three are blank.
            var badge =
                string.IsNullOrWhiteSpace(profile.Banner.BadgeImage)
                    ? null
                    : LoadRemoteImage(
                        profile.Banner.BadgeImage);

            var stripe =
                string.IsNullOrWhiteSpace(profile.Banner.StripeImage)
                    ? null
                    : LoadRemoteImage(
                        profile.Banner.StripeImage);

            var mark =
                string.IsNullOrWhiteSpace(profile.Banner.MarkImage)
                    ? null
                    : LoadRemoteImage(
                        profile.Banner.MarkImage);

            BannerBadgeImage.Source = badge;
            BannerStripeImage.Source = stripe;
            BannerMarkImage.Source = mark;

            BannerBadgeImage.Visibility =
                badge is null
                    ? Visibility.Collapsed
                    : Visibility.Visible;

            BannerStripeImage.Visibility =
                stripe is null
                    ? Visibility.Collapsed
                    : Visibility.Visible;

            BannerMarkImage.Visibility =
                mark is null
                    ? Visibility.Collapsed
                    : Visibility.Visible;

            ProfileBannerCard.Visibility =
                badge is not null ||
                stripe is not null ||
                mark is not null
                    ? Visibility.Visible
                    : Visibility.Collapsed;

            // Rank is recomputed from experience in the same way ApplyProfileAsync derived it.
            var rankNumber =
    WarfaceRankCalculator.FromExperience(
        profile.Experience);

            ProfileRankNumber.Text =
                rankNumber.ToString();

            ProfileRankTitle.Text =
                GetRankTitle(rankNumber);

            ProfileClanPoints.Text =
                clan?.TotalPoints.ToString("N0")
                ?? "0";

            ProfileClanDate.Text =
                clan?.InviteDate?.ToLocalTime()
                    .ToString("dd.MM.yyyy")
                ?? "—";

            ProfileClanRole.Text =
                clan?.RoleText
                ?? "—";

            // Games played is wins plus losses.
            ProfileGamesPlayed.Text =
                (
                    profile.Statistics.PvpWins +
                    profile.Statistics.PvpLosses
                ).ToString("N0");
            // clan.Master is read only after the null-aware check found a non-blank value, so a
            // null clan shows a dash.
            ProfileCaptainText.Text =
                !string.IsNullOrWhiteSpace(
                    clan?.Master)
                    ? clan.Master
                    : "—";

            // Same rule as in ApplyProfileAsync: zero is shown only until a live count exists.
            if (!_hasLiveOnlineCount)
            {
                ProfileOnlineNow.Text = "0";
                HeaderOnlineText.Text = "Онлайн: 0";
            }

            UpdateTelegramLinkUi(profile.TelegramLinked, profile.TelegramUsername);
            UpdateDiscordLinkUi(profile.DiscordLinked, profile.DiscordUsername);

            var nick = string.IsNullOrWhiteSpace(profile.Nick) ? profile.Username : profile.Nick;
            // Passes the displayed nick and the computed rank to _discordRpc.
            _discordRpc.UpdateProfile(nick, rankNumber);
        }

        private void UpdateTelegramLinkUi(bool linked, string username)
        {
            if (linked)
            {
                var handle = !string.IsNullOrWhiteSpace(username) ? " (@" + username.TrimStart('@') + ")" : "";
                SettingsTgStatusText.Text = "✅ Привязан" + handle + " — восстановление пароля через Telegram активно";
                SettingsTgStatusText.Foreground = SuccessBrush;
                SettingsTgLinkButtonText.Text = "ПЕРЕПРИВЯЗАТЬ";
                SettingsTgUnlinkButton.Visibility = Visibility.Visible;
            }
            else
            {
                SettingsTgStatusText.Text = "Telegram не привязан (для восстановления пароля)";
                SettingsTgStatusText.Foreground = new SolidColorBrush(Color.FromRgb(154, 147, 149));
                SettingsTgLinkButtonText.Text = "ПРИВЯЗАТЬ TELEGRAM";
                SettingsTgUnlinkButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Same layout as the Telegram status, except the username is shown as given, without an
        /// "@".
        /// </summary>
        private void UpdateDiscordLinkUi(bool linked, string username)
        {
            if (linked)
            {
                var handle = !string.IsNullOrWhiteSpace(username) ? " (" + username + ")" : "";
                SettingsDsStatusText.Text = "✅ Привязан" + handle + " — восстановление пароля через Discord активно";
                SettingsDsStatusText.Foreground = SuccessBrush;
                SettingsDsLinkButtonText.Text = "ПЕРЕПРИВЯЗАТЬ";
                SettingsDsUnlinkButton.Visibility = Visibility.Visible;
            }
            else
            {
                SettingsDsStatusText.Text = "Discord не привязан (альтернативный способ сброса пароля)";
                SettingsDsStatusText.Foreground = new SolidColorBrush(Color.FromRgb(154, 147, 149));
                SettingsDsLinkButtonText.Text = "ПРИВЯЗАТЬ DISCORD";
                SettingsDsUnlinkButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Requests a Discord link code, copies it to the clipboard, opens the deep link if one
        /// came back, and starts polling. The button stays disabled during the request and is
        /// re-enabled in finally, including after an early return or an error.
        /// </summary>
        private async void SettingsDsLink_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_token)) return;
            SettingsDsLinkButton.IsEnabled = false;
            try
            {
                var response = await _api.DiscordLinkStartAsync(_token, _hwid);
                if (!response.IsSuccess || response.Data is null)
                {
                    ShowSettingsError(response.Message ?? "Не удалось создать код привязки Discord.");
                    return;
                }

                bool copied = true;
                // A clipboard failure is not fatal; it only changes the wording, and the code is
                // still shown so it can be typed by hand.
                try { Clipboard.SetText(response.Data.Code); } catch { copied = false; }

                if (!string.IsNullOrWhiteSpace(response.Data.DeepLink))
                {
                    try
                    {
                        // UseShellExecute lets the system open the link with its registered
                        // handler. A failure is ignored because the code has already been copied
                        // or is shown.
                        Process.Start(new ProcessStartInfo(response.Data.DeepLink) { UseShellExecute = true });
                    }
                    catch { }
                }

                SettingsDsStatusText.Foreground = new SolidColorBrush(Color.FromRgb(245, 176, 65));
                SettingsDsStatusText.Text = "Введите на Discord-сервере команду /link с кодом " + response.Data.Code + (copied ? " (код скопирован в буфер, 15 мин.)" : " (15 мин.)");
                SettingsStatusText.Foreground = SuccessBrush;
                SettingsStatusText.Text = "Код " + response.Data.Code + (copied ? " скопирован!" : ":") + " Введите /link в Discord-сервере Vortex";

                // Polling starts only after a successful code request.
                StartSocialLinkPolling("discord");
            }
            catch (Exception ex)
            {
                ShowSettingsError(ex.Message);
            }
            finally
            {
                SettingsDsLinkButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Removes the Discord link. On success the UI switches to the unlinked state locally,
        /// without reloading the profile. Errors go to the settings status, and the button is
        /// re-enabled in every case.
        /// </summary>
        private async void SettingsDsUnlink_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_token)) return;
            SettingsDsUnlinkButton.IsEnabled = false;
            try
            {
                var response = await _api.DiscordUnlinkAsync(_token, _hwid);
                if (!response.IsSuccess)
                {
                    ShowSettingsError(response.Message ?? "Не удалось отвязать Discord.");
                    return;
                }

                UpdateDiscordLinkUi(false, "");
                SettingsStatusText.Foreground = SuccessBrush;
                SettingsStatusText.Text = "Discord отвязан от аккаунта";
            }
            catch (Exception ex)
            {
                ShowSettingsError(ex.Message);
            }
            finally
            {
                SettingsDsUnlinkButton.IsEnabled = true;
            }
        }
    }
}
