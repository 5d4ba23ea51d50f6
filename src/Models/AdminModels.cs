/*
 * Data shapes that System.Text.Json fills from the admin API replies, mapped key by key through
 * JsonPropertyName. AdminResponse is the envelope, and AdminData is one shared payload type.
 * Whichever endpoint replied, only its keys are filled, and every other member keeps its
 * initializer, so callers read just the members their request returns. AdminPlayer and
 * AdminAuditEntry are list rows that carry ready-made display strings.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalraVo.Models;

/// <summary>
/// Ответ админских endpoint'ов: {"status":"success","message":"...","data":{...}}.
/// </summary>
public sealed class AdminResponse
{
    [JsonPropertyName("status")] public string Status { get; init; } = "";
    [JsonPropertyName("message")] public string Message { get; init; } = "";
    [JsonPropertyName("data")] public AdminData? Data { get; init; }
    /// <summary>
    /// CommandId and CommandStatus are nullable, so null tells a reply without these keys apart
    /// from one that sent an empty string.
    /// </summary>
    [JsonPropertyName("command_id")] public string? CommandId { get; init; }
    [JsonPropertyName("command_status")] public string? CommandStatus { get; init; }
    /// <summary>
    /// The comparison ignores case, so "Success" or "SUCCESS" also count; any other value,
    /// including the empty default when the key is missing, gives false.
    /// </summary>
    public bool IsSuccess => string.Equals(Status, "success", StringComparison.OrdinalIgnoreCase);
}

public sealed class AdminData
{
    // whoami / role
    [JsonPropertyName("login")] public string Login { get; init; } = "";
    /// <summary>
    /// Defaults to "user" when the reply has no role key, so an absent role falls back to an
    /// ordinary user instead of an empty string.
    /// </summary>
    [JsonPropertyName("role")] public string Role { get; init; } = "user";
    [JsonPropertyName("nick")] public string Nick { get; init; } = "";

    // profiles
    [JsonPropertyName("account_id")] public int AccountId { get; init; }
    [JsonPropertyName("rank")] public int Rank { get; init; }
    /// <summary>
    /// Balances are long, so values beyond the int range deserialize without overflow.
    /// </summary>
    [JsonPropertyName("game_money")] public long GameMoney { get; init; }
    [JsonPropertyName("cry_money")] public long CryMoney { get; init; }
    [JsonPropertyName("crown_money")] public long CrownMoney { get; init; }
    /// <summary>
    /// Lists start empty, so a reply without the key gives an empty list that can be iterated
    /// without a null check.
    /// </summary>
    [JsonPropertyName("items")] public List<string> Items { get; init; } = new();

    [JsonPropertyName("settings")] public AdminPaymentSettings? Settings { get; init; }
    [JsonPropertyName("players")] public List<AdminPlayer> Players { get; init; } = new();
    [JsonPropertyName("entries")] public List<AdminAuditEntry> Entries { get; init; } = new();
}

public sealed class AdminPaymentSettings
{
    [JsonPropertyName("yookassa_enabled")] public bool YookassaEnabled { get; init; }
    [JsonPropertyName("shop_id")] public string ShopId { get; init; } = "";
    /// <summary>
    /// Only a flag is carried here; the model has no member for the secret value itself.
    /// </summary>
    [JsonPropertyName("has_secret")] public bool HasSecret { get; init; }
    [JsonPropertyName("return_url")] public string ReturnUrl { get; init; } = "";
    [JsonPropertyName("description")] public string Description { get; init; } = "";
    /// <summary>
    /// The amount limits, VAT code and the three rates below fall back to these initializer values
    /// when the settings object omits their keys.
    /// </summary>
    [JsonPropertyName("min_amount")] public int MinAmount { get; init; } = 50;
    [JsonPropertyName("max_amount")] public int MaxAmount { get; init; } = 50000;
    [JsonPropertyName("send_receipt")] public bool SendReceipt { get; init; }
    [JsonPropertyName("vat_code")] public int VatCode { get; init; } = 1;
    [JsonPropertyName("rate_game_money")] public long RateGameMoney { get; init; } = 20;
    [JsonPropertyName("rate_cry_money")] public long RateCryMoney { get; init; } = 10;
    [JsonPropertyName("rate_crown_money")] public long RateCrownMoney { get; init; } = 5;
    [JsonPropertyName("support_vk")] public string SupportVk { get; init; } = "";
    [JsonPropertyName("support_telegram")] public string SupportTelegram { get; init; } = "";
    [JsonPropertyName("support_discord")] public string SupportDiscord { get; init; } = "";
}

public sealed class AdminPlayer
{
    [JsonPropertyName("account_id")] public int AccountId { get; init; }
    [JsonPropertyName("login")] public string Login { get; init; } = "";
    [JsonPropertyName("role")] public string Role { get; init; } = "user";
    [JsonPropertyName("ban_until")] public long BanUntil { get; init; }
    [JsonPropertyName("ban_reason")] public string BanReason { get; init; } = "";
    [JsonPropertyName("hwid")] public string Hwid { get; init; } = "";
    [JsonPropertyName("ip_address")] public string IpAddress { get; init; } = "";
    [JsonPropertyName("profile_exists")] public bool ProfileExists { get; init; }
    [JsonPropertyName("nick")] public string Nick { get; init; } = "";
    [JsonPropertyName("rank")] public int Rank { get; init; }
    [JsonPropertyName("experience")] public long Experience { get; init; }
    [JsonPropertyName("game_money")] public long GameMoney { get; init; }
    [JsonPropertyName("cry_money")] public long CryMoney { get; init; }
    [JsonPropertyName("crown_money")] public long CrownMoney { get; init; }
    [JsonPropertyName("item_count")] public int ItemCount { get; init; }
    [JsonPropertyName("items")] public List<string> Items { get; init; } = new();

    /// <summary>
    /// Example: login "admin", an empty nick and id 7 give "admin  ·  без профиля  ·  ID 7"; a
    /// whitespace-only nick also counts as no nick.
    /// </summary>
    public string DisplayName => $"{Login}  ·  {(string.IsNullOrWhiteSpace(Nick) ? "без профиля" : Nick)}  ·  ID {AccountId}";
}

public sealed class AdminAuditEntry
{
    [JsonPropertyName("admin_login")] public string AdminLogin { get; init; } = "";
    [JsonPropertyName("action")] public string Action { get; init; } = "";
    [JsonPropertyName("target_id")] public int TargetId { get; init; }
    /// <summary>
    /// Kept as a raw JsonElement, so any JSON shape is accepted; when the key is missing it stays
    /// default with ValueKind Undefined.
    /// </summary>
    [JsonPropertyName("details")] public JsonElement Details { get; init; }
    [JsonPropertyName("created_at")] public DateTime CreatedAt { get; init; }

    /// <summary>
    /// ToLocalTime converts from UTC and treats a value of unspecified kind as UTC; the result
    /// looks like "05.03 14:07  admin → ID 7  ban".
    /// </summary>
    public string DisplayText => $"{CreatedAt.ToLocalTime():dd.MM HH:mm}  {AdminLogin} → ID {TargetId}  {Action}";
}
