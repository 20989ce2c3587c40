namespace TorraLix.Licensing;

/// <summary>
/// Per-package manifest. No Channel field here — Channel is bound at
/// the root manifest level only.
/// </summary>
public sealed record PackageManifestDto(
    string PackageKey,
    string Version,
    string Sha256,
    long SizeBytes,
    string MinBootstrapVersion,
    string PublishedAtUtc,
    string Signature);
