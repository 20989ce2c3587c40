/*
 * Records each qualifying loot drop once, keeping an ordered entry list and a running Exalt total,
 * and exports them as CSV or indented JSON. Observe skips null drops and any drop whose tier
 * compares greater than minTier, then deduplicates on area, path and rounded grid cell. Reset
 * clears the dedupe set, the list and the total together so later drops are counted afresh.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace TorraLix.Runtime;

public sealed class LootSessionRecorder
{
    private readonly HashSet<string> seen = new(StringComparer.Ordinal);
    private readonly List<LootSessionEntry> entries = new();

    public IReadOnlyList<LootSessionEntry> Entries => entries;
    public int Count => entries.Count;
    public double TotalExalted { get; private set; }

    public bool Observe(LootDrop? drop, double valueExalted, int areaHash, long timestampMs, LootTier minTier = LootTier.HighBase)
    {
        if (drop is null) return false;
        if (drop.Tier > minTier) return false;

        // The dedupe key uses rounded grid coordinates, so small position jitter still matches:
        // area 7, path "A", GridX 10.6, GridY 3.2 gives "7|A|11|3". MathF.Round rounds halves to
        // even, so 2.5 becomes 2.
        var key = $"{areaHash}|{drop.Path}|{(int)MathF.Round(drop.GridX)}|{(int)MathF.Round(drop.GridY)}";
        if (!seen.Add(key)) return false;

        // Zero, negative and NaN prices are stored as 0, so TotalExalted never decreases.
        var value = valueExalted > 0 ? valueExalted : 0;
        entries.Add(new LootSessionEntry(timestampMs, areaHash, drop.Name, drop.Tier, drop.Stack, value));
        TotalExalted += value;
        return true;
    }

    public string Summary => $"{Count} items · {TotalExalted:F1} ex";

    public string ToCsv()
    {
        var sb = new StringBuilder();
        sb.Append("timestamp,area,name,tier,stack,value_ex\n");
        foreach (var e in entries)
        {
            // Timestamps are written as UTC ISO 8601 round-trip strings, independent of the
            // machine culture.
            var iso = DateTimeOffset.FromUnixTimeMilliseconds(e.TimestampMs).UtcDateTime.ToString("O", CultureInfo.InvariantCulture);
            sb.Append(iso).Append(',')
              .Append(e.AreaHash.ToString(CultureInfo.InvariantCulture)).Append(',')
              .Append(Csv(e.Name)).Append(',')
              .Append(e.Tier).Append(',')
              .Append(e.Stack.ToString(CultureInfo.InvariantCulture)).Append(',')
              .Append(e.ValueExalted.ToString("F2", CultureInfo.InvariantCulture)).Append('\n');
        }
        return sb.ToString();
    }

    public string ToJson()
        => JsonSerializer.Serialize(new { count = Count, totalExalted = TotalExalted, entries }, JsonOpts);

    public void Reset()
    {
        seen.Clear();
        entries.Clear();
        TotalExalted = 0;
    }

    /// <summary>
    /// The value is quoted only if it contains a comma, quote, CR or LF, with inner quotes doubled;
    /// null is written as an empty field.
    /// </summary>
    private static string Csv(string? value)
    {
        var safe = value ?? "";
        if (safe.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0) return safe;
        return "\"" + safe.Replace("\"", "\"\"") + "\"";
    }

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
}
