using System.Collections.Generic;

namespace TorraLix.Licensing;

/// <summary>
/// Root package-release manifest. Channel-bound and carries a
/// ManifestVersion counter. The verifier signs over the entries sorted
/// ascending by (PackageKey, Version).
/// </summary>
public sealed record RootManifestDto(
    string Channel,
    long ManifestVersion,
    string MinBootstrapVersion,
    IReadOnlyList<RootManifestEntryDto> Packages,
    string PublishedAtUtc,
    string Signature);
