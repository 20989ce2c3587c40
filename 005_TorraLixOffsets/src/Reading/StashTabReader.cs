namespace TorraLix.Offsets.Reading;

public sealed record StashTabEntry(
    int ScanOffset,
    string Name,
    long StructAddress);

/// <summary>
/// Result of one stash tab read, with a text Summary beside the tabs found.
/// </summary>
public sealed record StashTabReadReport(
    nint StashRegionAddress,
    IReadOnlyList<StashTabEntry> Tabs,
    int VisibleStashIndex,
    string Summary);
