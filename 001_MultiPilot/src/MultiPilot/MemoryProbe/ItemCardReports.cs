/*
 * Immutable records that carry memory-scan results for item cards: region and candidate counts,
 * bytes read, elapsed milliseconds, and the card objects or references found.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Runtime.Serialization.Json;
using System.Text.Json;
using TorraLix.Memory;
using TorraLix.Offsets;

namespace MultiPilot.MemoryProbe;

/// <summary>
/// Positional record, so its value equality compares every count and the Objects list reference.
/// </summary>
internal sealed record InventoryAllocatorCardReport(
    string ScanMode,
    int AllocationSlotSize,
    int CardSubobjectOffset,
    int SelectedItemOffset,
    int RegionCount,
    int AllocatorCandidateCount,
    int AllocatorSuperblockCount,
    int AllocatorSlabCount,
    int SlotCountScanned,
    int ModuleVtableCount,
    int OwnedCardCount,
    int AliasMatchCount,
    long BytesRead,
    long ElapsedMs,
    IReadOnlyList<InventoryAllocatorCardObject> Objects);

/// <summary>
/// References and OwnerReferences share one element type.
/// </summary>
internal sealed record InteractionItemCardReverseReport(
    int RegionCount,
    long BytesRead,
    int TargetPointerCount,
    long ElapsedMs,
    IReadOnlyList<InteractionItemCardReverseReference> References,
    IReadOnlyList<InteractionItemCardReverseReference> OwnerReferences);

/// <summary>
/// OwnerOffset and OwnerVtableRva are nullable, so a reference can be stored without either value.
/// </summary>
internal sealed record InteractionItemCardReverseReference(
    string Slot,
    string CardObject,
    string Owner,
    int? OwnerOffset,
    long? OwnerVtableRva);
