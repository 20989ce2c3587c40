using System.Reflection;
using System.Text.Json;

namespace TorraLix.Offsets.Reading;

/// <summary>
/// Metadata path -> in-game display name, from the embedded item-name table. The names are the
/// ones the price snapshot is keyed by.
/// </summary>
public sealed class ItemNameCatalog
{
    private const string ResourceSuffix = "ItemNames.json";

    private readonly IReadOnlyDictionary<string, string> _namesByPath;

    private ItemNameCatalog(IReadOnlyDictionary<string, string> namesByPath)
    {
        _namesByPath = namesByPath;
    }

    public static ItemNameCatalog Default { get; } = Load();

    /// <summary>
    /// The whole path wins over its last segment. An unknown path gives "", and callers choose
    /// their own short name.
    /// </summary>
    public string Resolve(string metadataPath)
    {
        if (string.IsNullOrWhiteSpace(metadataPath))
        {
            return string.Empty;
        }

        return _namesByPath.TryGetValue(metadataPath, out var name)
            || _namesByPath.TryGetValue(ServerInventoryReader.DisplayNameFromMetadataPath(metadataPath), out name)
            ? name
            : string.Empty;
    }

    private static ItemNameCatalog Load()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var resource = assembly.GetManifestResourceNames()
            .SingleOrDefault(name => name.EndsWith(ResourceSuffix, StringComparison.OrdinalIgnoreCase));
        using var stream = resource is null ? null : assembly.GetManifestResourceStream(resource);
        var names = stream is null ? null : JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
        return new ItemNameCatalog(new Dictionary<string, string>(
            names ?? new Dictionary<string, string>(),
            StringComparer.OrdinalIgnoreCase));
    }
}
