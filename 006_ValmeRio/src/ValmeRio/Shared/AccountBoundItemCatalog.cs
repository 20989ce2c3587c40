namespace ValmeRio.Shared;

/// <summary>
/// Item metadata paths that are always account-bound. Built during type initialization and
/// matched ignoring case. The set is empty: this repository holds no list of such items, so every
/// item reads as not known to be bound until one is added here.
/// </summary>
public static class AccountBoundItemCatalog
{
    private static readonly HashSet<string> AlwaysBoundPaths = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// False for null, blank and unlisted paths; the path is trimmed before the lookup.
    /// </summary>
    public static bool IsAlwaysBound(string? metadataPath)
        => !string.IsNullOrWhiteSpace(metadataPath) && AlwaysBoundPaths.Contains(metadataPath.Trim());
}
