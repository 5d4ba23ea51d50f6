/*
 * Turns a profile item into display info: a name, an image URI and formatted equipped, duration
 * and kill fields. ResolveAsync normalizes the item name to an id and then uses the per-id cache,
 * a bundled image, or a scraped armory page. Its fallback name comes from a bundled XML table, the
 * item's stored display name, a small built-in map, or the raw name, in that order. Cached entries
 * are shared by items with the same id, so per-item fields are reapplied on each cache hit. Fetch
 * failures are cached as the fallback, but cancellations and timeouts are not.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using JalraVo.Models;

namespace JalraVo.Services;

internal sealed partial class ArmoryCatalogService
{
    /// <summary>
    /// Last-resort names for a few ids, consulted after the XML table and stored display names but
    /// before Humanize.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> KnownNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["rds07"] = "Коллиматорный прицел",
        ["kn01"] = "Боевой нож",
        ["pt05"] = "Desert Eagle",
        ["ar02"] = "АК-103",
        ["sr02"] = "Снайперская винтовка СВД",
        ["smg04"] = "Пистолет-пулемёт Daewoo K1"
    };

    /// <summary>
    /// A short timeout makes slow pages fall back quickly; a timeout surfaces as an
    /// OperationCanceledException, so its fallback is not cached.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(6) };
    /// <summary>
    /// Keyed by normalized id and case-insensitive, so "AR02_shop" and "ar02" share one entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, ArmoryItemInfo> _cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly IReadOnlyDictionary<string, string> _localNames;

    public ArmoryCatalogService()
    {
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("VortexLauncher/1.0");
        _localNames = LoadLocalNames();
    }

    public void ClearCache() => _cache.Clear();

    public async Task<ArmoryItemInfo> ResolveAsync(ProfileItem item, CancellationToken cancellationToken = default)
    {
        string armoryId = NormalizeArmoryId(item.Name);
        if (_cache.TryGetValue(armoryId, out var cached))
            return cached with { InternalName = item.Name, Equipped = item.Equipped, Duration = FormatDuration(item), WeaponKills = item.WeaponKills };

        // A stored display name counts only if it differs from the raw name and does not match the
        // placeholder pattern, so "Товар #12" is ignored.
        bool hasStoredName = !string.IsNullOrWhiteSpace(item.DisplayName) &&
                             !string.Equals(item.DisplayName, item.Name, StringComparison.OrdinalIgnoreCase)
                             && !Regex.IsMatch(item.DisplayName, @"^Товар\s*#\d+$", RegexOptions.IgnoreCase);
        string fallbackName = _localNames.GetValueOrDefault(armoryId)
                              ?? (hasStoredName ? item.DisplayName : null)
                              ?? KnownNames.GetValueOrDefault(armoryId)
                              ?? Humanize(item.Name);
        var localImage = TryGetLocalImageUri(armoryId);
        var fallback = new ArmoryItemInfo(item.Name, fallbackName, localImage, item.Equipped, FormatDuration(item), item.WeaponKills);
        // A bundled image skips the web request; the cached copy blanks per-item fields because
        // cache hits overwrite them anyway.
        if (localImage != null)
        {
            _cache[armoryId] = fallback with { Equipped = false, Duration = "", WeaponKills = 0 };
            return fallback;
        }
        try
        {
            string html = await _http.GetStringAsync("https://wfts.su/armory/" + Uri.EscapeDataString(armoryId), cancellationToken);
            // The name is taken from the name div, then the og:title meta, then the page title;
            // the image comes from the item-picture background, then og:image.
            string raw = WebUtility.HtmlDecode(ItemNameRegex().Match(html).Groups[1].Value).Trim();
            if (string.IsNullOrWhiteSpace(raw)) raw = ReadMeta(html, "og:title");
            string image = ItemImageRegex().Match(html).Groups[1].Value;
            if (string.IsNullOrWhiteSpace(image)) image = ReadMeta(html, "og:image");
            if (string.IsNullOrWhiteSpace(raw))
                raw = TitleRegex().Match(html).Groups[1].Value;
            raw = CleanTitle(raw, fallbackName);
            // A title containing this marker is treated as a not-found page: the fallback name is
            // used and the scraped image is ignored.
            bool unavailable = raw.Contains("Warface TrueSight", StringComparison.OrdinalIgnoreCase);
            if (unavailable) raw = fallbackName;
            // Only absolute http or https URIs are accepted; otherwise the fallback image is used,
            // which is null here because a bundled image returned earlier.
            Uri? imageUri = !unavailable && Uri.TryCreate(WebUtility.HtmlDecode(image), UriKind.Absolute, out var u)
                && !u.IsUnc && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp) ? u : fallback.ImageUri;
            var info = new ArmoryItemInfo(item.Name, raw, imageUri, item.Equipped, FormatDuration(item), item.WeaponKills);
            _cache[armoryId] = info;
            return info;
        }
        catch (OperationCanceledException)
        {
            // Тайм-аут или отмена не окончательны: запасной вариант не кэшируем, следующий запрос попробует снова.
            return fallback;
        }
        catch
        {
            // TryAdd keeps any entry a concurrent call stored meanwhile; the cached fallback
            // prevents refetching the page until ClearCache.
            _cache.TryAdd(armoryId, fallback);
            return fallback;
        }
    }

    private static string NormalizeArmoryId(string name)
    {
        // Trims the name, then strips a trailing _shop and after that a trailing _default:
        // "x_default_shop" becomes "x", but "x_shop_default" becomes "x_shop".
        string id = name.Trim();
        foreach (var suffix in new[] { "_shop", "_default" })
            if (id.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) id = id[..^suffix.Length];
        return id;
    }

    private static string ReadMeta(string html, string property)
    {
        // Returns the content of the first meta tag whose property or name matches, or an empty
        // string; the regex requires that attribute before content.
        foreach (Match match in MetaRegex().Matches(html))
            if (string.Equals(match.Groups[1].Value, property, StringComparison.OrdinalIgnoreCase))
                return match.Groups[2].Value;
        return "";
    }

    private static string CleanTitle(string value, string fallback)
    {
        // Tags are removed before entities are decoded, then everything from the first em dash or
        // pipe is cut, so "Name | Site" becomes "Name"; an empty result gives the fallback.
        string text = WebUtility.HtmlDecode(Regex.Replace(value ?? "", "<.*?>", "")).Trim();
        text = Regex.Replace(text, "\\s*[—|].*$", "").Trim();
        return string.IsNullOrWhiteSpace(text) ? fallback : text;
    }

    private static string Humanize(string value) => value.Replace('_', ' ').Trim();

    private static Uri? TryGetLocalImageUri(string armoryId)
    {
        try
        {
            // Probes the application resources for a PNG named after the id; the stream is opened
            // only to test existence and disposed at once, and a missing resource or failed lookup
            // yields null.
            var uri = new Uri("pack://application:,,,/Assets/Weapons/" + armoryId + ".png", UriKind.Absolute);
            var info = Application.GetResourceStream(uri);
            info?.Stream.Dispose();
            return info == null ? null : uri;
        }
        catch { return null; }
    }

    private static IReadOnlyDictionary<string, string> LoadLocalNames()
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Reads entries whose key ends in _shop_name or _game_name and strips that suffix to
            // get the id. The translation value wins over the original, and markup is removed. A
            // later entry for the same id overwrites an earlier one, and a load error keeps
            // whatever was collected so far.
            var resource = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/Weapon/text_weapons.xml", UriKind.Absolute));
            using var stream = resource?.Stream;
            if (stream == null) return result;
            var document = System.Xml.Linq.XDocument.Load(stream);
            foreach (var entry in document.Root?.Elements("entry") ?? Array.Empty<System.Xml.Linq.XElement>())
            {
                string key = entry.Attribute("key")?.Value ?? "";
                string? id = key.EndsWith("_shop_name", StringComparison.OrdinalIgnoreCase) ? key[..^"_shop_name".Length]
                    : key.EndsWith("_game_name", StringComparison.OrdinalIgnoreCase) ? key[..^"_game_name".Length]
                    : null;
                if (string.IsNullOrWhiteSpace(id)) continue;
                string translated = entry.Element("translation")?.Attribute("value")?.Value
                    ?? entry.Element("original")?.Attribute("value")?.Value ?? "";
                if (!string.IsNullOrWhiteSpace(translated))
                    result[id] = WebUtility.HtmlDecode(Regex.Replace(translated, "<.*?>", "")).Trim();
            }
        }
        catch { }
        return result;
    }

    private static string FormatDuration(ProfileItem item)
    {
        // Permanent wins over any remaining time, and zero or negative seconds show nothing. Under
        // a day shows hours only; 90000 seconds is 25 hours and shows as 1 day 1 hour.
        if (item.Permanent) return "Навсегда";
        if (item.SecondsLeft <= 0) return "";
        var span = TimeSpan.FromSeconds(item.SecondsLeft);
        return span.TotalDays < 1 ? $"Осталось {span.Hours} ч" : $"Осталось {(int)span.TotalDays} д {span.Hours} ч";
    }

    /// <summary>
    /// Group 1 captures the property or name value and group 2 the content value.
    /// </summary>
    [GeneratedRegex("<meta[^>]+(?:property|name)=[\"']([^\"']+)[\"'][^>]+content=[\"']([^\"']*)[\"'][^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex MetaRegex();

    [GeneratedRegex("<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex TitleRegex();

    [GeneratedRegex("<div[^>]*class=[\"']name[\"'][^>]*>(.*?)</div>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex ItemNameRegex();

    /// <summary>
    /// Captures the http or https URL in the item-picture element's inline background-image style.
    /// </summary>
    [GeneratedRegex("class=[\"']item-picture[\"'][^>]*background-image:\\s*url\\((https?://[^)]+)\\)", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex ItemImageRegex();
}
