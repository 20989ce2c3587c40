using System.Text.Json;
using TorraLix.Memory;
using TorraLix.Offsets;

/// <summary>
/// Distance may be null, and equality then matches only another null.
/// </summary>
internal sealed record StashInteractionAuthorityDto(long TickMs, int Player, string PlayerEntity, string Context, string TargetEntity, string TargetPath, double? Distance, bool Targetable, string CorroboratingTargetEntity, bool Authoritative, string AuthorityKind, string Status);

/// <summary>
/// Equality includes Path and Depth, so one address reached by two routes counts as two nodes.
/// </summary>
internal sealed record InteractionGraphNode(nint Address, string Path, int Depth);
internal sealed record InteractionPointerReference(string Node, string Path, int Depth, int Offset, string Pointer, string PointerKind, string BaseId, string Name);
internal sealed record InteractionShapeCandidate(string Node, string Path, int Depth, string Owner, string OwnerChild, string ActionTarget, string ActionTargetDigest);
