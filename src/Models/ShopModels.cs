/*
 * Shop reply types: ShopResponse wraps ShopData, which holds the balance, shop settings and a list
 * of ShopOffer items. ShopOffer maps the server keys and also derives the strings the views show,
 * such as price with currency, duration, discount, rank limit and an admin list line. Two UI-only
 * members are excluded from JSON and are set by the client after parsing.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace JalraVo.Models;

/// <summary>
/// Ответ endpoint'а RequestShopOffers: {"status":"success","message":"...","data":{...}}.
/// </summary>
public sealed class ShopResponse
{
    [JsonPropertyName("status")] public string Status { get; init; } = "";
    [JsonPropertyName("message")] public string Message { get; init; } = "";
    [JsonPropertyName("data")] public ShopData? Data { get; init; }
    public bool IsSuccess => string.Equals(Status, "success", StringComparison.OrdinalIgnoreCase);
}

public sealed class ShopData
{
    [JsonPropertyName("currency")] public string Currency { get; init; } = "";
    [JsonPropertyName("balance")] public long Balance { get; init; }
    [JsonPropertyName("total")] public int Total { get; init; }
    [JsonPropertyName("settings")] public ShopSettings? Settings { get; init; }
    [JsonPropertyName("offers")] public List<ShopOffer> Offers { get; init; } = new();
}

public sealed class ShopSettings
{
    /// <summary>
    /// Defaults to true, so settings that omit the key leave the shop enabled.
    /// </summary>
    [JsonPropertyName("enabled")] public bool Enabled { get; init; } = true;
    [JsonPropertyName("global_discount")] public int GlobalDiscount { get; init; }
    [JsonPropertyName("disabled_message")] public string DisabledMessage { get; init; } = "";
}

public sealed class ShopOffer
{
    [JsonPropertyName("offer_id")] public int OfferId { get; init; }
    [JsonPropertyName("name")] public string Name { get; init; } = "";
    [JsonPropertyName("display_name")] public string DisplayName { get; init; } = "";
    [JsonPropertyName("currency")] public string Currency { get; init; } = "";
    [JsonPropertyName("price")] public long Price { get; init; }
    [JsonPropertyName("price_origin")] public long PriceOrigin { get; init; }
    [JsonPropertyName("discount")] public int Discount { get; init; }
    [JsonPropertyName("expiration")] public string Expiration { get; init; } = "";
    [JsonPropertyName("rank")] public int Rank { get; init; }
    [JsonPropertyName("quantity")] public int Quantity { get; init; }

    [JsonPropertyName("hidden")] public bool Hidden { get; init; }
    [JsonPropertyName("featured")] public bool Featured { get; init; }
    [JsonPropertyName("base_price")] public long BasePrice { get; init; }
    [JsonPropertyName("override_price")] public long OverridePrice { get; init; }
    [JsonPropertyName("override_discount")] public int OverrideDiscount { get; init; }
    [JsonPropertyName("rub_price")] public long RubPrice { get; init; }

    /// <summary>Локальная UI-картинка витрины.</summary>
    [JsonIgnore] public Uri? UiImageUri { get; set; }

    /// <summary>UI-имя предмета для фоллбэка картинки.</summary>
    [JsonIgnore] public string UiDisplayName { get; set; } = "";

    /// <summary>Строка для выпадающего списка выдачи.</summary>
    public string AdminText => $"{(Featured ? "★ " : "")}{(Hidden ? "[скрыт] " : "")}{DisplayName}  ·  {Price:N0} {CurrencyShort}"
        + (RubPrice > 0 ? $" / {RubPrice:N0} ₽" : "")
        + (OverridePrice > 0 || OverrideDiscount > 0 ? $"  (база {BasePrice:N0})" : "")
        + $"  ·  #{OfferId}";

    /// <summary>
    /// Only three codes are mapped; any other value, including the empty default, falls through to
    /// "WB".
    /// </summary>
    public string CurrencyShort => Currency switch
    {
        "crown_money" => "кор.",
        "cry_money" => "кр.",
        "rub" => "₽",
        _ => "WB",
    };

    public string PriceText => Price.ToString("N0");

    /// <summary>
    /// Uses the same mapping as CurrencyShort but returns WPF pack URIs of images in the
    /// application's resources; unknown codes get the game money image.
    /// </summary>
    public string CurrencyIcon => Currency switch
    {
        "crown_money" => "pack://application:,,,/Assets/Money/crown_money_preview.png",
        "cry_money" => "pack://application:,,,/Assets/Money/cry_money_preview.png",
        "rub" => "pack://application:,,,/Assets/Money/rub_preview.png",
        _ => "pack://application:,,,/Assets/Money/game_money_preview.png"
    };

    public string DurationText
    {
        get
        {
            // A positive quantity wins: 3 gives "3 шт." whatever Expiration holds.
            if (Quantity <= 0)
            {
                // Без количества срок берём из строки Expiration.
                if (!string.IsNullOrWhiteSpace(Expiration))
                {
                    // Only the English unit words that follow a space are swapped, so "7 day"
                    // becomes "7 дн." and "1 month" becomes "1 мес."; other text passes through
                    // unchanged.
                    return Expiration.Replace(" day", " дн.").Replace(" hour", " ч.").Replace(" month", " мес.");
                }
                // With no quantity and a blank expiration, the offer shows as "Навсегда"
                // (forever).
                return "Навсегда";
            }

            return $"{Quantity} шт.";
        }
    }

    /// <summary>
    /// Example: a discount of 15 gives "-15%"; zero or a negative value gives an empty string.
    /// </summary>
    public string DiscountText => Discount <= 0 ? "" : $"-{Discount}%";

    /// <summary>
    /// Starts with spaces and a separator so it can be appended after other text. Rank 10 gives "
    /// ·   ранг 10+", and rank 0 or less gives "".
    /// </summary>
    public string RankText => Rank <= 0 ? "" : $"   ·   ранг {Rank}+";
}
