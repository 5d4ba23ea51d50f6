using JalraVo.Models;
using JalraVo.Services;
using VortexServer;
using Xunit;

namespace JalraVo.Tests;

// The launcher's server-backed jobs, each through LauncherApiClient against the stand-in on loopback.
// One class, so these tests run one after another and never see each other's changes half-way.
public sealed class ServerJobTests
{
    private const string Password = "secret-pass-1";
    /// <summary>
    /// One fixed device for all admin calls, because every call is checked against both token and
    /// hwid.
    /// </summary>
    private const string AdminHwid = "tests-admin-hwid";
    /// <summary>
    /// One client shared by every test in the class.
    /// </summary>
    private static readonly LauncherApiClient Api = CreateClient();

    private static LauncherApiClient CreateClient()
    {
        // Touching StandIn.Server first makes sure the server exists before any request.
        _ = StandIn.Server;
        return new LauncherApiClient();
    }

    /// <summary>
    /// "t" plus 12 hex digits, e.g. "t3f2a9c0b1d4e", is unique per call, so tests never share an
    /// account.
    /// </summary>
    private static string NewLogin() => "t" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>A fresh player, registered with the invite key as the register form does.</summary>
    private static async Task<(string Login, string Token, string Hwid, int Id)> NewPlayerAsync()
    {
        // Registration ties the player to this hwid, so later sign-ins from it skip the Telegram
        // code.
        string login = NewLogin(), hwid = "hw-" + login;
        var answer = await Api.RegisterAsync(login, Password, hwid, GameState.InviteKey);
        Assert.True(answer.IsSuccess && !string.IsNullOrWhiteSpace(answer.Token), answer.Message);
        return (login, answer.Token!, hwid, answer.AccountId!.Value);
    }

    /// <summary>Sign in as Submit_Click does, answering the Telegram code when the device is new.</summary>
    private static async Task<string> SignInAsync(string login, string password, string hwid)
    {
        var answer = await Api.LoginAsync(login, password, hwid);
        // LastCode returns the most recent code the server issued to that login.
        if (answer.Status == "2fa_required") answer = await Api.LoginAsync(login, password, hwid, StandIn.Server.LastCode(login));
        Assert.True(answer.IsSuccess && !string.IsNullOrWhiteSpace(answer.Token), answer.Message);
        return answer.Token!;
    }

    private static Task<string> AdminAsync() => SignInAsync(GameState.AdminLogin, GameState.AdminPassword, AdminHwid);

    /// <summary>An admin command as TrackAdminCommandAsync follows it: accepted, then its status.</summary>
    private static async Task CommandAsync(string admin, Task<AdminResponse> call)
    {
        var answer = await call;
        Assert.True(answer.IsSuccess, answer.Message);
        var status = await Api.AdminGetCommandStatusAsync(admin, AdminHwid, answer.CommandId!);
        Assert.True(status.IsSuccess, status.Message);
        // Every admin command in these tests must end with this status, not just be accepted.
        Assert.Equal("completed_offline", status.CommandStatus);
    }

    // ─── Sign in ───────────────────────────────────────────────────────────

    [Fact]
    public async Task SignIn_RegisterThenSignInRestoreAndRefresh()
    {
        var (login, _, hwid, _) = await NewPlayerAsync();

        var signedIn = await Api.LoginAsync(login, Password, hwid);
        Assert.True(signedIn.IsSuccess && signedIn.Token is not null && signedIn.RefreshToken is not null, signedIn.Message);
        Assert.Equal("user", signedIn.Role);
        // A new account has role "user" and no permissions.
        Assert.Empty(signedIn.Permissions);

        // TryRestoreSessionAsync: the saved token first, then the refresh token.
        Assert.True((await Api.ValidateTokenAsync(signedIn.Token!, hwid)).IsSuccess);
        var refreshed = await Api.RefreshTokenAsync(signedIn.RefreshToken!, hwid);
        Assert.True(refreshed.IsSuccess && refreshed.Token is not null, refreshed.Message);
        // A refresh issues a new access token. The old refresh token is then refused, so each one
        // works once.
        Assert.NotEqual(signedIn.Token, refreshed.Token);
        Assert.True((await Api.ValidateTokenAsync(refreshed.Token!, hwid)).IsSuccess);
        Assert.False((await Api.RefreshTokenAsync(signedIn.RefreshToken!, hwid)).IsSuccess);
    }

    [Fact]
    public async Task SignIn_RefusesWrongPasswordAndMissingInviteKey()
    {
        var (login, _, hwid, _) = await NewPlayerAsync();

        var wrong = await Api.LoginAsync(login, "wrong-password", hwid);
        Assert.False(wrong.IsSuccess);
        Assert.Null(wrong.Token);
        // Both an empty and an unknown invite key are refused, and no token comes back.
        foreach (var invite in new[] { "", "NO-SUCH-KEY" })
        {
            var refused = await Api.RegisterAsync(NewLogin(), Password, hwid, invite);
            Assert.False(refused.IsSuccess);
            Assert.Null(refused.Token);
        }
    }

    [Fact]
    public async Task SignIn_NewDeviceNeedsTheTelegramCode()
    {
        var (login, _, _, _) = await NewPlayerAsync();

        var first = await Api.LoginAsync(login, Password, "another-device");
        Assert.Equal("2fa_required", first.Status);
        Assert.Null(first.Token);
        // A wrong code is refused without voiding the issued one. Once confirmed, the device signs
        // in without a code.
        Assert.False((await Api.LoginAsync(login, Password, "another-device", "000000")).IsSuccess);

        var confirmed = await Api.LoginAsync(login, Password, "another-device", StandIn.Server.LastCode(login));
        Assert.True(confirmed.IsSuccess && confirmed.Token is not null, confirmed.Message);
        Assert.True((await Api.LoginAsync(login, Password, "another-device")).IsSuccess);
    }

    // ─── Password ──────────────────────────────────────────────────────────

    [Fact]
    public async Task PasswordReset_WithTheCodeFromTelegram()
    {
        var (login, _, hwid, _) = await NewPlayerAsync();

        // A reset for an unknown login is refused.
        Assert.False((await Api.PasswordResetRequestAsync(NewLogin())).IsSuccess);
        Assert.True((await Api.PasswordResetRequestAsync(login)).IsSuccess);
        // A wrong code does not consume the issued one; LastCode still confirms below.
        Assert.False((await Api.PasswordResetConfirmAsync(login, "000000", "reset-pass-22")).IsSuccess);
        Assert.True((await Api.PasswordResetConfirmAsync(login, StandIn.Server.LastCode(login)!, "reset-pass-22")).IsSuccess);

        // The old password stops working after the reset.
        Assert.False((await Api.LoginAsync(login, Password, hwid)).IsSuccess);
        await SignInAsync(login, "reset-pass-22", hwid);
    }

    [Fact]
    public async Task ChangePasswordThenSignOutEverywhere_RefusesTheOldToken()
    {
        var (login, token, hwid, _) = await NewPlayerAsync();

        // A change requires the current password.
        Assert.False((await Api.ChangePasswordAsync(token, "not-my-password", "changed-pass-3", hwid)).IsSuccess);
        Assert.True((await Api.ChangePasswordAsync(token, Password, "changed-pass-3", hwid)).IsSuccess);
        string second = await SignInAsync(login, "changed-pass-3", hwid);

        // Signing out everywhere revokes both the first token and the one used for this call.
        Assert.True((await Api.LogoutAllSessionsAsync(second, hwid)).IsSuccess);
        Assert.False((await Api.ValidateTokenAsync(token, hwid)).IsSuccess);
        Assert.False((await Api.GetProfileAsync(second, hwid)).IsSuccess);
    }

    // ─── Profile and rank, match history ───────────────────────────────────

    [Fact]
    public async Task Profile_RankProgressAndExperienceLeft_AsApplyProfileAsyncComputesThem()
    {
        string hwid = "tests-player-hwid";
        string token = await SignInAsync(GameState.PlayerLogin, GameState.PlayerPassword, hwid);

        var answer = await Api.GetProfileAsync(token, hwid);
        Assert.True(answer.IsSuccess, answer.Message);
        var profile = answer.Data!;
        Assert.True(profile.ProfileExists);
        Assert.Equal(GameState.PlayerLogin, profile.Username);
        Assert.True(profile.Statistics.PvpKills > 0 && profile.Items.Count > 0);

        int rank = WarfaceRankCalculator.FromExperience(profile.Experience);
        Assert.Equal(11, rank);
        // The last argument is precision: the values are compared to 2 decimal places.
        Assert.Equal(20.69, WarfaceRankCalculator.ProgressToNextRank(profile.Experience, rank), 2);
        // 29 600 is the threshold of rank 12, the one after the seeded player's rank.
        Assert.Equal(29_600, WarfaceRankCalculator.NextRankExperience(rank));
        Assert.Equal(29_600 - profile.Experience, WarfaceRankCalculator.ExperienceRemaining(profile.Experience, rank));
    }

    [Fact]
    public async Task MatchHistory_ThenOneMatchsDetails()
    {
        string hwid = "tests-player-hwid";
        string token = await SignInAsync(GameState.PlayerLogin, GameState.PlayerPassword, hwid);

        var history = await Api.GetMatchHistoryAsync(token, hwid, 4);
        Assert.True(history.IsSuccess, history.Message);
        var latest = history.Data!.Matches[0];
        // Asked for 4, so between 1 and 4 matches come back, newest first.
        Assert.True(history.Data.Matches.Count is > 0 and <= 4);
        Assert.Equal(history.Data.Matches.OrderByDescending(m => m.EndedAt).Select(m => m.MatchId), history.Data.Matches.Select(m => m.MatchId));

        var details = await Api.GetMatchDetailsAsync(token, hwid, latest.MatchId);
        Assert.True(details.IsSuccess, details.Message);
        var match = details.Data!.Match!;
        // The details must agree with the history entry for the same match.
        Assert.Equal(latest.ScoreText, match.ScoreText);
        Assert.Contains(match.Players, p => p.TeamId == 1);
        Assert.Contains(match.Players, p => p.TeamId == 2);

        Assert.False((await Api.GetMatchDetailsAsync(token, hwid, "no-such-match")).IsSuccess);
    }

    // ─── Shop ──────────────────────────────────────────────────────────────

    [Fact]
    public async Task Shop_PurchaseTakesTheMoneyAndAddsTheItem_RefusedWithoutMoney()
    {
        string admin = await AdminAsync();
        var (_, token, hwid, id) = await NewPlayerAsync();

        var catalog = await Api.GetShopCatalogAsync(token, hwid, "", "game_money");
        Assert.True(catalog.IsSuccess && catalog.Data!.Settings!.Enabled, catalog.Message);
        Assert.All(catalog.Data.Offers, o => Assert.Equal("game_money", o.Currency));
        // The cheapest offer, so crediting price + 100 covers it with 100 left.
        var offer = catalog.Data.Offers.MinBy(o => o.Price)!;

        // A new player has no game_money, so the purchase is refused before any credit.
        Assert.False((await Api.ShopBuyAsync(token, hwid, offer.OfferId)).IsSuccess);

        await CommandAsync(admin, Api.AdminUpdateCurrencyAsync(admin, AdminHwid, id, "game_money", "add", offer.Price + 100));
        var bought = await Api.ShopBuyAsync(token, hwid, offer.OfferId);
        Assert.True(bought.IsSuccess, bought.Message);
        // (price + 100) − price = 100.
        Assert.Equal(100, bought.Data!.Balance);

        var profile = (await Api.GetProfileAsync(token, hwid)).Data!;
        Assert.Equal(100, profile.GameMoney);
        Assert.Contains(profile.Items, i => i.Name == offer.Name);
    }

    // ─── Wallet ────────────────────────────────────────────────────────────

    [Fact]
    public async Task Wallet_PinCreditsOnce_PaymentSucceedsOnlyWhenPaid()
    {
        var (_, token, hwid, _) = await NewPlayerAsync();

        var pin = await Api.ActivatePinAsync(token, hwid, GameState.SeedPin);
        Assert.True(pin.IsSuccess, pin.Message);
        // The seeded pin credits 100 ₽; a second activation by the same player is refused.
        Assert.Equal(100, pin.Data!.RubBalance);
        Assert.False((await Api.ActivatePinAsync(token, hwid, GameState.SeedPin)).IsSuccess);

        var created = await Api.PaymentCreateAsync(token, hwid, 500);
        Assert.True(created.IsSuccess, created.Message);
        // The confirmation link points at the same server the client uses.
        Assert.StartsWith(LauncherConfig.HttpBaseUrl, created.Data!.ConfirmationUrl);
        string paymentId = created.Data.PaymentId;

        // PaymentCheckTimer_Tick: success with data.status "succeeded" ends the polling.
        async Task<string?> CheckAsync()
        {
            var check = await Api.PaymentCheckAsync(token, hwid, paymentId);
            Assert.True(check.IsSuccess, check.Message);
            return check.Data?.Status;
        }

        Assert.Equal("pending", await CheckAsync());
        StandIn.Server.MarkPaymentPaid(paymentId);
        Assert.Equal("succeeded", await CheckAsync());
        // A repeated check stays "succeeded" and credits only once: 100 + 500 = 600 below, not
        // 1100.
        Assert.Equal("succeeded", await CheckAsync());

        var wallet = await Api.GetWalletAsync(token, hwid);
        Assert.True(wallet.IsSuccess, wallet.Message);
        Assert.Equal(600, wallet.Data!.RubBalance);
        // Transactions come newest first: the payment, then the pin.
        Assert.Equal(new[] { 500L, 100L }, wallet.Data.Transactions.Select(t => t.Amount));
    }

    // ─── Admin ─────────────────────────────────────────────────────────────

    [Fact]
    public async Task Admin_PlayerCommandsShowInSearchAndAudit_PlayerTokenRefused()
    {
        string admin = await AdminAsync();
        var (login, token, hwid, id) = await NewPlayerAsync();
        async Task<AdminPlayer> FindAsync() => Assert.Single((await Api.AdminSearchPlayersAsync(admin, AdminHwid, login)).Data!.Players);

        // A plain player's token is refused by the admin search.
        Assert.False((await Api.AdminSearchPlayersAsync(token, hwid, "")).IsSuccess);

        // "add" accumulates and "set" overwrites: 1 000 + 500 = 1 500 game_money and 250 crowns.
        await CommandAsync(admin, Api.AdminUpdateCurrencyAsync(admin, AdminHwid, id, "game_money", "add", 1_000));
        await CommandAsync(admin, Api.AdminUpdateCurrencyAsync(admin, AdminHwid, id, "game_money", "add", 500));
        await CommandAsync(admin, Api.AdminUpdateCurrencyAsync(admin, AdminHwid, id, "crown_money", "set", 250));
        await CommandAsync(admin, Api.AdminSetRoleAsync(admin, AdminHwid, id, "moderator"));
        // 7 × 86 400 = 604 800 seconds.
        await CommandAsync(admin, Api.AdminGiveItemAsync(admin, AdminHwid, id, "sr04_shop", 7 * 86_400, 0));
        var player = await FindAsync();
        Assert.Equal((1_500L, 250L, "moderator"), (player.GameMoney, player.CrownMoney, player.Role));
        Assert.Contains("sr04_shop", player.Items);

        // A moderator opens the admin panel but may not change roles.
        Assert.True((await Api.AdminSearchPlayersAsync(token, hwid, login)).IsSuccess);
        Assert.False((await Api.AdminSetRoleAsync(token, hwid, id, "admin")).IsSuccess);

        await CommandAsync(admin, Api.AdminRemoveItemAsync(admin, AdminHwid, id, "sr04_shop"));
        Assert.DoesNotContain("sr04_shop", (await FindAsync()).Items);
        // Removing an item the player no longer has is refused.
        Assert.False((await Api.AdminRemoveItemAsync(admin, AdminHwid, id, "sr04_shop")).IsSuccess);

        // A one-hour ban; it must revoke the token and block sign-in. A length of 0 then lifts it.
        await CommandAsync(admin, Api.AdminSetBanAsync(admin, AdminHwid, id, 3_600, "проверка"));
        Assert.True((await FindAsync()).BanUntil > DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        Assert.False((await Api.ValidateTokenAsync(token, hwid)).IsSuccess);
        Assert.False((await Api.LoginAsync(login, Password, hwid)).IsSuccess);
        await CommandAsync(admin, Api.AdminSetBanAsync(admin, AdminHwid, id, 0, ""));
        await SignInAsync(login, Password, hwid);

        var audit = await Api.AdminGetAuditAsync(admin, AdminHwid);
        Assert.True(audit.IsSuccess, audit.Message);
        var actions = audit.Data!.Entries.Where(e => e.TargetId == id).Select(e => e.Action).ToList();
        // All three currency commands are audited, next to each other action.
        Assert.Equal(3, actions.Count(a => a == "update_currency"));
        Assert.Superset(new HashSet<string> { "set_role", "give_item", "remove_item", "ban", "unban" }, actions.ToHashSet());
    }

    [Fact]
    public async Task Admin_ShopOfferPinCodesAndPaymentSettingsReachThePlayer()
    {
        string admin = await AdminAsync();
        var (_, token, hwid, _) = await NewPlayerAsync();
        async Task<ShopOffer> OfferAsync(int offerId) => (await Api.GetShopCatalogAsync(token, hwid, "", "")).Data!.Offers.Single(o => o.OfferId == offerId);

        // A non-featured offer, so turning "featured" on is visible.
        var offer = (await Api.GetShopCatalogAsync(token, hwid, "", "game_money")).Data!.Offers.First(o => !o.Featured);
        Assert.True((await Api.AdminShopSaveOfferAsync(admin, AdminHwid, offer.OfferId, 20_000, 10, 0, false, true)).IsSuccess);
        var changed = await OfferAsync(offer.OfferId);
        // 20 000 with a 10 % discount gives 18 000.
        Assert.Equal((18_000L, 10, true), (changed.Price, changed.Discount, changed.Featured));
        Assert.Contains((await Api.AdminShopGetAsync(admin, AdminHwid, "", true)).Data!.Offers, o => o.OfferId == offer.OfferId);
        Assert.True((await Api.AdminShopResetOfferAsync(admin, AdminHwid, offer.OfferId)).IsSuccess);
        // Reset brings back the catalog price and the unfeatured state.
        Assert.Equal((offer.Price, false), ((await OfferAsync(offer.OfferId)).Price, (await OfferAsync(offer.OfferId)).Featured));

        // Pin codes, in the payload AdminPinSubmit_Click builds.
        string code = "T-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        object Pin(long rub) => new
        {
            token = admin, hwid = AdminHwid, code, maxActivations = 1,
            currencies = new { rub, cry_money = 0L, crown_money = 0L, game_money = 0L },
            items = new List<object> { new { name = "kn01", days = 3, count = 0 } },
        };
        Assert.True((await Api.AdminPinCreateAsync(admin, AdminHwid, Pin(70))).IsSuccess);
        // The same code cannot be created twice; updating it changes the ₽ from 70 to 80.
        Assert.False((await Api.AdminPinCreateAsync(admin, AdminHwid, Pin(70))).IsSuccess);
        Assert.True((await Api.AdminPinUpdateAsync(admin, AdminHwid, Pin(80))).IsSuccess);
        var listed = Assert.Single((await Api.AdminPinListAsync(admin, AdminHwid)).Data!.Pins, p => p.Code == code);
        Assert.Equal((80L, "kn01", 3), (listed.Currencies["rub"], listed.RawItems[0].Name, listed.RawItems[0].Days));
        // A fresh player starts at 0 ₽, so the balance equals the pin's 80.
        Assert.Equal(80, (await Api.ActivatePinAsync(token, hwid, code)).Data!.RubBalance);
        Assert.True((await Api.AdminPinDeleteAsync(admin, AdminHwid, code)).IsSuccess);
        Assert.DoesNotContain((await Api.AdminPinListAsync(admin, AdminHwid)).Data!.Pins, p => p.Code == code);

        // Payment settings, in the payload AdminPaymentsSave_Click builds from the loaded ones.
        var settings = (await Api.AdminPaymentsGetAsync(admin, AdminHwid)).Data!.Settings!;
        Assert.True(settings.HasSecret);
        object Payments(int minAmount) => new
        {
            token = admin, hwid = AdminHwid, yookassaEnabled = settings.YookassaEnabled, shopId = settings.ShopId, secretKey = "",
            returnUrl = settings.ReturnUrl, description = settings.Description, minAmount, maxAmount = settings.MaxAmount,
            sendReceipt = settings.SendReceipt, defaultVatCode = settings.VatCode, rateGameMoney = settings.RateGameMoney,
            rateCryMoney = settings.RateCryMoney, rateCrownMoney = settings.RateCrownMoney,
            supportVk = settings.SupportVk, supportTelegram = "@vortex_support", supportDiscord = settings.SupportDiscord,
        };
        Assert.True((await Api.AdminPaymentsSaveAsync(admin, AdminHwid, Payments(300))).IsSuccess);
        // Payment settings are shared server-wide, so the old minimum is restored even if an
        // assertion fails.
        try
        {
            var wallet = (await Api.GetWalletAsync(token, hwid)).Data!;
            Assert.Equal((300L, "@vortex_support"), (wallet.Payments!.MinAmount, wallet.Payments.SupportTelegram));
            // 200 is below the new minimum of 300.
            Assert.False((await Api.PaymentCreateAsync(token, hwid, 200)).IsSuccess);
        }
        finally
        {
            Assert.True((await Api.AdminPaymentsSaveAsync(admin, AdminHwid, Payments(settings.MinAmount))).IsSuccess);
        }

        // A player's token is refused on every admin endpoint.
        Assert.False((await Api.AdminPaymentsGetAsync(token, hwid)).IsSuccess);
        Assert.False((await Api.AdminPinListAsync(token, hwid)).IsSuccess);
        Assert.False((await Api.AdminShopSaveOfferAsync(token, hwid, offer.OfferId, 1, 0, 0, false, false)).IsSuccess);
    }

    // ─── Leaderboard, daily reward, lucky wheel, server stats, link codes ──

    [Fact]
    public async Task Leaderboard_AndServerStats()
    {
        // Adds at least one profile, so the board and online count are not empty.
        await NewPlayerAsync();

        var board = await Api.GetLeaderboardAsync(15);
        Assert.True(board.IsSuccess, board.Message);
        var leaders = board.Data!.Leaders;
        // Positions run 1..N with no gaps, ordered by experience.
        Assert.Equal(Enumerable.Range(1, leaders.Count), leaders.Select(l => l.Position));
        Assert.Equal(leaders.OrderByDescending(l => l.Experience).Select(l => l.ProfileId), leaders.Select(l => l.ProfileId));
        Assert.Matches(@"^\d+\.\d\d$", leaders[0].Kd);

        var stats = await Api.GetServerStatsAsync("tests-hwid");
        Assert.True(stats.IsSuccess);
        Assert.Equal("online", stats.Data!.ServerStatus);
        Assert.True(stats.Data.OnlineCount >= 1 && stats.Data.RecordCount >= stats.Data.OnlineCount);
    }

    [Fact]
    public async Task DailyReward_ClaimedOncePerDay()
    {
        var (_, token, hwid, _) = await NewPlayerAsync();

        var before = (await Api.GetDailyRewardsAsync(token, hwid)).Data!;
        Assert.True(before.CanClaim);
        var day = Assert.Single(before.Days, d => d.Status == "available");
        // The only available day is the one NextDay names.
        Assert.Equal(before.NextDay, day.Day);

        var claimed = await Api.ClaimDailyRewardAsync(token, hwid);
        Assert.True(claimed.IsSuccess, claimed.Message);
        Assert.True(claimed.Data!.ClaimedToday && !claimed.Data.CanClaim);
        var profile = (await Api.GetProfileAsync(token, hwid)).Data!;
        // The new player's balance in that currency must equal the day's reward.
        Assert.Equal(day.Amount, day.Currency switch { "game_money" => profile.GameMoney, "cry_money" => profile.CryMoney, _ => profile.CrownMoney });

        Assert.False((await Api.ClaimDailyRewardAsync(token, hwid)).IsSuccess);
    }

    [Fact]
    public async Task LuckyWheel_FreeSpinThenItsWait_PaidModesTakeTheirCost()
    {
        string admin = await AdminAsync();
        var (_, token, hwid, id) = await NewPlayerAsync();

        Assert.True((await Api.GetLuckyWheelAsync(token, hwid)).Data!.CanFreeSpin);
        var free = await Api.SpinLuckyWheelAsync(token, "free", hwid);
        Assert.True(free.IsSuccess, free.Message);
        Assert.Contains(free.Data!.WonPrize!.Id, free.Data.Prizes.Select(p => p.Id));

        var wheel = (await Api.GetLuckyWheelAsync(token, hwid)).Data!;
        Assert.False(wheel.CanFreeSpin);
        // The next free spin comes within 24 h, i.e. 86 400 000 ms.
        Assert.InRange(wheel.EffectiveNextFreeMs, 1, 24 * 3_600_000);
        Assert.False((await Api.SpinLuckyWheelAsync(token, "free", hwid)).IsSuccess);

        Assert.False((await Api.SpinLuckyWheelAsync(token, "rub", hwid)).IsSuccess);
        // Set to exactly the cost, so the spin leaves 0 ₽.
        await CommandAsync(admin, Api.AdminUpdateCurrencyAsync(admin, AdminHwid, id, "rub", "set", wheel.EffectiveCostRub));
        var rub = await Api.SpinLuckyWheelAsync(token, "rub", hwid);
        Assert.True(rub.IsSuccess, rub.Message);
        Assert.Equal(0, rub.Data!.RubBalance);

        // One crown short is refused; adding 1 reaches the cost.
        await CommandAsync(admin, Api.AdminUpdateCurrencyAsync(admin, AdminHwid, id, "crown_money", "set", wheel.EffectiveCostCrowns - 1));
        Assert.False((await Api.SpinLuckyWheelAsync(token, "crowns", hwid)).IsSuccess);
        await CommandAsync(admin, Api.AdminUpdateCurrencyAsync(admin, AdminHwid, id, "crown_money", "add", 1));
        Assert.True((await Api.SpinLuckyWheelAsync(token, "crowns", hwid)).IsSuccess);
    }

    [Fact]
    public async Task LinkCodes_TelegramAndDiscord_TakenByTheBotLinkTheAccount()
    {
        var (login, token, hwid, _) = await NewPlayerAsync();

        var telegram = await Api.TelegramLinkStartAsync(token, hwid);
        Assert.True(telegram.IsSuccess, telegram.Message);
        // Each link start issues a new code to the login, so LastCode matches the one just
        // returned.
        Assert.Equal(StandIn.Server.LastCode(login), telegram.Data!.Code);
        var discord = await Api.DiscordLinkStartAsync(token, hwid);
        Assert.True(discord.IsSuccess, discord.Message);
        Assert.Equal(StandIn.Server.LastCode(login), discord.Data!.Code);
        // Unlinking before anything is linked is refused.
        Assert.False((await Api.TelegramUnlinkAsync(token, hwid)).IsSuccess);

        // Acts as the bot taking each code for the given username.
        StandIn.Server.TakeLinkCode("telegram", telegram.Data.Code, "tg_" + login);
        StandIn.Server.TakeLinkCode("discord", discord.Data.Code, "ds_" + login);
        var profile = (await Api.GetProfileAsync(token, hwid)).Data!;
        Assert.Equal((true, "tg_" + login, true, "ds_" + login), (profile.TelegramLinked, profile.TelegramUsername, profile.DiscordLinked, profile.DiscordUsername));

        // A linked account may ask for a new code (relink); unlinking then succeeds.
        Assert.True((await Api.TelegramLinkStartAsync(token, hwid)).IsSuccess);
        Assert.True((await Api.TelegramUnlinkAsync(token, hwid)).IsSuccess);
        Assert.True((await Api.DiscordUnlinkAsync(token, hwid)).IsSuccess);
        profile = (await Api.GetProfileAsync(token, hwid)).Data!;
        Assert.False(profile.TelegramLinked || profile.DiscordLinked);
    }
}
