namespace TorraLix.Licensing;

/// <summary>
/// Server-signed self-update manifest. The signed transcript is
/// version+sha+size only; ReleaseNotes and PublishedAtUtc are optional
/// (default null) and not covered by the signature.
/// </summary>
public sealed record UpdateManifestDto(
    string Version,
    string Sha256,
    long SizeBytes,
    string Signature,
    string[]? ReleaseNotes = null,
    string? PublishedAtUtc = null);
