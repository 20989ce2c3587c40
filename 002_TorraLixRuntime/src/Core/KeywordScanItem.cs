using TorraLix.Offsets.Reading;

namespace TorraLix.Core.Scanning;

/// <summary>One inventory item as the keyword scan and the sort see it: its cells, stack and rarity (null when not read).</summary>
public sealed record KeywordScanItem(
    string DisplayName,
    string MetadataPath,
    int StartX,
    int StartY,
    int Width,
    int Height,
    int? StackSize,
    ItemRarity? Rarity);
