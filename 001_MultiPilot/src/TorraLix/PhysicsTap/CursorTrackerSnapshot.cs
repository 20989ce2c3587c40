/*
 * Immutable snapshot of a cursor tracker's state, holding lock and validity flags, the tracked
 * address and coordinates, seed values, and counters from the last region scan and page-offset
 * scan.
 */
using System.Runtime.Versioning;
using TorraLix.Memory;
using TorraLix.Offsets;

namespace TorraLix.PhysicsTap;

/// <summary>
/// As a positional record it compares by value, so two snapshots are equal only when every member
/// matches, including the nullable ones and both scan strings.
/// </summary>
public sealed record CursorTrackerSnapshot(string Status, bool Locked, bool StructuralValid, long? Address, long? Owner, bool BackpackFocused, int? X, int? Y, int? Player, long? Inventory, long? Epoch, int? SeedX, int? SeedY, long? SeedAcceptedTickMs, long SeedRevision, int CandidateCount, bool Scanning, long LastScanMs, int LastScanRegions, int LastScanVisitedRegions, long LastScanBytes, int LastScanReadFailures, int LastScanSkippedLargeRegions, string LastScanRange, string LastScanStatus, long LastPageOffsetScanMs, long LastPageOffsetAddresses, int LastPageOffsetCandidates, int LastPageOffsetReadFailures, bool OwnershipJoined, long? PlayerData, long? PlayerEntity);
