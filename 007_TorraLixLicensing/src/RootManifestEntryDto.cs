/*
 * One package entry listed in a signed root manifest.
 */
namespace TorraLix.Licensing;

/// <summary>
/// All five fields enter the root signature transcript, Sha256 lowercased first.
/// </summary>
public sealed record RootManifestEntryDto(
    string PackageKey,
    string Version,
    string Sha256,
    long SizeBytes,
    string MinBootstrapVersion);
