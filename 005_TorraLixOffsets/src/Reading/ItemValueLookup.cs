/*
 * Maps item names to per-item prices in exalted units read from an embedded JSON resource, and
 * turns a name and stack size into exalted and divine totals plus a short display string. The
 * shared Default instance is built once by LoadDefault, which returns an empty catalog if the
 * resource is missing, has no prices or throws. Value trims the name, scales by stack, drops
 * totals under the floor, then Format picks the unit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorraLix.Offsets.Reading;

namespace TorraLix.Offsets.Reading;

public readonly record struct ItemValue(double Exalted, double Divine, string Display);

/// <summary>
/// Ninja-backed item name → Exalted lookup, seeded from the baked price resource.
/// </summary>
public sealed class PriceCatalog
{
    /// <summary>Ninja files hundreds of items well under 1 Ex; hiding them clears the overlay.</summary>
    private const double OverlayVisibilityFloorEx = 0.1;

    public static PriceCatalog Default { get; } = LoadDefault();

    private readonly IReadOnlyDictionary<string, double> _exaltedByName;
    private readonly double _divinePrice;

    public PriceCatalog(string league, double divinePrice, IReadOnlyDictionary<string, double> exaltedByName)
    {
        League = league;
        // A non-positive divine price is stored as 0, which turns off divine conversion, so every
        // display stays in exalted.
        _divinePrice = divinePrice > 0 ? divinePrice : 0;
        _exaltedByName = exaltedByName;
    }

    public string League { get; }
    public double DivinePrice => _divinePrice;
    public int Count => _exaltedByName.Count;

    public ItemValue? Value(string? name, int stack = 1)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        if (!_exaltedByName.TryGetValue(name.Trim(), out var perItem) || perItem <= 0)
            return null;

        // A stack below 1 counts as 1: price 0.04 with stack 3 gives 0.12, passing the 0.1 floor,
        // while stack 0 gives 0.04 and is hidden.
        var total = perItem * Math.Max(1, stack);
        if (total < OverlayVisibilityFloorEx)
            return null;

        var divine = _divinePrice > 0 ? total / _divinePrice : 0;
        return new ItemValue(total, divine, Format(total, divine));
    }

    private string Format(double exalted, double divine)
    {
        // At most one decimal place — "50ex," "1.5ex," "300ex," "12.5div".
        if (_divinePrice > 0 && divine >= 0.2)
            return $"{Trim(divine)}div";
        return $"{Trim(exalted)}ex";
    }

    /// <summary>
    /// Values from 10 up always get one decimal from "0.0", and a trailing ".0" is then cut, so 300
    /// becomes "300" but 12.5 stays "12.5".
    /// </summary>
    private static string Trim(double value) =>
        (value < 10 ? value.ToString("0.#", CultureInfo.InvariantCulture) : value.ToString("0.0", CultureInfo.InvariantCulture)) switch
        {
            var s when s.EndsWith(".0", StringComparison.Ordinal) => s[..^2],
            var s => s
        };

    private static PriceCatalog LoadDefault()
    {
        try
        {
            var assembly = Assembly.GetExecutingAssembly();
            var resource = assembly.GetManifestResourceNames()
                .SingleOrDefault(name => name.EndsWith("ninja-exchange.json", StringComparison.OrdinalIgnoreCase));
            if (resource is null) return Empty();

            using var stream = assembly.GetManifestResourceStream(resource);
            if (stream is null) return Empty();
            var payload = JsonSerializer.Deserialize<Snapshot>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (payload?.Prices is null) return Empty();
            // Copying into a case-insensitive dictionary lets Value match names regardless of
            // case.
            var prices = new Dictionary<string, double>(payload.Prices, StringComparer.OrdinalIgnoreCase);
            return new PriceCatalog(payload.League ?? "Unknown", payload.DivinePrice, prices);
        }
        catch
        {
            return Empty();
        }
    }

    private static PriceCatalog Empty() =>
        new("Unknown", 0, new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase));

    private sealed record Snapshot(
        [property: JsonPropertyName("league")] string? League,
        [property: JsonPropertyName("divinePrice")] double DivinePrice,
        [property: JsonPropertyName("prices")] Dictionary<string, double>? Prices);
}
