namespace TorraLix.Runtime;

/// <summary>Local item artwork for the self-contained viewer. This build ships none, so every item falls back to the catalog.</summary>
internal sealed class IconStore
{
    public static IconStore Default { get; } = new();

    public byte[]? GetPngForItem(string metadataPath) => null;
}

/// <summary>Icon URLs by metadata path. This build knows none: "" makes the viewer draw the item's category dot.</summary>
internal sealed class IconCatalog
{
    public static IconCatalog Default { get; } = new();

    public string IconUrl(string metadataPath) => "";
}
