/*
 * Describes one inventory item as the profile server sends it, deserialized by System.Text.Json
 * into init-only properties. Numeric fields default to zero and both names default to an empty
 * string when their keys are missing.
 */
using System.Text.Json.Serialization;

namespace JalraVo.Models;

/// <summary>
/// Предмет в инвентаре профиля. Поля совпадают с JSON profile-сервера один в один.
/// </summary>
public sealed class ProfileItem
{
    [JsonPropertyName("id")] public long Id { get; init; }
    [JsonPropertyName("equipped")] public bool Equipped { get; init; }
    [JsonPropertyName("permanent")] public bool Permanent { get; init; }
    [JsonPropertyName("quantity")] public long Quantity { get; init; }
    [JsonPropertyName("seconds_left")] public long SecondsLeft { get; init; }
    [JsonPropertyName("weapon_kills")] public long WeaponKills { get; init; }

    [JsonPropertyName("name")] public string Name { get; init; } = "";
    [JsonPropertyName("display_name")] public string DisplayName { get; init; } = "";
}
