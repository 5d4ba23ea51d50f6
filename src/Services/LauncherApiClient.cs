using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using JalraVo.Models;

namespace JalraVo.Services;

public sealed class LauncherApiClient
{
    public Task<ApiResponse> RegisterAsync(string login, string password, string hwid, string inviteKey = "", CancellationToken ct = default) =>
        SendAsync("register", new { login, password, hwid, inviteKey }, ct);

    public Task<ApiResponse> LoginAsync(string login, string password, string hwid, string? twoFactorCode = null, CancellationToken ct = default) =>
        SendAsync("auth", new { login, password, hwid, twoFactorCode = twoFactorCode ?? "" }, ct);

    public Task<ApiResponse> ValidateTokenAsync(string token, string hwid, CancellationToken ct = default) =>
        SendAsync("authToken", new { token, hwid }, ct);

    public Task<ApiResponse> RefreshTokenAsync(string refreshToken, string hwid, CancellationToken ct = default) =>
        SendAsync("refreshToken", new { refreshToken, hwid }, ct);

    public Task<ApiResponse> GetProfileAsync(string token, string hwid, CancellationToken ct = default) =>
        SendAsync("getProfileInfo", new { token, hwid }, ct);

    public Task<MatchHistoryResponse> GetMatchHistoryAsync(string token, string hwid, int limit = 10, CancellationToken ct = default) =>
        SendTypedAsync<MatchHistoryResponse>("getMatchHistory", new { token, hwid, limit }, ct);

    public Task<MatchHistoryResponse> GetMatchDetailsAsync(string token, string hwid, string matchId, CancellationToken ct = default) =>
        SendTypedAsync<MatchHistoryResponse>("getMatchDetails", new { token, hwid, matchId }, ct);

    public Task<ApiResponse> GetStartGameInfoAsync(string token, string hwid, CancellationToken ct = default) =>
        SendAsync("getStartGameInfo", new { token, hwid }, ct);

    public Task<ShopResponse> GetShopCatalogAsync(string token, string hwid, string query, string currency, CancellationToken ct = default) =>
        SendTypedAsync<ShopResponse>("getShopCatalog", new { token, hwid, query, currency }, ct);

    public Task<ShopResponse> ShopBuyAsync(string token, string hwid, int offerId, CancellationToken ct = default) =>
        SendTypedAsync<ShopResponse>("shopBuy", new { token, hwid, offerId }, ct);

    public Task<WalletResponse> GetWalletAsync(string token, string hwid, CancellationToken ct = default) =>
        SendTypedAsync<WalletResponse>("getWallet", new { token, hwid }, ct);

    public Task<PaymentCreateResponse> PaymentCreateAsync(string token, string hwid, long amount, string? email = null, CancellationToken ct = default) =>
        SendTypedAsync<PaymentCreateResponse>("paymentCreate", new { token, hwid, amount, email = email ?? "" }, ct);

    public Task<PaymentCheckResponse> PaymentCheckAsync(string token, string hwid, string paymentId, CancellationToken ct = default) =>
        SendTypedAsync<PaymentCheckResponse>("paymentCheck", new { token, hwid, paymentId }, ct);

    public Task<PinActivateResponse> ShopExchangeAsync(string token, string hwid, string currency, long amount, CancellationToken ct = default) =>
        SendTypedAsync<PinActivateResponse>("shopExchange", new { token, hwid, currency, amount }, ct);

    public Task<PinActivateResponse> ActivatePinAsync(string token, string hwid, string pincode, CancellationToken ct = default) =>
        SendTypedAsync<PinActivateResponse>("pinActivate", new { token, hwid, pincode }, ct);

    public Task<ReferralsResponse> GetReferralsAsync(string token, string hwid, CancellationToken ct = default) =>
        SendTypedAsync<ReferralsResponse>("getReferrals", new { token, hwid }, ct);

    public Task<ApiResponse> ClaimReferralTierAsync(string token, string hwid, int tier, CancellationToken ct = default) =>
        SendAsync("claimReferralTier", new { token, hwid, tier }, ct);

    public Task<AdminPinListResponse> AdminPinListAsync(string token, string hwid, CancellationToken ct = default) =>
        SendTypedAsync<AdminPinListResponse>("adminPinList", new { token, hwid }, ct);

    public Task<AdminResponse> AdminPinCreateAsync(string token, string hwid, object pinData, CancellationToken ct = default) =>
        SendTypedWithAuthAsync<AdminResponse>("adminPinCreate", token, hwid, pinData, ct);

    public Task<AdminResponse> AdminPinUpdateAsync(string token, string hwid, object pinData, CancellationToken ct = default) =>
        SendTypedWithAuthAsync<AdminResponse>("adminPinUpdate", token, hwid, pinData, ct);

    public Task<AdminResponse> AdminPinDeleteAsync(string token, string hwid, string code, CancellationToken ct = default) =>
        SendTypedAsync<AdminResponse>("adminPinDelete", new { token, hwid, code }, ct);

    public Task<AdminResponse> AdminPaymentsGetAsync(string token, string hwid, CancellationToken ct = default) =>
        SendTypedAsync<AdminResponse>("adminPaymentsGet", new { token, hwid }, ct);

    public Task<AdminResponse> AdminPaymentsSaveAsync(string token, string hwid, object paymentSettings, CancellationToken ct = default) =>
        SendTypedWithAuthAsync<AdminResponse>("adminPaymentsSave", token, hwid, paymentSettings, ct);

    public Task<NewsResponse> GetNewsAsync(CancellationToken ct = default) =>
        SendTypedAsync<NewsResponse>("getNews", new { }, ct);

    public Task<ServerStatsResponse> GetServerStatsAsync(string hwid = "", CancellationToken ct = default) =>
        SendTypedAsync<ServerStatsResponse>("getServerStats", new { hwid }, ct);

    public Task<SupportMessagesResponse> SupportGetMessagesAsync(string token, string hwid, CancellationToken ct = default) =>
        SendTypedAsync<SupportMessagesResponse>("supportGetMessages", new { token, hwid }, ct);

    public Task<SupportSendResponse> SupportSendMessageAsync(string token, string hwid, string message, string? imageBase64 = null, CancellationToken ct = default) =>
        SendTypedAsync<SupportSendResponse>("supportSendMessage", new { token, hwid, message, imageBase64 }, ct, string.IsNullOrEmpty(imageBase64) ? 12 : 30);

    public Task<TelegramSettingsResponse> AdminTelegramSettingsGetAsync(string token, string hwid, CancellationToken ct = default) =>
        SendTypedAsync<TelegramSettingsResponse>("adminTelegramSettingsGet", new { token, hwid }, ct);

    public Task<AdminResponse> AdminTelegramSettingsSaveAsync(string token, string hwid, string botToken, string adminChatId, CancellationToken ct = default) =>
        SendTypedAsync<AdminResponse>("adminTelegramSettingsSave", new { token, hwid, botToken, adminChatId }, ct);

    public Task<ShopResponse> AdminShopGetAsync(string token, string hwid, string query, bool onlyChanged, CancellationToken ct = default) =>
        SendTypedAsync<ShopResponse>("adminShopGet", new { token, hwid, query, onlyChanged }, ct);

    public Task<AdminResponse> AdminShopSaveSettingsAsync(string token, string hwid, bool enabled, string disabledMessage, int globalDiscount, CancellationToken ct = default) =>
        SendTypedAsync<AdminResponse>("adminShopSaveSettings", new { token, hwid, enabled, disabledMessage, globalDiscount }, ct);

    public Task<AdminResponse> AdminShopSaveOfferAsync(string token, string hwid, int offerId, long price, int discount, long rubPrice, bool hidden, bool featured, CancellationToken ct = default) =>
        SendTypedAsync<AdminResponse>("adminShopSaveOffer", new { token, hwid, offerId, price, discount, rubPrice, hidden, featured }, ct);

    public Task<AdminResponse> AdminShopResetOfferAsync(string token, string hwid, int offerId, CancellationToken ct = default) =>
        SendTypedAsync<AdminResponse>("adminShopResetOffer", new { token, hwid, offerId }, ct);

    public Task<AdminResponse> AdminSearchPlayersAsync(string token, string hwid, string query, CancellationToken ct = default) =>
        SendTypedAsync<AdminResponse>("adminSearchPlayers", new { token, hwid, query }, ct);

    public Task<AdminResponse> AdminUpdateCurrencyAsync(string token, string hwid, int targetId, string currency, string mode, long amount, CancellationToken ct = default) =>
        SendTypedAsync<AdminResponse>("adminUpdateCurrency", new { token, hwid, targetId, currency, mode, amount }, ct);

    public Task<AdminResponse> AdminSetBanAsync(string token, string hwid, int targetId, long seconds, string reason, CancellationToken ct = default) =>
        SendTypedAsync<AdminResponse>("adminSetBan", new { token, hwid, targetId, seconds, reason }, ct);

    public Task<AdminResponse> AdminSetRoleAsync(string token, string hwid, int targetId, string role, CancellationToken ct = default) =>
        SendTypedAsync<AdminResponse>("adminSetRole", new { token, hwid, targetId, role }, ct);

    public Task<AdminResponse> AdminSearchItemsAsync(string token, string hwid, string query, CancellationToken ct = default) =>
        SendTypedAsync<AdminResponse>("adminSearchItems", new { token, hwid, query }, ct);

    public Task<AdminResponse> AdminGiveItemAsync(string token, string hwid, int targetId, string name, int expirationTime, int quantity, CancellationToken ct = default) =>
        SendTypedAsync<AdminResponse>("adminGiveItem", new { token, hwid, targetId, name, expirationTime, quantity }, ct);

    public Task<AdminResponse> AdminRemoveItemAsync(string token, string hwid, int targetId, string name, CancellationToken ct = default) =>
        SendTypedAsync<AdminResponse>("adminRemoveItem", new { token, hwid, targetId, name }, ct);

    public Task<AdminResponse> AdminResetSessionAsync(string token, string hwid, int targetId, CancellationToken ct = default) =>
        SendTypedAsync<AdminResponse>("adminResetSession", new { token, hwid, targetId }, ct);

    public Task<AdminResponse> AdminGetAuditAsync(string token, string hwid, CancellationToken ct = default) =>
        SendTypedAsync<AdminResponse>("adminGetAudit", new { token, hwid }, ct);

    public Task<AdminResponse> AdminGetCommandStatusAsync(string token, string hwid, string commandId, CancellationToken ct = default) =>
        SendTypedAsync<AdminResponse>("adminGetCommandStatus", new { token, hwid, commandId }, ct);

    public Task<GuardReportResponse> GuardReportAsync(string token, string hwid, string violationType, string details, string? screenshotBase64 = null, CancellationToken ct = default) =>
        SendTypedAsync<GuardReportResponse>("guardReport", new { token, hwid, violationType, details, screenshotBase64 = screenshotBase64 ?? "" }, ct);

    public Task<ApiResponse> GuardHeartbeatAsync(string token, string hwid, int pid, CancellationToken ct = default) =>
        SendAsync("guardHeartbeat", new { token, hwid, pid }, ct);

    public Task<ApiResponse> GuardScreenshotAsync(string token, string hwid, string screenshotBase64, string reason = "admin_request", CancellationToken ct = default) =>
        SendTypedAsync<ApiResponse>("guardScreenshot", new { token, hwid, screenshotBase64, reason }, ct, 30);

    public Task<ApiResponse> CrashReportAsync(string source, string version, string exceptionType, string message, string stack, string hwid, string? token = null, CancellationToken ct = default) =>
        SendTypedAsync<ApiResponse>("crashReport", new { source, version, exceptionType, message, stack, osInfo = Environment.OSVersion.VersionString, hwid, token = token ?? "" }, ct, 5);

    public Task<TelegramLinkResponse> TelegramLinkStartAsync(string token, string hwid, CancellationToken ct = default) =>
        SendTypedAsync<TelegramLinkResponse>("telegramLinkStart", new { token, hwid }, ct);

    public Task<ApiResponse> TelegramUnlinkAsync(string token, string hwid, CancellationToken ct = default) =>
        SendAsync("telegramUnlink", new { token, hwid }, ct);

    public Task<TelegramLinkResponse> DiscordLinkStartAsync(string token, string hwid, CancellationToken ct = default) =>
        SendTypedAsync<TelegramLinkResponse>("discordLinkStart", new { token, hwid }, ct);

    public Task<ApiResponse> DiscordUnlinkAsync(string token, string hwid, CancellationToken ct = default) =>
        SendAsync("discordUnlink", new { token, hwid }, ct);

    public Task<ApiResponse> PasswordResetRequestAsync(string login, CancellationToken ct = default) =>
        SendAsync("passwordResetRequest", new { login }, ct);

    public Task<ApiResponse> PasswordResetConfirmAsync(string login, string code, string newPassword, CancellationToken ct = default) =>
        SendAsync("passwordResetConfirm", new { login, code, newPassword }, ct);

    public Task<DailyRewardsResponse> GetDailyRewardsAsync(string token, string hwid = "", CancellationToken ct = default) =>
        SendTypedAsync<DailyRewardsResponse>("getDailyRewards", new { token, hwid }, ct);

    public Task<DailyRewardsResponse> ClaimDailyRewardAsync(string token, string hwid = "", CancellationToken ct = default) =>
        SendTypedAsync<DailyRewardsResponse>("claimDailyReward", new { token, hwid }, ct);

    public Task<LeaderboardResponse> GetLeaderboardAsync(int limit = 15, CancellationToken ct = default) =>
        SendTypedAsync<LeaderboardResponse>("getLeaderboard", new { limit }, ct);

    public Task<ApiResponse> ChangePasswordAsync(string token, string oldPassword, string newPassword, string hwid = "", CancellationToken ct = default) =>
        SendAsync("changePassword", new { token, oldPassword, newPassword, hwid }, ct);

    public Task<ApiResponse> LogoutAllSessionsAsync(string token, string hwid = "", CancellationToken ct = default) =>
        SendAsync("logoutAllSessions", new { token, hwid }, ct);

    public Task<LuckyWheelResponse> GetLuckyWheelAsync(string token, string hwid = "", CancellationToken ct = default) =>
        SendTypedAsync<LuckyWheelResponse>("getLuckyWheel", new { token, hwid }, ct);

    public Task<LuckyWheelResponse> SpinLuckyWheelAsync(string token, string mode = "free", string hwid = "", CancellationToken ct = default) =>
        SendTypedAsync<LuckyWheelResponse>("spinLuckyWheel", new { token, mode, hwid }, ct);

    private Task<T> SendTypedWithAuthAsync<T>(string type, string token, string hwid, object data, CancellationToken ct, int timeoutSeconds = 12)
    {
        var envelope = JsonSerializer.SerializeToNode(data)?.AsObject() ?? new JsonObject();
        envelope["token"] = token;
        envelope["hwid"] = hwid;
        return SendTypedAsync<T>(type, envelope, ct, timeoutSeconds);
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new FlexibleStringConverter() }
    };

    private async Task<ApiResponse> SendAsync(string type, object data, CancellationToken ct) =>
        await SendTypedAsync<ApiResponse>(type, data, ct);

    private async Task<T> SendTypedAsync<T>(string type, object data, CancellationToken ct, int timeoutSeconds = 12)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
        using TcpClient client = new();
        await client.ConnectAsync(LauncherConfig.ApiHost, LauncherConfig.ApiPort, timeout.Token);
        await using NetworkStream stream = client.GetStream();
        string json = JsonSerializer.Serialize(new { type, data }) + "\n";
        byte[] payload = Encoding.UTF8.GetBytes(json);
        await stream.WriteAsync(payload, timeout.Token);
        await stream.FlushAsync(timeout.Token);
        using StreamReader reader = new(stream, Encoding.UTF8, leaveOpen: true);
        string? line = await reader.ReadLineAsync(timeout.Token);
        if (string.IsNullOrWhiteSpace(line)) throw new IOException("Сервер закрыл соединение без ответа.");
        try { client.Client.Shutdown(SocketShutdown.Both); } catch { }
        return JsonSerializer.Deserialize<T>(line, JsonOptions) ?? throw new IOException("Сервер вернул некорректный ответ.");
    }
}
