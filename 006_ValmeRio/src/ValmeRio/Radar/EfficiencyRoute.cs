/*
 * Resolves how loot markers are styled on the radar by layering style patches from a JSON settings
 * object over a default style. It also reduces item paths to short ids for style lookups and
 * currency classification, and normalizes route-drawing settings. LootStyleResolver.Resolve
 * applies up to three patches in order: category, then a currency-only patch, then one item-level
 * patch; each Apply receives the style built so far, so later layers override earlier ones.
 * CurrencyMarkerRules supplies the short-id reduction that both the resolver and the classifier
 * use. SpeedMappingRouteSettings clamps and canonicalizes raw values, so readers only see known
 * players, known line styles and bounded numbers.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using TorraLix.Runtime;
using ValmeRio.Shared;

namespace ValmeRio.Radar;

/// <summary>
/// Holds no mutable state after construction; the instances built by Default and Parse key all
/// three maps case-insensitively.
/// </summary>
internal sealed class LootStyleResolver
{
    private readonly IReadOnlyDictionary<string, RadarStylePatch> _category;
    private readonly IReadOnlyDictionary<string, RadarStylePatch> _items;
    private readonly IReadOnlyDictionary<string, RadarStylePatch> _legacyCurrency;

    private LootStyleResolver(
        IReadOnlyDictionary<string, RadarStylePatch> category,
        IReadOnlyDictionary<string, RadarStylePatch> items,
        IReadOnlyDictionary<string, RadarStylePatch> legacyCurrency)
    {
        _category = category;
        _items = items;
        _legacyCurrency = legacyCurrency;
    }

    /// <summary>
    /// All three maps are empty, so Resolve returns CurrencyRadarStyle.Default unchanged for any
    /// metadata.
    /// </summary>
    public static LootStyleResolver Default { get; } = new(
        new Dictionary<string, RadarStylePatch>(StringComparer.OrdinalIgnoreCase),
        new Dictionary<string, RadarStylePatch>(StringComparer.OrdinalIgnoreCase),
        new Dictionary<string, RadarStylePatch>(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// A settings section that is missing or malformed becomes an empty map, so that layer is
    /// skipped instead of failing.
    /// </summary>
    public static LootStyleResolver Parse(JsonElement settings) => new(
        ParseDictionary(settings, "lootCategoryStyles"),
        ParseDictionary(settings, "lootItemStyles"),
        ParseDictionary(settings, "lootCurrencyStyles"));

    public CurrencyRadarStyle Resolve(LootMarkerMetadata metadata)
    {
        var style = CurrencyRadarStyle.Default;
        if (_category.TryGetValue(metadata.Category, out var category))
        {
            style = category.Apply(style);
        }

        if (metadata.Category.Equals("currency", StringComparison.OrdinalIgnoreCase))
        {
            // BaseId is tried before the short id taken from the path, and only the first hit is
            // applied.
            if (_legacyCurrency.TryGetValue(metadata.BaseId, out var legacy) ||
                _legacyCurrency.TryGetValue(CurrencyMarkerRules.ItemId(metadata.Path), out legacy))
            {
                style = legacy.Apply(style);
            }
        }

        // Match a unique's base-name styleId first, then fall back to the per-unique styleId
        // and finally the item path, base id or short item id.
        if (metadata.Rarity == MonsterRarity.Unique &&
            UniqueBaseStyleId(metadata.BaseName) is { Length: > 0 } nameKey &&
            _items.TryGetValue(nameKey, out var uniqueByName))
        {
            style = uniqueByName.Apply(style);
        }
        else if (metadata.Rarity == MonsterRarity.Unique &&
            _items.TryGetValue($"unique:{metadata.BaseId}", out var unique))
        {
            style = unique.Apply(style);
        }
        else if (_items.TryGetValue(metadata.Path, out var item) ||
            _items.TryGetValue(metadata.BaseId, out item) ||
            _items.TryGetValue(CurrencyMarkerRules.ItemId(metadata.Path), out item))
        {
            // Reached only when neither unique key matched, which covers all non-unique items; the
            // full path is tried before BaseId and then the short id.
            style = item.Apply(style);
        }

        return style;
    }

    /// <summary>
    /// Maps an in-game unique base name to a loot filter styleId
    /// (e.g. "Belly of the Beast (Unique)" -> "unique-base:belly-of-the-beast").
    /// Empty for blank names.
    /// </summary>
    internal static string UniqueBaseStyleId(string baseName)
    {
        if (string.IsNullOrWhiteSpace(baseName))
        {
            return string.Empty;
        }

        // Trimming first lets the suffix check match even when the name carries trailing
        // whitespace.
        var name = baseName.Trim();
        if (name.EndsWith(" (Unique)", StringComparison.OrdinalIgnoreCase))
        {
            name = name[..^" (Unique)".Length].TrimEnd();
        }

        // FormD decomposition splits accented letters into a base letter plus nonspacing marks,
        // which the loop drops, so "é" contributes only "e".
        var decomposed = name.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        // Each run of non-alphanumeric characters collapses into a single hyphen, and the hyphen
        // is written only before the next letter or digit; the sb.Length check stops a leading
        // hyphen. For example, "Belly of the Beast" becomes "belly-of-the-beast".
        var inHyphen = false;
        foreach (var ch in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            if (char.IsLetterOrDigit(ch))
            {
                if (inHyphen && sb.Length > 0)
                {
                    sb.Append('-');
                }

                sb.Append(char.ToLowerInvariant(ch));
                inHyphen = false;
            }
            else
            {
                inHyphen = true;
            }
        }

        var id = sb.ToString().Trim('-');
        // A name with no letters or digits, such as "!!!", yields an empty string, which Resolve's
        // Length > 0 pattern skips.
        return id.Length == 0 ? string.Empty : $"unique-base:{id}";
    }

    /// <summary>
    /// Returns an empty case-insensitive map when settings is not an object, or when the named
    /// property is absent or not an object.
    /// </summary>
    private static IReadOnlyDictionary<string, RadarStylePatch> ParseDictionary(JsonElement settings, string name)
    {
        var result = new Dictionary<string, RadarStylePatch>(StringComparer.OrdinalIgnoreCase);
        if (settings.ValueKind != JsonValueKind.Object ||
            !settings.TryGetProperty(name, out var items) ||
            items.ValueKind != JsonValueKind.Object)
            return result;
        foreach (var item in items.EnumerateObject())
        {
            // Entries whose value is not an object are ignored. Names that differ only by case
            // overwrite each other, and the later one wins.
            if (item.Value.ValueKind == JsonValueKind.Object)
                result[item.Name] = RadarStylePatch.Parse(item.Value);
        }
        return result;
    }
}

internal static class CurrencyMarkerRules
{
    /// <summary>
    /// Joins the non-blank values with '|'. It matches when any value contains "/GoldCoin", when
    /// the only non-blank value is "Gold", or when the last non-blank value is "Gold". For example,
    /// ("Metadata/x", "Gold") joins to "Metadata/x|Gold", which ends with "|Gold".
    /// </summary>
    public static bool IsGold(params string[] values)
    {
        var value = string.Join('|', values.Where(item => !string.IsNullOrWhiteSpace(item)));
        return value.Contains("/GoldCoin", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("Gold", StringComparison.OrdinalIgnoreCase) ||
            value.EndsWith("|Gold", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses the first value whose short id the exchange catalog contains; later values are not
    /// consulted.
    /// </summary>
    public static CurrencyMarkerKind Classify(params string[] values)
    {
        var match = values.Select(ShortId).FirstOrDefault(ExchangeCurrencyCatalog.ContainsId);
        if (match is null)
        {
            return CurrencyMarkerKind.None;
        }

        // This id is mapped to Divine before the catalog's own Id is examined.
        if (match.Equals("CurrencyModValues", StringComparison.OrdinalIgnoreCase))
        {
            return CurrencyMarkerKind.Divine;
        }

        // The switch on the catalog entry's Id is case-sensitive; the three reroll ids count as
        // Chaos and every other known id counts as Generic.
        return ExchangeCurrencyCatalog.Find(match)!.Id switch
        {
            "CurrencyRerollRare" or "CurrencyRerollRare2" or "CurrencyRerollRare3" => CurrencyMarkerKind.Chaos,
            _ => CurrencyMarkerKind.Generic,
        };
    }

    public static string ItemId(string value) => ShortId(value);

    /// <summary>
    /// Backslashes become slashes and trailing slashes are dropped before the last segment is
    /// taken, so "Art\Items\Orb/" gives "Orb". A value without a slash is returned whole, and a
    /// blank value gives "".
    /// </summary>
    private static string ShortId(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "";
        var normalized = value.Replace('\\', '/').TrimEnd('/');
        var separator = normalized.LastIndexOf('/');
        return separator >= 0 ? normalized[(separator + 1)..] : normalized;
    }
}

internal sealed record SpeedMappingRouteSettings(
    bool Enabled,
    string Player,
    string RadarCenter,
    bool MapBoss,
    bool Ritual,
    bool Breach,
    bool Expedition,
    string MapBossColor,
    string RitualColor,
    string BreachColor,
    string ExpeditionColor,
    double Opacity,
    double Thickness,
    string LineStyle)
{
    /// <summary>
    /// Goes through Parse, so the opacity of 85 is stored as 0.85.
    /// </summary>
    public static SpeedMappingRouteSettings Default { get; } = Parse(
        true,
        "P1",
        "P1",
        true,
        true,
        true,
        true,
        "#F45353",
        "#ECB54A",
        "#A65BFF",
        "#F17737",
        85,
        3,
        "Solid");

    /// <summary>
    /// Blank colors fall back to the same defaults Default uses. Opacity is treated as a
    /// percentage, divided by 100 and clamped to 0.05..1, so 3 becomes 0.05 and 150 becomes 1.
    /// Thickness is clamped to 1..12. A line style that is null or unrecognized becomes "Solid".
    /// </summary>
    public static SpeedMappingRouteSettings Parse(
        bool enabled,
        string player,
        string radarCenter,
        bool mapBoss,
        bool ritual,
        bool breach,
        bool expedition,
        string mapBossColor,
        string ritualColor,
        string breachColor,
        string expeditionColor,
        double opacity,
        double thickness,
        string lineStyle) => new(
            enabled,
            NormalizePlayer(player),
            NormalizeCenter(radarCenter),
            mapBoss,
            ritual,
            breach,
            expedition,
            string.IsNullOrWhiteSpace(mapBossColor) ? "#F45353" : mapBossColor,
            string.IsNullOrWhiteSpace(ritualColor) ? "#ECB54A" : ritualColor,
            string.IsNullOrWhiteSpace(breachColor) ? "#A65BFF" : breachColor,
            string.IsNullOrWhiteSpace(expeditionColor) ? "#F17737" : expeditionColor,
            Math.Clamp(opacity / 100.0, .05, 1),
            Math.Clamp(thickness, 1, 12),
            (lineStyle?.Trim().ToLowerInvariant()) switch
            {
                "dashed" => "Dashed",
                "dotted" => "Dotted",
                "dash dot" or "dashdot" or "dash-dot" => "Dash dot",
                _ => "Solid",
            });

    /// <summary>
    /// Values are trimmed and upper-cased, so " p3 " gives "P3"; null or anything outside P1–P6
    /// falls back to P1.
    /// </summary>
    private static string NormalizePlayer(string? value)
    {
        var player = value?.Trim().ToUpperInvariant();
        return player is "P1" or "P2" or "P3" or "P4" or "P5" or "P6" ? player : "P1";
    }

    /// <summary>
    /// "Midpoint" is accepted in any case and stored in canonical form; any other value goes
    /// through player normalization.
    /// </summary>
    private static string NormalizeCenter(string? value)
    {
        var center = value?.Trim();
        return string.Equals(center, "Midpoint", StringComparison.OrdinalIgnoreCase)
            ? "Midpoint"
            : NormalizePlayer(center);
    }

    /// <summary>
    /// Kinds other than the four route objectives are never included.
    /// </summary>
    public bool Includes(EfficiencyObjectiveKind kind) => kind switch
    {
        EfficiencyObjectiveKind.MapBoss => MapBoss,
        EfficiencyObjectiveKind.Ritual => Ritual,
        EfficiencyObjectiveKind.Breach => Breach,
        EfficiencyObjectiveKind.Expedition => Expedition,
        _ => false,
    };

    /// <summary>
    /// Kinds without a configured color are drawn in white.
    /// </summary>
    public string Color(EfficiencyObjectiveKind kind) => kind switch
    {
        EfficiencyObjectiveKind.MapBoss => MapBossColor,
        EfficiencyObjectiveKind.Ritual => RitualColor,
        EfficiencyObjectiveKind.Breach => BreachColor,
        EfficiencyObjectiveKind.Expedition => ExpeditionColor,
        _ => "#FFFFFF",
    };
}
