using System.Reflection;
using System.Text.Json;
using TorraLix.Memory.Patterns;

namespace TorraLix.Offsets;

/// <summary>
/// The sealed offsets catalogue: the embedded blob that the integrity pin covers, parsed once.
/// </summary>
public sealed record OffsetCatalog(IReadOnlyList<AnchorSignature> Anchors)
{
    public static OffsetCatalog Active { get; } = Parse(OffsetCatalogSeal.ReadEmbeddedBlob());

    /// <summary>The Actor → avatar → name-info → name chain; unset offsets when the blob lacks it.</summary>
    public PlayerIdentityOffsets PlayerIdentity { get; init; } = PlayerIdentityOffsets.Unset;

    /// <summary>This game build's slot of IngameState inside GameState, when it differs from the default.</summary>
    public int? InGameStateOffsetFromGameState { get; init; }

    /// <summary>A missing or unreadable blob gives an empty catalogue, so nothing resolves.</summary>
    internal static OffsetCatalog Parse(byte[] blob)
    {
        try
        {
            var catalog = blob.Length == 0
                ? null
                : JsonSerializer.Deserialize<OffsetCatalog>(blob, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return catalog?.Anchors is null ? new OffsetCatalog([]) : catalog with { PlayerIdentity = catalog.PlayerIdentity ?? PlayerIdentityOffsets.Unset };
        }
        catch (JsonException)
        {
            return new OffsetCatalog([]);
        }
    }
}

/// <summary>
/// A named code signature: hex bytes with "??" wildcards, and where its RIP-relative instruction
/// starts. The instruction's operand is the global that holds the anchor's pointer.
/// </summary>
public sealed record AnchorSignature(string Name, string Pattern, int PatternOffset)
{
    public MaskedAobPattern ToPattern() => new(
        Name,
        Pattern.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(token => token.Contains('?') ? (byte?)null : Convert.ToByte(token, 16))
            .ToArray(),
        PatternOffset);
}

/// <summary>
/// Offsets of the character-name chain. Unset carries the out-of-range value of
/// <see cref="GroundEffectOffsets"/> in every field, so no read lands inside an object.
/// </summary>
public sealed record PlayerIdentityOffsets(int AvatarStructOffset, int AvatarInfoOffset, int NameStrOffset)
{
    public static PlayerIdentityOffsets Unset { get; } = new(0x7F000000, 0x7F000000, 0x7F000000);
}

/// <summary>Offsets the sealed catalogue overrides for one game build; null where it keeps the default.</summary>
public static class GameBuildOffsetOverrides
{
    public static int? InGameStateOffsetFromGameState => OffsetCatalog.Active.InGameStateOffsetFromGameState;
}

public static class OffsetCatalogSeal
{
    public const string IntegrityResourceLeaf = "integrity.json";

    private const string BlobResourceName = "TorraLix.Offsets.offsets.json";

    /// <summary>
    /// The embedded blob byte for byte. When it is missing the result is empty, which matches no
    /// pin.
    /// </summary>
    public static byte[] ReadEmbeddedBlob()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(BlobResourceName);
        if (stream is null)
        {
            return [];
        }

        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }
}

/// <summary>
/// The native library the pin may carry a digest of, looked up beside the executable. This build
/// ships none, so its pin leaves the native digest empty.
/// </summary>
public static class NativeHash
{
    public const string ExpectedNativeFileName = "TorraLix.Native.dll";
}
