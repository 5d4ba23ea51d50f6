using System;
using System.Text.Json.Serialization;

namespace JalraVo.Models;

/// <summary>
/// Ответ endpoint'а getMatchHistory / getMatchDetails: {"status":"success","message":"...","data":{...}}.
/// </summary>
public sealed class MatchHistoryResponse
{
    /// <summary>
    /// Missing keys leave Status and Message empty rather than null, so IsSuccess is false and
    /// Message can be shown directly.
    /// </summary>
    [JsonPropertyName("status")] public string Status { get; init; } = "";
    [JsonPropertyName("message")] public string Message { get; init; } = "";
    /// <summary>
    /// Data may be null even when IsSuccess is true; check both before reading it.
    /// </summary>
    [JsonPropertyName("data")] public MatchHistoryData? Data { get; init; }
    /// <summary>
    /// Case-insensitive: "success" and "SUCCESS" both pass. Any other value, including an empty
    /// status, fails.
    /// </summary>
    public bool IsSuccess => string.Equals(Status, "success", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Ответ endpoint'а getWallet: {"status":"success","message":"...","data":{...}}.
/// </summary>
public sealed class WalletResponse
{
    [JsonPropertyName("status")] public string Status { get; init; } = "";
    [JsonPropertyName("message")] public string Message { get; init; } = "";
    [JsonPropertyName("data")] public WalletData? Data { get; init; }
    public bool IsSuccess => string.Equals(Status, "success", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Ответ endpoint'а paymentCreate: {"status":"success","message":"...","data":{...}}.
/// </summary>
public sealed class PaymentCreateResponse
{
    [JsonPropertyName("status")] public string Status { get; init; } = "";
    [JsonPropertyName("message")] public string Message { get; init; } = "";
    [JsonPropertyName("data")] public PaymentCreateData? Data { get; init; }
    public bool IsSuccess => string.Equals(Status, "success", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Ответ endpoint'а paymentCheck: {"status":"success","message":"...","data":{...}}.
/// </summary>
public sealed class PaymentCheckResponse
{
    [JsonPropertyName("status")] public string Status { get; init; } = "";
    [JsonPropertyName("message")] public string Message { get; init; } = "";
    [JsonPropertyName("data")] public PaymentCheckData? Data { get; init; }
    /// <summary>
    /// The envelope Status only reports whether the request succeeded; the payment's own state is
    /// in PaymentCheckData.Status.
    /// </summary>
    public bool IsSuccess => string.Equals(Status, "success", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Ответ endpoint'а pinActivate / shopExchange: {"status":"success","message":"...","data":{...}}.
/// </summary>
public sealed class PinActivateResponse
{
    /// <summary>
    /// Shared by pinActivate and shopExchange, so only rub_balance is read from either payload.
    /// </summary>
    [JsonPropertyName("status")] public string Status { get; init; } = "";
    [JsonPropertyName("message")] public string Message { get; init; } = "";
    [JsonPropertyName("data")] public PinActivateData? Data { get; init; }
    public bool IsSuccess => string.Equals(Status, "success", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Ответ endpoint'а getReferrals: {"status":"success","message":"...","data":{...}}.
/// </summary>
public sealed class ReferralsResponse
{
    [JsonPropertyName("status")] public string Status { get; init; } = "";
    [JsonPropertyName("message")] public string Message { get; init; } = "";
    [JsonPropertyName("data")] public ReferralsData? Data { get; init; }
    public bool IsSuccess => string.Equals(Status, "success", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Ответ endpoint'а adminPinList: {"status":"success","message":"...","data":{...}}.
/// </summary>
public sealed class AdminPinListResponse
{
    [JsonPropertyName("status")] public string Status { get; init; } = "";
    [JsonPropertyName("message")] public string Message { get; init; } = "";
    [JsonPropertyName("data")] public AdminPinListData? Data { get; init; }
    public bool IsSuccess => string.Equals(Status, "success", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Ответ endpoint'а getNews: {"status":"success","message":"...","data":{...}}.
/// </summary>
public sealed class NewsResponse
{
    [JsonPropertyName("status")] public string Status { get; init; } = "";
    [JsonPropertyName("message")] public string Message { get; init; } = "";
    [JsonPropertyName("data")] public NewsData? Data { get; init; }
    public bool IsSuccess => string.Equals(Status, "success", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Ответ endpoint'а supportGetMessages: {"status":"success","message":"...","data":{...}}.
/// </summary>
public sealed class SupportMessagesResponse
{
    [JsonPropertyName("status")] public string Status { get; init; } = "";
    [JsonPropertyName("message")] public string Message { get; init; } = "";
    [JsonPropertyName("data")] public SupportMessagesData? Data { get; init; }
    public bool IsSuccess => string.Equals(Status, "success", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Ответ endpoint'а supportSendMessage: {"status":"success","message":"...","data":{...}}.
/// </summary>
public sealed class SupportSendResponse
{
    /// <summary>
    /// Has no Data property, so any "data" object is skipped as an unknown key and only status and
    /// message are read.
    /// </summary>
    [JsonPropertyName("status")] public string Status { get; init; } = "";
    [JsonPropertyName("message")] public string Message { get; init; } = "";
    public bool IsSuccess => string.Equals(Status, "success", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Ответ endpoint'а adminTelegramSettingsGet: {"status":"success","message":"...","data":{...}}.
/// </summary>
public sealed class TelegramSettingsResponse
{
    /// <summary>
    /// The settings payload is not mapped here; only the outcome is read.
    /// </summary>
    [JsonPropertyName("status")] public string Status { get; init; } = "";
    [JsonPropertyName("message")] public string Message { get; init; } = "";
    public bool IsSuccess => string.Equals(Status, "success", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Ответ endpoint'а guardReport: {"status":"success","message":"...","data":{...}}.
/// </summary>
public sealed class GuardReportResponse
{
    /// <summary>
    /// Only the outcome is read; any "data" content is dropped.
    /// </summary>
    [JsonPropertyName("status")] public string Status { get; init; } = "";
    [JsonPropertyName("message")] public string Message { get; init; } = "";
    public bool IsSuccess => string.Equals(Status, "success", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Ответ endpoint'а getDailyRewards / claimDailyReward: {"status":"success","message":"...","data":{...}}.
/// </summary>
public sealed class DailyRewardsResponse
{
    [JsonPropertyName("status")] public string Status { get; init; } = "";
    [JsonPropertyName("message")] public string Message { get; init; } = "";
    [JsonPropertyName("data")] public DailyRewardsData? Data { get; init; }
    public bool IsSuccess => string.Equals(Status, "success", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Ответ endpoint'а getLeaderboard: {"status":"success","message":"...","data":{...}}.
/// </summary>
public sealed class LeaderboardResponse
{
    [JsonPropertyName("status")] public string Status { get; init; } = "";
    [JsonPropertyName("message")] public string Message { get; init; } = "";
    [JsonPropertyName("data")] public LeaderboardData? Data { get; init; }
    public bool IsSuccess => string.Equals(Status, "success", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Ответ endpoint'а getLuckyWheel / spinLuckyWheel: {"status":"success","message":"...","data":{...}}.
/// </summary>
public sealed class LuckyWheelResponse
{
    [JsonPropertyName("status")] public string Status { get; init; } = "";
    [JsonPropertyName("message")] public string Message { get; init; } = "";
    [JsonPropertyName("data")] public LuckyWheelData? Data { get; init; }
    public bool IsSuccess => string.Equals(Status, "success", StringComparison.OrdinalIgnoreCase);
}
