/*
 * Defines the JSON shapes the launcher reads from its backend for these features: referrals, daily
 * rewards, the leaderboard, the lucky wheel, and the game and launcher update manifests.
 * System.Text.Json fills each class through its init-only properties. Read-only computed
 * properties then turn the raw tier, status, rarity, position or currency values into labels, hex
 * colour strings, WPF `Thickness` values and image paths for the UI. The classes share no state
 * and need no call order, because every derived value is worked out again from the stored fields
 * on each read. A custom converter lets the wheel prize id arrive as either a JSON string or a
 * JSON number.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalraVo.Models
{
    // ==========================================================
    // МОДЕЛИ ДЛЯ БЛОКА "ДРУЗЬЯ" (REFERRALS)
    // ==========================================================
    public sealed class ReferralsData
    {
        [JsonPropertyName("referral_count")] public int ReferralCount { get; init; }
        [JsonPropertyName("referral_code")] public string ReferralCode { get; init; } = "";
        [JsonPropertyName("referral_link")] public string ReferralLink { get; init; } = "";
        
        /// <summary>
        /// The list starts empty, so a response without the "referrals" key gives an empty
        /// collection rather than null; the same holds for ClaimedTiers and Tiers below.
        /// </summary>
        [JsonPropertyName("referrals")] 
        public List<ReferralFriendItem> Referrals { get; init; } = new();
        
        /// <summary>
        /// Holds the tier numbers the server reports as already claimed; nothing in this file reads
        /// it, because each tier's own Status drives its button.
        /// </summary>
        [JsonPropertyName("claimed_tiers")] 
        public List<int> ClaimedTiers { get; init; } = new();
        
        [JsonPropertyName("tiers")] 
        public List<ReferralTierItem> Tiers { get; init; } = new();
    }

    public sealed class ReferralFriendItem
    {
        [JsonPropertyName("login")] public string Login { get; init; } = "";
        [JsonPropertyName("date")] public string? Date { get; init; }
    }

    public sealed class ReferralTierItem
    {
        /// <summary>
        /// Every styling property below switches on this value. Only tiers 1, 2, 3, 5 and 10 have
        /// their own branches, and any other number falls through to the shared default look and an
        /// empty NominalText.
        /// </summary>
        [JsonPropertyName("tier")] public int Tier { get; init; }
        [JsonPropertyName("target")] public int Target { get; init; }
        
        [JsonPropertyName("title")] public string Title { get; init; } = "";
        [JsonPropertyName("description")] public string Description { get; init; } = "";
        /// <summary>
        /// Defaults to "locked" when the key is absent. The button properties only recognise the
        /// exact lowercase strings "claimed" and "available", so any other value shows as progress.
        /// </summary>
        [JsonPropertyName("status")] public string Status { get; init; } = "locked";

        /// <summary>
        /// Only CardImageHeight reads this flag; the badge, image and reward text are picked by
        /// Tier alone, so a weapon flag on an unexpected tier still gets the default badge and
        /// money image.
        /// </summary>
        [JsonPropertyName("is_weapon")] public bool IsWeapon { get; init; }
        [JsonPropertyName("weapon_name")] public string? WeaponName { get; init; }
        [JsonPropertyName("weapon_img")] public string? WeaponImg { get; init; }
        [JsonPropertyName("progress")] public int Progress { get; init; }

        // ==========================================================
        // СВОЙСТВА ДЛЯ СТИЛИЗАЦИИ И ZOOM ОРУЖИЯ (ДИНАМИЧЕСКИЕ)
        // ==========================================================

        public string BadgeText => Tier switch
        {
            1 => "СТАРТОВЫЙ НАБОР",
            2 => "ТАКТИЧЕСКИЙ ЗАПАС",
            3 => "ОФИЦЕРСКИЙ КЕЙС",
            5 => "★ ОРУЖИЕ НАВСЕГДА ★",
            10 => "★ СУПЕР-ПРИЗ ★",
            _ => "БОНУС"
        };
        /// <summary>
        /// Colours are returned as hex strings rather than brushes, so this model only needs
        /// System.Windows for Thickness.
        /// </summary>
        public string BadgeBackground => Tier switch
        {
            1 => "#16281D",
            2 => "#102636",
            3 => "#2D1418",
            5 => "#3D2B05",      // Премиальный золотой фон
            10 => "#2B1647",     // Премиальный фиолетовый фон для Барретты
            _ => "#241619"
        };

        public string BadgeForeground => Tier switch
        {
            1 => "#42D878",
            2 => "#63B3ED",
            3 => "#FF5262",
            5 => "#FFD700",
            10 => "#C084FC",     // Светло-фиолетовый текст для Барретты
            _ => "#E23A45"
        };

        public string BadgeBorderBrush => Tier switch
        {
            1 => "#42D878",
            2 => "#63B3ED",
            3 => "#FF5262",
            5 => "#FFD700",
            10 => "#A855F7",     // Яркая фиолетовая обводка накладки
            _ => "#E23A45"
        };

        public string CardBorderBrush => Tier switch
        {
            5 => "#FFD700",      // Золотая обводка для Tier 5
            10 => "#8B5CF6",     // Фиолетовая обводка для Tier 10 (Barrett)
            _ => "#2E151A"
        };

        /// <summary>
        /// Tiers 5 and 10 get a uniform 1.5 border on all four sides; every other tier gets 1.
        /// </summary>
        public Thickness CardBorderThickness => (Tier == 5 || Tier == 10) ? new Thickness(1.5) : new Thickness(1);

        // Умный выбор фоновой и предварительной картинки для каждой плашки
        public string CardImageSource => Tier switch
        {
            1 => "/Assets/Money/game_money_preview.png",
            2 => "/Assets/Money/game_money_preview.png",
            3 => "/Assets/Money/game_money_preview.png",
            5 => "/Assets/Weapons/ar35_gold01.png",  // САМОЕ ПЕРВОЕ: Золотой АК-12 (5 друзей)
            10 => "/Assets/Weapons/sr60.png",        // ВТОРОЕ: Оригинальная Барретта (10 друзей)
            _ => "/Assets/Money/game_money_preview.png"
        };

        // Высота блока картинки: для оружия увеличенный размер
        public double CardImageHeight => IsWeapon ? 60.0 : 44.0;

        // Читаемое отображение награды
        public string NominalText => Tier switch
        {
            1 => "10 000 WB",
            2 => "20 000 WB",
            3 => "30 000 WB",
            5 => "Золотой АК-12",
            10 => "Barrett M82A1",
            _ => ""
        };

        public string NominalColor => Tier switch
        {
            5 => "#FFD700",      // Золотой для АК-12
            10 => "#C084FC",     // Фиолетовый для Барретты
            _ => "#63B3ED"
        };

        /// <summary>
        /// Progress is capped at Target, so a player with 7 friends on a 5-friend tier sees "5 / 5"
        /// rather than "7 / 5".
        /// </summary>
        public string ProgressRatio => $"{Math.Min(Progress, Target)} / {Target}";

        /// <summary>
        /// Any status other than the two known ones, including the default "locked", shows the same
        /// capped progress as ProgressRatio, with a friends suffix added.
        /// </summary>
        public string ActionButtonText => Status switch
        {
            "claimed" => "✔ ПОЛУЧЕНО",
            "available" => "🎁 ЗАБРАТЬ",
            _ => $"{Math.Min(Progress, Target)} / {Target} ДРУЗЕЙ"
        };

        public string ActionButtonBackground => Status switch
        {
            "claimed" => "#182E1F",
            "available" => "#E51D2C",
            _ => "#241518"
        };

        public string ActionButtonForeground => Status switch
        {
            "claimed" => "#42D878",
            "available" => "#FFFFFF",
            _ => "#706568"
        };

        /// <summary>
        /// The comparison is exact and case-sensitive, so a status of "Available" leaves the button
        /// disabled.
        /// </summary>
        public bool IsActionEnabled => Status == "available";
    }


    public sealed class DailyRewardsData
    {
        [JsonPropertyName("streak")] public int Streak { get; init; }
        /// <summary>
        /// Defaults to 1 when the key is absent, whereas Streak defaults to 0.
        /// </summary>
        [JsonPropertyName("next_day")] public int NextDay { get; init; } = 1;
        [JsonPropertyName("can_claim")] public bool CanClaim { get; init; }
        [JsonPropertyName("claimed_today")] public bool ClaimedToday { get; init; }
        
        [JsonPropertyName("days")]
        public List<DailyRewardDayItem> Days { get; init; } = new();
    }

    // Описание конкретной плашки/дня награды
    public sealed class DailyRewardDayItem
    {
        [JsonPropertyName("day")] public int Day { get; init; }
        [JsonPropertyName("title")] public string Title { get; init; } = "";
        [JsonPropertyName("desc")] public string Desc { get; init; } = "";
        [JsonPropertyName("currency")] public string Currency { get; init; } = "";
        /// <summary>
        /// Kept as long so large currency amounts do not overflow.
        /// </summary>
        [JsonPropertyName("amount")] public long Amount { get; init; }
        [JsonPropertyName("status")] public string Status { get; init; } = "locked";

        public string DayTitle => $"ДЕНЬ {Day}";
        
        /// <summary>
        /// Any status other than "claimed" or "available" gets the third label, which is the one
        /// used for future days.
        /// </summary>
        public string StatusLabel => Status switch
        {
            "claimed" => "✔ ПОЛУЧЕНО",
            "available" => "🎁 ЗАБРАТЬ СЕГОДНЯ",
            _ => "ЗАВТРА И ДАЛЕЕ"
        };

        public string CardBackground => Status switch
        {
            "claimed" => "#0D1A12",
            "available" => "#240C10",
            _ => "#121013"
        };

        public string CardBorderBrush => Status switch
        {
            "claimed" => "#285E3B",
            "available" => "#E51D2C",
            _ => "#221C1F"
        };

        public string AccentForeground => Status switch
        {
            "claimed" => "#42D878",
            "available" => "#FF4D5A",
            _ => "#8A8285"
        };

        // Символьная иконка валюты
        public string IconGlyph => Currency switch
        {
            "crown_money" => "👑",
            "cry_money" => "💎",
            "vip_item" => "⭐",
            _ => "💵"
        };

        /// <summary>
        /// Days 1 to 7 always map to a fixed image whatever their Currency is. Only other day
        /// numbers fall back to the currency: for example, day 9 with "cry_money" gets the cry
        /// icon. An unknown currency, including "vip_item" (which IconGlyph does handle), gets the
        /// randombox image.
        /// </summary>
        public string RewardImageUri => Day switch
        {
            1 => "pack://application:,,,/Assets/DailyRewards/game_money_icon.png",
            2 => "pack://application:,,,/Assets/DailyRewards/crown_money_icon.png",
            3 => "pack://application:,,,/Assets/DailyRewards/game_money_icon.png",
            4 => "pack://application:,,,/Assets/DailyRewards/crown_money_icon.png",
            5 => "pack://application:,,,/Assets/DailyRewards/cry_money_icon.png",
            6 => "pack://application:,,,/Assets/DailyRewards/loot_crates_icon.png",
            7 => "pack://application:,,,/Assets/DailyRewards/randombox_gold.png",
            _ => Currency switch
            {
                "crown_money" => "pack://application:,,,/Assets/DailyRewards/crown_money_icon.png",
                "cry_money" => "pack://application:,,,/Assets/DailyRewards/cry_money_icon.png",
                "game_money" => "pack://application:,,,/Assets/DailyRewards/game_money_icon.png",
                _ => "pack://application:,,,/Assets/DailyRewards/randombox_gold.png"
            }
        };
    }

    // ==========================================================
    // МОДЕЛИ ТОПОВ ИГРОКОВ (LEADERBOARD)
    // ==========================================================
    public sealed class LeaderboardData
    {
        /// <summary>
        /// Rows are kept in the order the server sends them; nothing here sorts by Position.
        /// </summary>
        [JsonPropertyName("leaders")]
        public List<LeaderboardEntry> Leaders { get; init; } = new();
    }

    public sealed class LeaderboardEntry
    {
        [JsonPropertyName("position")] public int Position { get; init; }
        [JsonPropertyName("profile_id")] public long ProfileId { get; init; }
        [JsonPropertyName("experience")] public long Experience { get; init; }
        [JsonPropertyName("pvp_kills")] public long PvpKills { get; init; }
        [JsonPropertyName("pvp_deaths")] public long PvpDeaths { get; init; }
        [JsonPropertyName("pvp_wins")] public long PvpWins { get; init; }
        [JsonPropertyName("pve_kills")] public long PveKills { get; init; }
        /// <summary>
        /// Stored as a raw JsonElement because the "kd" field may arrive either as a string or as a
        /// number; the ignored Kd property below turns it into text.
        /// </summary>
        [JsonPropertyName("kd")] public JsonElement KdRaw { get; init; }
        [JsonIgnore]
        public string Kd 
        {
            get 
            {
                // A string value is returned as-is, with no reformatting, so "1.5" stays "1.5".
                if (KdRaw.ValueKind == JsonValueKind.String) return KdRaw.GetString() ?? "0.00";
                // A numeric value is formatted with two decimals and the invariant culture, so 1.5
                // becomes "1.50" with a dot on any system locale.
                if (KdRaw.ValueKind == JsonValueKind.Number) return KdRaw.GetDouble().ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                // Reached when the key is missing (a default JsonElement has kind Undefined) or
                // holds null or another kind.
                return "0.00";
            }
        }
        [JsonPropertyName("playtime_hours")] public long PlaytimeHours { get; init; }

        [JsonPropertyName("nick")] public string Nick { get; init; } = "";
        /// <summary>
        /// Defaults to 1 when the key is absent.
        /// </summary>
        [JsonPropertyName("rank")] public int Rank { get; init; } = 1;
        [JsonPropertyName("clan_name")] public string ClanName { get; init; } = "";

        // Стилизованный значок позиции
        public string PositionBadge => Position switch
        {
            1 => "🥇 1",
            2 => "🥈 2",
            3 => "🥉 3",
            _ => $"#{Position}"
        };

        /// <summary>
        /// Only positions 1 to 3 get distinct colours, and RowBackground and RowBorderBrush follow
        /// the same split; every other position, including 0, uses the grey default.
        /// </summary>
        public string PositionColor => Position switch
        {
            1 => "#FFD700", // Золото
            2 => "#E2E8F0", // Серебро
            3 => "#F6AD55", // Бронза
            _ => "#9A9195"  // Обычный серый
        };

        public string RowBackground => Position switch
        {
            1 => "#241B08",
            2 => "#1A1D24",
            3 => "#22160C",
            _ => "#141114"
        };

        public string RowBorderBrush => Position switch
        {
            1 => "#7A5C12",
            2 => "#4A5568",
            3 => "#7B4B27",
            _ => "#231D20"
        };

        /// <summary>
        /// A clan name that is only whitespace counts as no clan and shows the dash.
        /// </summary>
        public string DisplayClan => !string.IsNullOrWhiteSpace(ClanName) ? $"[{ClanName}]" : "—";
        /// <summary>
        /// N0 uses the current culture's group separator, so 12345 shows as "12,345 XP" under en-US
        /// and differently under other locales.
        /// </summary>
        public string FormattedExp => $"{Experience:N0} XP";
        public string StatsSummary => $"Убийств: {PvpKills:N0} · Побед: {PvpWins:N0} · {PlaytimeHours} ч.";
    }

    // ==========================================================
    // КОНВЕРТЕР ДЛЯ ГИБКОГО ЧТЕНИЯ ID ИЗ МИКРОСЕРВИСА
    // ==========================================================
    public sealed class FlexibleStringConverter : JsonConverter<string>
    {
        /// <summary>
        /// Turns any scalar JSON token into a string, so an id the service sends as 17 or as "17"
        /// lands in the same string property.
        /// </summary>
        public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.String:
                    return reader.GetString();
                case JsonTokenType.Number:
                    // The Int64 attempt comes first so that whole numbers keep their exact digits:
                    // 42 becomes "42". A value such as 3.5 fails this check and goes on to the
                    // double branch.
                    if (reader.TryGetInt64(out long longVal)) return longVal.ToString();
                    if (reader.TryGetDouble(out double doubleVal)) return doubleVal.ToString();
                    return reader.GetString();
                // Booleans become the lowercase words JSON uses for them.
                case JsonTokenType.True:
                    return "true";
                case JsonTokenType.False:
                    return "false";
                case JsonTokenType.Null:
                    return null;
                default:
                    return reader.GetString();
            }
        }

        /// <summary>
        /// Always writes a JSON string, so an id that was read as a number is serialised back as a
        /// quoted string.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value);
        }
    }

    // ==========================================================
    // МОДЕЛИ ДЛЯ ПЛАНШЕТА КОЛЕСА ФОРТУНЫ
    // ==========================================================
    public sealed class LuckyWheelData
    {
        [JsonPropertyName("can_free_spin")]
        public bool CanFreeSpin { get; init; }

        /// <summary>
        /// The time until the next free spin can come in either milliseconds or seconds;
        /// EffectiveNextFreeMs reconciles the two.
        /// </summary>
        [JsonPropertyName("next_free_ms")]
        public long NextFreeMs { get; init; }

        [JsonPropertyName("next_free_seconds")]
        public long NextFreeSeconds { get; init; }

        /// <summary>
        /// Defaults to 250 when the key is absent, whereas CostCrowns below defaults to 0. This
        /// difference decides which fallback EffectiveCostCrowns reaches.
        /// </summary>
        [JsonPropertyName("spin_cost_crowns")]
        public int SpinCostCrowns { get; init; } = 250;

        [JsonPropertyName("spin_cost_rub")]
        public int SpinCostRub { get; init; } = 25;

        [JsonPropertyName("cost_crowns")]
        public int CostCrowns { get; init; } = 0;

        [JsonPropertyName("cost_rub")]
        public int CostRub { get; init; } = 0;

        [JsonPropertyName("rub_balance")]
        public decimal RubBalance { get; init; }

        [JsonPropertyName("crown_money")]
        public long CrownMoney { get; init; }

        [JsonPropertyName("prizes")]
        public List<LuckyWheelPrizeItem> Prizes { get; init; } = new();

        /// <summary>
        /// Null unless the response includes a won prize.
        /// </summary>
        [JsonPropertyName("won_prize")]
        public LuckyWheelPrizeItem? WonPrize { get; init; }

        /// <summary>
        /// The order is spin_cost_crowns, then cost_crowns, then 250. Because SpinCostCrowns
        /// already defaults to 250, cost_crowns only matters when spin_cost_crowns is sent as 0 or
        /// less: for example, spin 0 with cost 300 gives 300. The rub version on the next line
        /// follows the same order with 25.
        /// </summary>
        public int EffectiveCostCrowns => SpinCostCrowns > 0 ? SpinCostCrowns : (CostCrowns > 0 ? CostCrowns : 250);
        public int EffectiveCostRub => SpinCostRub > 0 ? SpinCostRub : (CostRub > 0 ? CostRub : 25);
        /// <summary>
        /// Milliseconds win when positive; otherwise seconds are scaled, so 0 ms and 90 s give
        /// 90000. When both are zero or negative the result is 0.
        /// </summary>
        public long EffectiveNextFreeMs => NextFreeMs > 0 ? NextFreeMs : (NextFreeSeconds > 0 ? NextFreeSeconds * 1000 : 0);
    }

    public sealed class LuckyWheelPrizeItem
    {
        /// <summary>
        /// Read through FlexibleStringConverter so that either a numeric or a string id from the
        /// service ends up as text.
        /// </summary>
        [JsonPropertyName("id")]
        [JsonConverter(typeof(FlexibleStringConverter))]
        public string Id { get; init; } = "";

        [JsonPropertyName("title")]
        public string Title { get; init; } = "";

        /// <summary>
        /// Defaults to "common", which every Rarity switch treats through its default branch.
        /// </summary>
        [JsonPropertyName("rarity")]
        public string Rarity { get; init; } = "common";

        [JsonPropertyName("type")]
        public string Type { get; init; } = "";

        public string RarityBadge => Rarity switch
        {
            "legendary" => "★ ЛЕГЕНДАРНЫЙ ★",
            "epic" => "ЭПИЧЕСКИЙ",
            "rare" => "РЕДКИЙ",
            _ => "ОБЫЧНЫЙ"
        };

        public string CardBackground => Rarity switch
        {
            "legendary" => "#281D05",
            "epic" => "#221030",
            "rare" => "#0F1E2E",
            _ => "#151215"
        };

        public string CardBorderBrush => Rarity switch
        {
            "legendary" => "#FFD700",
            "epic" => "#B764FF",
            "rare" => "#4DA6FF",
            _ => "#2B2428"
        };

        public string TitleColor => Rarity switch
        {
            "legendary" => "#FFD700",
            "epic" => "#D896FF",
            "rare" => "#7CC0FF",
            _ => "#FFFFFF"
        };

        /// <summary>
        /// Type values without a branch, such as "game_money", get the banknote glyph.
        /// </summary>
        public string IconGlyph => Type switch
        {
            "item" => "🔫",
            "crown_money" => "👑",
            "cry_money" => "💎",
            _ => "💵"
        };

        /// <summary>
        /// Every "item" prize shows the same single weapon image, whatever the actual item is.
        /// </summary>
        public string RewardImageUri => Type switch
        {
            "item" => "pack://application:,,,/Assets/DailyRewards/smg49_gold.png",
            "crown_money" => "pack://application:,,,/Assets/DailyRewards/crown_money_icon.png",
            "cry_money" => "pack://application:,,,/Assets/DailyRewards/cry_money_icon.png",
            _ => "pack://application:,,,/Assets/DailyRewards/game_money_icon.png"
        };
    }

    // ==========================================================
    // МОДЕЛИ МАНИФЕСТА ИГРЫ (PLAY / UPDATE)
    // ==========================================================
    public sealed class GameManifest
    {
        /// <summary>
        /// Defaults to "0" when the key is absent; the entry point defaults to a path relative to
        /// the game folder.
        /// </summary>
        [JsonPropertyName("version")] public string Version { get; init; } = "0";
        [JsonPropertyName("entryPoint")] public string EntryPoint { get; init; } = "Bin64Release/Game.exe";
        [JsonPropertyName("files")] public List<GameManifestFile> Files { get; init; } = new();
    }

    public sealed class GameManifestFile
    {
        [JsonPropertyName("path")] public string Path { get; init; } = "";
        [JsonPropertyName("size")] public long Size { get; init; }
        /// <summary>
        /// Holds the expected SHA-256 digest for the file at Path, as text.
        /// </summary>
        [JsonPropertyName("sha256")] public string Sha256 { get; init; } = "";
    }

    // ==========================================================
    // МОДЕЛИ ОБНОВЛЕНИЯ ЛАУНЧЕРА
    // ==========================================================
    public sealed class LauncherUpdateManifest
    {
        [JsonPropertyName("version")] public string Version { get; init; } = "0";
        /// <summary>
        /// Reuses GameManifestFile, so launcher update entries carry the same path, size and sha256
        /// fields as game files.
        /// </summary>
        [JsonPropertyName("files")] public List<GameManifestFile> Files { get; init; } = new();
    }

    /// <summary>
    /// A positional record, so two progress reports with the same file name and percentage compare
    /// as equal.
    /// </summary>
    public sealed record LauncherUpdateProgress(string FileName, double Percentage);
}
