/*
 * Defines the data shapes that the launcher's JSON responses are read into, and adds computed text
 * and layout properties for the UI to bind to. Each serialized property maps to a snake_case JSON
 * key through JsonPropertyName. An initializer supplies a fallback whenever that key is absent.
 * Derived getters such as DateText, SummaryText or SafeImageUrl are recomputed on every read from
 * those stored values and are not serialized back under their own keys. ArmoryItemInfo is the only
 * type built in code, through its positional constructor, rather than from JSON.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace JalraVo.Models;

public sealed record ArmoryItemInfo(
    string InternalName,
    string DisplayName,
    Uri? ImageUri,
    bool Equipped,
    string Duration,
    long WeaponKills)
{
    /// <summary>
    /// A count of zero or below shows a placeholder instead of a number. For example, 12345 becomes
    /// "12,345 убийств", with the group separator taken from the current culture.
    /// </summary>
    public string KillsText => WeaponKills <= 0
        ? "Статистика собирается"
        : $"{WeaponKills:N0} убийств";
}

/// <summary>
/// Either the single Match or the Matches list may be filled, depending on the response. Match
/// stays null and Matches stays empty when their keys are absent.
/// </summary>
public sealed class MatchHistoryData
{
    [JsonPropertyName("match")]
    public MatchInfo? Match { get; init; }

    [JsonPropertyName("matches")]
    public List<MatchInfo> Matches { get; init; } = new();
}

public sealed class MatchInfo
{
    [JsonPropertyName("match_id")]
    public string MatchId { get; init; } = "";

    [JsonPropertyName("map_name")]
    public string MapName { get; init; } = "Неизвестная карта";

    [JsonPropertyName("map_image")]
    public string MapImage { get; init; } = "";

    [JsonPropertyName("mode_name")]
    public string ModeName { get; init; } = "Матч";

    [JsonPropertyName("result")]
    public string Result { get; init; } = "Матч";

    /// <summary>
    /// Both team ids read 0 when the response leaves them out.
    /// </summary>
    [JsonPropertyName("winning_team_id")]
    public int WinningTeamId { get; init; }

    [JsonPropertyName("player_team_id")]
    public int PlayerTeamId { get; init; }

    [JsonPropertyName("duration_seconds")]
    public int DurationSeconds { get; init; }

    [JsonPropertyName("ended_at")]
    public DateTime? EndedAt { get; init; }

    [JsonPropertyName("team_scores")]
    public Dictionary<string, int> TeamScores { get; init; } = new();

    [JsonPropertyName("players")]
    public List<MatchPlayerInfo> Players { get; init; } = new();

    /// <summary>
    /// ToLocalTime treats a value whose Kind is Unspecified as UTC. A missing EndedAt shows a dash.
    /// </summary>
    public string DateText =>
        EndedAt?.ToLocalTime().ToString("dd.MM.yyyy · HH:mm") ?? "—";

    /// <summary>
    /// Splits seconds into minutes and seconds, each padded to two digits, with no hour part. For
    /// example, 125 gives "02:05" and 3725 gives "62:05".
    /// </summary>
    public string DurationText =>
        $"{DurationSeconds / 60:00}:{DurationSeconds % 60:00}";

    /// <summary>
    /// Reads teams by the string keys "1" and "2". A missing key counts as 0, so an empty
    /// dictionary shows "0 : 0".
    /// </summary>
    public string ScoreText =>
        $"{TeamScores.GetValueOrDefault("1")} : {TeamScores.GetValueOrDefault("2")}";
}

public sealed class MatchPlayerInfo
{
    [JsonPropertyName("nickname")]
    public string Nickname { get; init; } = "Игрок";

    [JsonPropertyName("clan_name")]
    public string ClanName { get; init; } = "";

    [JsonPropertyName("team_id")]
    public int TeamId { get; init; }

    [JsonPropertyName("class_id")]
    public int ClassId { get; init; }

    [JsonPropertyName("score")]
    public int Score { get; init; }

    [JsonPropertyName("kills")]
    public int Kills { get; init; }

    [JsonPropertyName("deaths")]
    public int Deaths { get; init; }

    /// <summary>
    /// Kills and deaths are printed raw, while the score gets culture group separators.
    /// </summary>
    public string StatsText =>
        $"{Kills} / {Deaths}   ·   {Score:N0} очков";
}

public sealed class ProfileStatistics
{
    [JsonPropertyName("pvp_kills")]
    public long PvpKills { get; init; }

    [JsonPropertyName("pvp_deaths")]
    public long PvpDeaths { get; init; }

    [JsonPropertyName("pvp_wins")]
    public long PvpWins { get; init; }

    [JsonPropertyName("pvp_losses")]
    public long PvpLosses { get; init; }

    [JsonPropertyName("pve_kills")]
    public long PveKills { get; init; }

    [JsonPropertyName("playtime_seconds")]
    public long PlaytimeSeconds { get; init; }
}

/// <summary>
/// Payments is null when the response omits it, so readers must check it before using the limits
/// and rates.
/// </summary>
public sealed class WalletData
{
    [JsonPropertyName("rub_balance")]
    public long RubBalance { get; init; }

    [JsonPropertyName("payments")]
    public PaymentSettingsInfo? Payments { get; init; }

    [JsonPropertyName("transactions")]
    public List<WalletTransactionItem> Transactions { get; init; } = new();
}

public sealed class WalletTransactionItem
{
    [JsonPropertyName("amount")]
    public long Amount { get; init; }

    [JsonPropertyName("description")]
    public string Description { get; init; } = "";

    [JsonPropertyName("created_at")]
    public DateTime? CreatedAt { get; init; }
}

public sealed class PaymentSettingsInfo
{
    [JsonPropertyName("yookassa_enabled")]
    public bool YookassaEnabled { get; init; }

    [JsonPropertyName("shop_id")]
    public string ShopId { get; init; } = "";

    /// <summary>
    /// These defaults apply only when the server leaves the key out. A value the server sends
    /// always replaces them.
    /// </summary>
    [JsonPropertyName("min_amount")]
    public long MinAmount { get; init; } = 50;

    [JsonPropertyName("max_amount")]
    public long MaxAmount { get; init; } = 50_000;

    [JsonPropertyName("rate_game_money")]
    public long RateGameMoney { get; init; } = 1_000;

    [JsonPropertyName("rate_cry_money")]
    public long RateCryMoney { get; init; } = 10;

    [JsonPropertyName("rate_crown_money")]
    public long RateCrownMoney { get; init; } = 50;

    [JsonPropertyName("send_receipt")]
    public bool SendReceipt { get; init; }

    [JsonPropertyName("support_vk")]
    public string SupportVk { get; init; } = "";

    [JsonPropertyName("support_telegram")]
    public string SupportTelegram { get; init; } = "";

    [JsonPropertyName("support_discord")]
    public string SupportDiscord { get; init; } = "";
}

public sealed class PaymentCreateData
{
    [JsonPropertyName("payment_id")]
    public string PaymentId { get; init; } = "";

    [JsonPropertyName("confirmation_url")]
    public string ConfirmationUrl { get; init; } = "";
}

public sealed class PaymentCheckData
{
    [JsonPropertyName("status")]
    public string Status { get; init; } = "";
}

/// <summary>
/// Carries the balance after a pin activation.
/// </summary>
public sealed class PinActivateData
{
    [JsonPropertyName("rub_balance")]
    public long RubBalance { get; init; }
}

public sealed class AdminPinListData
{
    [JsonPropertyName("pins")]
    public List<AdminPinModel> Pins { get; init; } = new();
}

public sealed class AdminPinModel
{
    [JsonPropertyName("code")]
    public string Code { get; init; } = "";

    [JsonPropertyName("max_activations")]
    public int MaxActivations { get; init; }

    [JsonPropertyName("current_activations")]
    public int CurrentActivations { get; init; }

    [JsonPropertyName("note")]
    public string Note { get; init; } = "";

    [JsonPropertyName("expires_at")]
    public DateTime? ExpiresAt { get; init; }

    [JsonPropertyName("created_at")]
    public DateTime? CreatedAt { get; init; }

    [JsonPropertyName("created_by")]
    public string CreatedBy { get; init; } = "";

    [JsonPropertyName("currencies")]
    public Dictionary<string, long> Currencies { get; init; } = new();

    [JsonPropertyName("items")]
    public List<string> Items { get; init; } = new();

    [JsonPropertyName("raw_items")]
    public List<AdminPinRawItem> RawItems { get; init; } = new();

    /// <summary>
    /// Shows used activations against the limit, for example "3 / 10".
    /// </summary>
    public string ActivationsProgressText =>
        $"{CurrentActivations} / {MaxActivations}";

    /// <summary>
    /// A missing or empty creator becomes "Система". A null CreatedAt leaves an empty tail after
    /// the separator. The date is formatted as stored, without the local-time conversion the other
    /// date texts use.
    /// </summary>
    public string DetailsText =>
        $"Создал: {(string.IsNullOrEmpty(CreatedBy) ? "Система" : CreatedBy)}  ·  {(CreatedAt.HasValue ? CreatedAt.Value.ToString("dd.MM.yyyy HH:mm") : "")}";

    /// <summary>
    /// Builds the reward list in a fixed order: rub, game_money, cry_money, crown_money, then the
    /// item count. Zero, negative or missing amounts are skipped. RawItems plays no part here. For
    /// example, {"rub":100,"game_money":5000} with two Items gives "100 ₽, 5,000 WB, Предметов: 2",
    /// and the rub amount is never group-separated. When nothing qualifies, the text is "Без
    /// наград".
    /// </summary>
    public string SummaryText
    {
        get
        {
            var rewards = new List<string>();
            if (Currencies.TryGetValue("rub", out var rub) && rub > 0)
            {
                rewards.Add($"{rub} ₽");
            }

            if (Currencies.TryGetValue("game_money", out var gameMoney) && gameMoney > 0)
            {
                rewards.Add($"{gameMoney:N0} WB");
            }

            if (Currencies.TryGetValue("cry_money", out var cryMoney) && cryMoney > 0)
            {
                rewards.Add($"{cryMoney:N0} K");
            }

            if (Currencies.TryGetValue("crown_money", out var crownMoney) && crownMoney > 0)
            {
                rewards.Add($"{crownMoney:N0} C");
            }

            if (Items.Count > 0)
            {
                rewards.Add($"Предметов: {Items.Count}");
            }

            return rewards.Count > 0 ? string.Join(", ", rewards) : "Без наград";
        }
    }

    /// <summary>
    /// Recomputes SummaryText on every read, so the whole reward list is rebuilt each time this is
    /// bound.
    /// </summary>
    public string DisplayText =>
        $"{Code}  ({CurrentActivations}/{MaxActivations})  ·  {SummaryText}";
}

public sealed class AdminPinRawItem
{
    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("days")]
    public int Days { get; init; }

    [JsonPropertyName("count")]
    public int Count { get; init; }
}

public sealed class NewsData
{
    [JsonPropertyName("news")]
    public List<NewsItem> News { get; init; } = new();
}

public sealed class NewsItem
{
    [JsonPropertyName("title")]
    public string Title { get; init; } = "";

    /// <summary>
    /// The two nullable raw fields take either JSON key. Text picks one of them for display.
    /// </summary>
    [JsonPropertyName("text")]
    public string? TextRaw { get; init; }

    [JsonPropertyName("content")]
    public string? ContentRaw { get; init; }

    [JsonPropertyName("image_url")]
    public string ImageUrl { get; init; } = "";

    [JsonPropertyName("author")]
    public string Author { get; init; } = "";

    [JsonPropertyName("created_at")]
    public DateTime? CreatedAt { get; init; }

    /// <summary>
    /// Prefers TextRaw unless it is null or whitespace, then falls back to ContentRaw, then to an
    /// empty string.
    /// </summary>
    public string Text => string.IsNullOrWhiteSpace(TextRaw)
        ? ContentRaw ?? ""
        : TextRaw;

    /// <summary>
    /// Passes the URL through only when it parses as absolute, is not a UNC path and uses http or
    /// https. The normalized AbsoluteUri is returned in that case. Relative paths, other schemes
    /// and unparsable text all give an empty string.
    /// </summary>
    public string SafeImageUrl
    {
        get
        {
            return Uri.TryCreate(ImageUrl, UriKind.Absolute, out var uri) &&
                   !uri.IsUnc &&
                   (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
                ? uri.AbsoluteUri
                : "";
        }
    }

    public string DateText =>
        CreatedAt?.ToLocalTime().ToString("dd.MM.yyyy · HH:mm") ?? "";

    /// <summary>
    /// Returns the fixed string regardless of the Author sent by the server.
    /// </summary>
    public string DisplayAuthor => "VORTEX";

    /// <summary>
    /// Maps the filtered URL to a WPF Visibility value, so the image area collapses whenever
    /// SafeImageUrl is empty.
    /// </summary>
    public System.Windows.Visibility HasImage =>
        string.IsNullOrWhiteSpace(SafeImageUrl)
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;
}

public sealed class SupportMessagesData
{
    [JsonPropertyName("messages")]
    public List<SupportMessageItem> Messages { get; init; } = new();
}

public sealed class SupportMessageItem
{
    /// <summary>
    /// Messages without a sender key default to "user", which puts them on the non-admin side.
    /// </summary>
    [JsonPropertyName("sender")]
    public string Sender { get; init; } = "user";

    [JsonPropertyName("sender_name")]
    public string SenderName { get; init; } = "";

    [JsonPropertyName("text")]
    public string Text { get; init; } = "";

    [JsonPropertyName("image_url")]
    public string? ImageUrl { get; init; }

    [JsonPropertyName("created_at")]
    public DateTime? CreatedAt { get; init; }

    /// <summary>
    /// Applies the same absolute, non-UNC, http or https check as NewsItem. A null ImageUrl fails
    /// TryCreate and yields an empty string.
    /// </summary>
    public string SafeImageUrl
    {
        get
        {
            return Uri.TryCreate(ImageUrl, UriKind.Absolute, out var uri) &&
                   !uri.IsUnc &&
                   (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
                ? uri.AbsoluteUri
                : "";
        }
    }

    public bool HasImage => !string.IsNullOrWhiteSpace(SafeImageUrl);

    /// <summary>
    /// The comparison ignores case, so "Admin" and "ADMIN" both count. Any other sender, including
    /// a null one, is treated as the user.
    /// </summary>
    public bool IsAdmin =>
        string.Equals(Sender, "admin", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Admin messages get a fixed title. Other messages use SenderName, or "Вы" when SenderName is
    /// blank.
    /// </summary>
    public string HeaderText =>
        IsAdmin
            ? "👑 Администрация Vortex"
            : string.IsNullOrWhiteSpace(SenderName)
                ? "Вы"
                : SenderName;

    /// <summary>
    /// Shows day, month and time without the year, converted to local time.
    /// </summary>
    public string TimeText =>
        CreatedAt?.ToLocalTime().ToString("dd.MM HH:mm") ?? "";

    /// <summary>
    /// Admin messages are aligned left and all others right.
    /// </summary>
    public System.Windows.HorizontalAlignment Align =>
        IsAdmin
            ? System.Windows.HorizontalAlignment.Left
            : System.Windows.HorizontalAlignment.Right;

    /// <summary>
    /// The brushes are hex color strings chosen only by IsAdmin, for XAML to convert when binding.
    /// </summary>
    public string BackgroundBrush => IsAdmin ? "#260E12" : "#140B0D";

    public string BorderBrush => IsAdmin ? "#731C24" : "#2E1A1E";
}

public sealed class ServerStatsResponse
{
    [JsonPropertyName("status")]
    public string? Status { get; init; }

    [JsonPropertyName("data")]
    public ServerStatsData? Data { get; init; }

    /// <summary>
    /// A null or missing status gives false. Data can still be null even when this is true.
    /// </summary>
    public bool IsSuccess =>
        string.Equals(Status, "success", StringComparison.OrdinalIgnoreCase);
}

public sealed class ServerStatsData
{
    /// <summary>
    /// When the key is absent, the status defaults to "online" and the name to "Vortex Alpha".
    /// </summary>
    [JsonPropertyName("server_status")]
    public string ServerStatus { get; init; } = "online";

    [JsonPropertyName("region")]
    public string Region { get; init; } = "";

    [JsonPropertyName("server_name")]
    public string ServerName { get; init; } = "Vortex Alpha";

    [JsonPropertyName("online_count")]
    public int OnlineCount { get; init; }

    [JsonPropertyName("game_online")]
    public int GameOnline { get; init; }

    [JsonPropertyName("launcher_online")]
    public int LauncherOnline { get; init; }

    [JsonPropertyName("record_count")]
    public int RecordCount { get; init; }
}
