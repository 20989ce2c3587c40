/*
 * Loads area, path, sub-cell and label rules once from an embedded JSON resource and turns
 * placement records that match a rule into campaign markers. Build walks a byte array holding one
 * fixed-stride record per name, reads each record's sub-cell position, swaps it when the rotation
 * flag is set, and places a marker at the centre of that record's grid cell. SelfTest runs Build
 * on a small synthetic array and checks the loaded table.
 */
using System.Reflection;
using System.Text.Json;

/// <summary>Fixed point landmarks for the original campaign.</summary>
internal static class CampaignLandmarks
{
    internal sealed record Rule(string Area, string Path, int X, int Y, string Label);
    internal static readonly Rule[] Rules = Load();
    private static Rule[] Load()
    { using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CampaignLandmarks")!; return JsonSerializer.Deserialize<Rule[]>(stream, new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? Array.Empty<Rule>(); }

    /// <summary>
    /// True for a name whose first letter is G or P followed by a digit, or for the one named intro
    /// area. Because &amp;&amp; binds tighter than ||, that intro name passes regardless of the
    /// first test.
    /// </summary>
    internal static bool IsCampaign(string area) => area.Length > 1 && area[0] is 'G' or 'P' && char.IsDigit(area[1]) || area == "Abyss_Intro";
    internal static List<TerrainPlacementMarker> Build(string area, string[] names, byte[] records, int stride, int columns)
    {
        var markers = new List<TerrainPlacementMarker>();
        // Each record must reach SubCellOffset + 2, and the array must hold one record per name.
        // Otherwise no markers are made, and an empty record array with any names counts as too
        // short.
        if (columns <= 0 || stride < TerrainPlacementReader.SubCellOffset + 4 || records.Length / stride < names.Length) return markers;
        var rules = Rules.Where(r => r.Area.Equals(area, StringComparison.OrdinalIgnoreCase)).GroupBy(r => r.Path, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < names.Length; ++i) if (names[i] is { } path && rules.TryGetValue(path, out Rule[]? candidates))
        {
            int at = i * stride, x = records[at + TerrainPlacementReader.SubCellOffset], y = records[at + TerrainPlacementReader.SubCellOffset + 1];
            // A rotated placement stores its axes swapped, so they are exchanged before comparing
            // with the rule.
            if ((records[at + TerrainPlacementReader.SubCellOffset + 2] & TerrainPlacementReader.SubCellRotationFlag) != 0) (x, y) = (y, x);
            Rule? match = candidates.FirstOrDefault(r => r.X == x && r.Y == y);
            // The entity handle is a negative number unique to each index. With 3 columns, index 4
            // sits in column 1 and row 1, and the half-cell added to each axis puts the marker at
            // that cell's centre.
            if (match is not null) markers.Add(new TerrainPlacementMarker((IntPtr)(-1_000_000 - i), TerrainPlacementKind.Campaign, path, i % columns * TerrainPlacementReader.SubCellsPerCell + TerrainPlacementReader.SubCellsPerCell / 2.0, i / columns * TerrainPlacementReader.SubCellsPerCell + TerrainPlacementReader.SubCellsPerCell / 2.0, match.Label));
        }
        return markers;
    }
    internal static int SelfTest()
    {
        const int stride = TerrainPlacementReader.SubCellOffset + 4;
        // Record 0 holds the rule's position, record 1 the swapped position with the rotation
        // flag, and record 2 stays zeroed so it must not match.
        Rule r = Rules.First(r => r.Area == "G1_13_2" && r.Label.StartsWith("Renly")); string[] n = { r.Path, r.Path, r.Path }; byte[] b = new byte[3 * stride]; b[TerrainPlacementReader.SubCellOffset] = (byte)r.X; b[TerrainPlacementReader.SubCellOffset + 1] = (byte)r.Y; b[stride + TerrainPlacementReader.SubCellOffset] = (byte)r.Y; b[stride + TerrainPlacementReader.SubCellOffset + 1] = (byte)r.X; b[stride + TerrainPlacementReader.SubCellOffset + 2] = TerrainPlacementReader.SubCellRotationFlag;
        var m = Build(r.Area, n, b, stride, 3);
        if (m.Count != 2 || m[0].Label != r.Label || m[1].GridX != 34.5 || m[0].Entity == m[1].Entity) return 1;
        if (Build("MapHiddenGrotto", n, b, stride, 3).Count != 0 || Build(r.Area, n, Array.Empty<byte>(), stride, 3).Count != 0) return 1;
        if (Rules.Any(r => r.Area.Contains('*') || string.IsNullOrWhiteSpace(r.Label) || r.Label.Contains('?'))) return 1;
        Console.WriteLine($"Campaign landmarks PASS: {Rules.Length} rules; rotation, repeated sites, area isolation and malformed records."); return 0;
    }
}
