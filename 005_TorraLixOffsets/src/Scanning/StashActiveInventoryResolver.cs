using System.Buffers.Binary;
using TorraLix.Memory.Reading;
using TorraLix.Offsets.Reading;

namespace TorraLix.Offsets.Scanning;

/// <summary>The inventory the stash state points at, and where in the state the pointer sits.</summary>
public sealed record StashActiveInventory(int InventoryId, int StateOffset);

/// <summary>
/// Reads the in-game stash state and finds which server inventory it shows: the state holds a
/// pointer to the active inventory object.
/// </summary>
public static class StashActiveInventoryResolver
{
    private const int StateWindowBytes = 0x400;

    /// <summary>
    /// Null when the state is unreadable, when no inventory pointer is in it, or when pointers to
    /// two different inventory ids are.
    /// </summary>
    public static StashActiveInventory? TryResolve(
        ProcessMemoryReader reader,
        nint stashAnchor,
        IReadOnlyList<ServerInventoryEntry> inventories)
    {
        if (stashAnchor == nint.Zero
            || !reader.TryReadBytesPartial(stashAnchor, StateWindowBytes, out var state, out _))
        {
            return null;
        }

        var byPointer = inventories
            .GroupBy(static inventory => inventory.InventoryPointer)
            .ToDictionary(static group => group.Key, static group => group.First());
        StashActiveInventory? found = null;
        for (var offset = 0; offset + sizeof(long) <= state.Length; offset += sizeof(long))
        {
            var pointer = (nint)BinaryPrimitives.ReadInt64LittleEndian(state.AsSpan(offset));
            if (pointer == nint.Zero || !byPointer.TryGetValue(pointer, out var inventory))
            {
                continue;
            }

            if (found is not null && found.InventoryId != inventory.InventoryId)
            {
                return null;
            }

            found ??= new StashActiveInventory(inventory.InventoryId, offset);
        }

        return found;
    }
}
