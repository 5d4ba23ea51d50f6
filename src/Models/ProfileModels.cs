/*
 * Reply types for the player-facing API, read with System.Text.Json. ApiResponse is the common
 * envelope: besides status and message it can carry session tokens, role, account id, a screenshot
 * request and a ProfileInfo payload, each left null or at its default when the reply omits it.
 * ProfileInfo groups the profile with its clan, banner, achievements and community counters. The
 * smaller classes add display properties computed from the parsed values, so views bind to them
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace JalraVo.Models;

/// <summary>
/// Стандартный ответ API сервера.
/// Ждём формат: {"status":"success","message":"...","data":{...}}.
/// </summary>
public sealed class ApiResponse
{
    [JsonPropertyName("status")] public string Status { get; init; } = "";
    [JsonPropertyName("message")] public string Message { get; init; } = "";
    [JsonPropertyName("token")] public string? Token { get; init; }
    [JsonPropertyName("refresh_token")] public string? RefreshToken { get; init; }
    [JsonPropertyName("role")] public string Role { get; init; } = "user";
    /// <summary>
    /// Nullable, so a missing account id stays null instead of reading as id 0.
    /// </summary>
    [JsonPropertyName("account_id")] public int? AccountId { get; init; }
    [JsonPropertyName("start_info")] public string? StartInfo { get; init; }
    [JsonPropertyName("data")] public ProfileInfo? Data { get; init; }
    [JsonPropertyName("action")] public string? Action { get; init; }
    [JsonPropertyName("request_screenshot")] public bool RequestScreenshot { get; init; }
    [JsonPropertyName("screenshot_reason")] public string? ScreenshotReason { get; init; }
    /// <summary>
    /// Starts empty, so a reply without a permissions key yields no permissions rather than null.
    /// </summary>
    [JsonPropertyName("permissions")] public List<string> Permissions { get; init; } = new();

    /// <summary>
    /// Case-insensitive match on "success"; a missing status leaves the empty default and gives
    /// false.
    /// </summary>
    public bool IsSuccess => string.Equals(Status, "success", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Данные профиля игрока. Все поля кроме статсов игрового аккаунта необязательные,
/// чтобы даже неполный ответ внешнего API нормально парсился.
/// </summary>
public sealed class ProfileInfo
{
    /// <summary>
    /// Defaults to true, so a payload that omits the key is treated as an existing profile; only an
    /// explicit false marks it as absent.
    /// </summary>
    [JsonPropertyName("profile_exists")] public bool ProfileExists { get; init; } = true;
    [JsonPropertyName("username")] public string Username { get; init; } = "";
    [JsonPropertyName("nick")] public string Nick { get; init; } = "";
    [JsonPropertyName("role")] public string Role { get; init; } = "user";
    [JsonPropertyName("permissions")] public List<string> Permissions { get; init; } = new();
    /// <summary>
    /// Nullable dates stay null when absent or sent as JSON null, instead of becoming
    /// DateTime.MinValue.
    /// </summary>
    [JsonPropertyName("registered_at")] public DateTime? RegisteredAt { get; init; }
    [JsonPropertyName("experience")] public long Experience { get; init; }
    [JsonPropertyName("game_money")] public long GameMoney { get; init; }
    [JsonPropertyName("cry_money")] public long CryMoney { get; init; }
    [JsonPropertyName("crown_money")] public long CrownMoney { get; init; }
    [JsonPropertyName("rank")] public int Rank { get; init; }
    [JsonPropertyName("clan_name")] public string ClanName { get; init; } = "";
    [JsonPropertyName("item_count")] public int ItemCount { get; init; }
    [JsonPropertyName("last_seen")] public DateTime? LastSeen { get; init; }
    [JsonPropertyName("clan")] public ClanInfo? Clan { get; init; }
    [JsonPropertyName("telegram_linked")] public bool TelegramLinked { get; init; }
    [JsonPropertyName("discord_linked")] public bool DiscordLinked { get; init; }
    [JsonPropertyName("telegram_username")] public string TelegramUsername { get; init; } = "";
    [JsonPropertyName("discord_username")] public string DiscordUsername { get; init; } = "";
    [JsonPropertyName("items")] public List<ProfileItem> Items { get; init; } = new();
    /// <summary>
    /// Statistics, Banner and Community start as new objects, so their members can be read even
    /// when the reply lacks these sections. Clan and Achievements stay null and need checking.
    /// </summary>
    [JsonPropertyName("statistics")] public ProfileStatistics Statistics { get; init; } = new();
    [JsonPropertyName("achievements")] public ProfileAchievementsData? Achievements { get; init; }
    [JsonPropertyName("banner")] public BannerInfo Banner { get; init; } = new();
    [JsonPropertyName("community")] public CommunityInfo Community { get; init; } = new();
}

public sealed class ProfileAchievementsData
{
    [JsonPropertyName("unlocked_count")] public int UnlockedCount { get; init; }
    [JsonPropertyName("total_tracked")] public int TotalTracked { get; init; }
    [JsonPropertyName("items")] public List<ProfileAchievementItem> Items { get; init; } = new();
}

public sealed class ProfileAchievementItem
{
    [JsonPropertyName("id")] public int Id { get; init; }
    [JsonPropertyName("name")] public string Name { get; init; } = "";
    [JsonPropertyName("desc")] public string Desc { get; init; } = "";
    [JsonPropertyName("type")] public string Type { get; init; } = "badge";
    [JsonPropertyName("image_url")] public string ImageUrl { get; init; } = "";
    /// <summary>
    /// Amount defaults to 1, so an item without an amount key still gets a nonzero target.
    /// </summary>
    [JsonPropertyName("amount")] public long Amount { get; init; } = 1;
    [JsonPropertyName("progress")] public long Progress { get; init; }
    [JsonPropertyName("unlocked")] public bool Unlocked { get; init; }
    /// <summary>
    /// N0 uses the current culture's group separators; for example, progress 1500 of 3000 shows as
    /// "1,500 / 3,000" under an English culture.
    /// </summary>
    public string ProgressText => Unlocked ? "РАЗБЛОКИРОВАНО ✓" : $"{Progress:N0} / {Amount:N0}";
    /// <summary>
    /// Green for unlocked and grey otherwise, given as a hex color string.
    /// </summary>
    public string StatusColor => Unlocked ? "#42D878" : "#A69FA1";
    /// <summary>
    /// Example: progress 30 of 40 gives 75, and progress 50 of 40 is capped at 100. An amount of
    /// zero or less gives 0 instead of dividing by zero.
    /// </summary>
    public double ProgressPercent => Amount <= 0 ? 0 : Math.Min(100, Progress * 100d / Amount);
}

public sealed class TelegramLinkResponse
{
    [JsonPropertyName("status")] public string Status { get; init; } = "";
    [JsonPropertyName("message")] public string Message { get; init; } = "";
    [JsonPropertyName("data")] public TelegramLinkData? Data { get; init; }
    public bool IsSuccess => string.Equals(Status, "success", StringComparison.OrdinalIgnoreCase);
}

public sealed class TelegramLinkData
{
    [JsonPropertyName("code")] public string Code { get; init; } = "";
    [JsonPropertyName("bot_username")] public string BotUsername { get; init; } = "";
    [JsonPropertyName("deep_link")] public string DeepLink { get; init; } = "";
    [JsonPropertyName("expires_in")] public int ExpiresIn { get; init; }
}

public sealed class ClanInfo
{
    [JsonPropertyName("name")] public string Name { get; init; } = "";
    [JsonPropertyName("master")] public string Master { get; init; } = "";
    [JsonPropertyName("role")] public int Role { get; init; }
    [JsonPropertyName("player_points")] public long PlayerPoints { get; init; }
    [JsonPropertyName("invite_date")] public DateTime? InviteDate { get; init; }
    [JsonPropertyName("total_points")] public long TotalPoints { get; init; }
    [JsonPropertyName("position")] public int Position { get; init; }
    [JsonPropertyName("members")] public int Members { get; init; }
    [JsonPropertyName("created_at")] public DateTime? CreatedAt { get; init; }
    /// <summary>
    /// Any role number other than 1 or 2, including the default 0 when the key is missing, shows as
    /// "Боец".
    /// </summary>
    public string RoleText => Role switch
    {
        1 => "Глава клана",
        2 => "Офицер",
        _ => "Боец"
    };
}

public sealed class BannerInfo
{
    /// <summary>
    /// Part ids and their image strings come as separate keys; the strings stay empty when the
    /// server sends no image.
    /// </summary>
    [JsonPropertyName("badge")] public long Badge { get; init; }
    [JsonPropertyName("mark")] public long Mark { get; init; }
    [JsonPropertyName("stripe")] public long Stripe { get; init; }
    [JsonPropertyName("badge_image")] public string BadgeImage { get; init; } = "";
    [JsonPropertyName("mark_image")] public string MarkImage { get; init; } = "";
    [JsonPropertyName("stripe_image")] public string StripeImage { get; init; } = "";
}

public sealed class CommunityInfo
{
    [JsonPropertyName("players_total")] public long PlayersTotal { get; init; }
    /// <summary>
    /// Counts are long and default to 0 when the community block or a key is missing.
    /// </summary>
    [JsonPropertyName("active_24h")] public long Active24h { get; init; }
    [JsonPropertyName("active_record")] public long ActiveRecord { get; init; }
    [JsonPropertyName("clans_total")] public long ClansTotal { get; init; }
}
