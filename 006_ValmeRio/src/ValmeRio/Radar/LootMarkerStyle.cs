using System.Text.Json;
using TorraLix.Runtime;
using ValmeRio.Shared;

namespace ValmeRio.Radar;

/// <summary>
/// What the resolver knows of one loot marker. Category "currency" turns on the currency styles;
/// BaseName is the name a unique's base-name style id is built from.
/// </summary>
internal sealed record LootMarkerMetadata(string Path, string BaseId, string Category, MonsterRarity Rarity, string BaseName);

/// <summary>
/// Which currency marker a loot item gets; None when it is no exchange currency.
/// </summary>
internal enum CurrencyMarkerKind
{
    None,
    Divine,
    Chaos,
    Generic,
}

/// <summary>
/// A marker's look. Icon names an entry of RadarIconCatalog ("Default" is the built-in glyph),
/// Color is "#RRGGBB" and Opacity is a fraction of one.
/// </summary>
internal sealed record CurrencyRadarStyle(string Icon, string Color, double Opacity)
{
    public static CurrencyRadarStyle Default { get; } = new("Default", "#FFFFFF", 1.0);
}

/// <summary>
/// One override layer: each field is set only when the JSON object holds it with the right type,
/// and Apply keeps the style's value for every field left null.
/// </summary>
internal sealed record RadarStylePatch(string? Icon, string? Color, double? Opacity)
{
    /// <summary>
    /// Reads { "icon": name, "color": "#RRGGBB", "opacity": percent }. An unknown icon name
    /// becomes "Default", as RadarIconCatalog.Find gives, and opacity is clamped to 0–100 and kept
    /// as a fraction, so 40 becomes 0.4.
    /// </summary>
    public static RadarStylePatch Parse(JsonElement value) => new(
        Text(value, "icon") is { } icon ? RadarIconCatalog.Find(icon).Name : null,
        Text(value, "color"),
        value.TryGetProperty("opacity", out var opacity) && opacity.ValueKind == JsonValueKind.Number
            && opacity.TryGetDouble(out var percent)
            ? RadarPlayerCircleDefaults.ClampOpacity(percent) / 100.0
            : null);

    public CurrencyRadarStyle Apply(CurrencyRadarStyle style) => style with
    {
        Icon = Icon ?? style.Icon,
        Color = Color ?? style.Color,
        Opacity = Opacity ?? style.Opacity,
    };

    private static string? Text(JsonElement value, string name)
        => value.TryGetProperty(name, out var property)
           && property.ValueKind == JsonValueKind.String
           && !string.IsNullOrWhiteSpace(property.GetString())
            ? property.GetString()!.Trim()
            : null;
}
