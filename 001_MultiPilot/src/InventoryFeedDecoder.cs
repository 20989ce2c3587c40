using TorraLix.Memory.Reading;
using TorraLix.Offsets.Reading;

/// <summary>
/// Local, unit-testable decoders for the fixed/same-area player continuity used
/// by the ExpeditionLife inventory feed. They never choose between ambiguous
/// layouts or aliases: every validator requires the documented arithmetic.
/// </summary>
internal static class InventoryFeedDecoder
{
    // Established by the entity-state probe: a fixed global walk to the client's
    // own relation from a validated loaded-entity element. Addresses are never promoted.
    public const int OwnerEntityOffset = 0x300;

    // The demonstrator copies the eight fixed bytes at [BaseData + 0x90].
    public const int IdentifiedOffset = 0x90;
    /// <summary>
    /// Begin and End sit 8 bytes apart, so one 16-byte read at the begin offset covers both fields
    /// passed to TryDecodeExplicitModVector.
    /// </summary>
    public const int ExplicitModsBeginOffset = 0xB8;
    public const int ExplicitModsEndOffset = 0xC0;
    public const int ExplicitModStride = 0x40;
    private const int MaxExplicitModCount = 8;

    /// <summary>
    /// Must stay the exact inverse of RawFromRarity. Raw values outside 0..3 give null rather than
    /// a default rarity.
    /// </summary>
    public static string? NormalizeRarity(int raw)
        => raw switch
        {
            0 => "Normal",
            1 => "Magic",
            2 => "Rare",
            3 => "Unique",
            _ => null
        };

    public static int? RawFromRarity(ItemRarity? rarity)
        => rarity switch
        {
            ItemRarity.Normal => 0,
            ItemRarity.Magic => 1,
            ItemRarity.Rare => 2,
            ItemRarity.Unique => 3,
            _ => null
        };

    public static string? ClassifyKind(string? metadataPath)
    {
        if (string.IsNullOrWhiteSpace(metadataPath)
            || !metadataPath.StartsWith("Metadata/Items/", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // TowerAugment is tested first, so a path that also contains a map segment is classified
        // as Tablet. Anything outside Metadata/Items/ is null.
        if (metadataPath.Contains("/TowerAugment/", StringComparison.OrdinalIgnoreCase))
            return "Tablet";
        return metadataPath.Contains("/Maps/", StringComparison.OrdinalIgnoreCase)
                || metadataPath.Contains("/Waystones/", StringComparison.OrdinalIgnoreCase)
            ? "Waystone"
            : null;
    }

    public static bool TryDecodeBooleanByte(byte value, out bool decoded)
    {
        // decoded is written even on failure. A value of 2 or more yields false but must be
        // ignored because the method returns false.
        decoded = value == 1;
        return value <= 1;
    }

    // Validated, isolated exception to the no-promotion rule: the app's mandatory
    // cached-base cheap window compares all header fields, including the item-pointer vector.
    // The scanner promotes such a field only after its shared settling gate.
    public static bool InventoryHeadersMatch(ServerInventoryHeader before, ServerInventoryHeader after)
        => before.Width == after.Width
           && before.Height == after.Height
           && before.ServerRequestCounter == after.ServerRequestCounter
           && before.ItemPointerVector == after.ItemPointerVector
           && before.Layout == after.Layout;

    // Unlike index zero of every candidate vector, all fixed player fields must
    // agree with one another and be one-to-one with the ordered area pair.
    public static bool TryMapOneToOneOwners(
        IReadOnlyList<long> ownerFields,
        IReadOnlyList<long> orderedPlayers,
        out IReadOnlyList<int> mappedPlayers)
    {
        mappedPlayers = [];
        // Both lists must be distinct and made of plausible pointers. Otherwise two owner fields
        // could both match the same player.
        if (ownerFields.Count is < 1 or > 2
            || ownerFields.Count != orderedPlayers.Count)
        {
            return false;
        }

        if (ownerFields.Distinct().Count() != ownerFields.Count
            || orderedPlayers.Distinct().Count() != orderedPlayers.Count
            || ownerFields.Any(value => !value.IsPlausibleUserPointer())
            || orderedPlayers.Any(value => !value.IsPlausibleUserPointer()))
        {
            return false;
        }

        var mapped = new int[ownerFields.Count];
        for (var index = 0; index < ownerFields.Count; index++)
        {
            var ordinal = -1;
            for (var playerIndex = 0; playerIndex < orderedPlayers.Count; playerIndex++)
            {
                if (ownerFields[index] != orderedPlayers[playerIndex])
                    continue;

                ordinal = playerIndex;
                break;
            }

            if (ordinal < 0)
                return false;

            mapped[index] = ordinal + 1;
        }

        if (mapped.Distinct().Count() != mapped.Length)
            return false;

        mappedPlayers = mapped;
        return true;
    }

    // Early revalidation obtains its ordered player pair after the fixed
    // matrix refresh. A settling boundary is safe only when that second
    // traversal proves the same two fixed owner fields (and their order).
    public static bool OwnerFieldsMatchExpected(
        IReadOnlyList<long> observed,
        IReadOnlyList<long> expected)
        => observed.Count == expected.Count
           && observed.SequenceEqual(expected);

    /// <summary>
    /// Reads two 8-byte pointers in host byte order; bytes past the first 16 are ignored. Example:
    /// 0x100000..0x100100 spans 0x100 bytes, and 0x100 / 0x40 gives 4 mods.
    /// </summary>
    public static bool TryDecodeExplicitModVector(ReadOnlySpan<byte> bytes, out int count)
    {
        count = 0;
        if (bytes.Length < 16)
            return false;

        var first = BitConverter.ToInt64(bytes[..8]);
        var last = BitConverter.ToInt64(bytes.Slice(8, 8));
        // Both pointers zero means no modifiers, which counts as success with count 0.
        if (first == 0 && last == 0)
            return true;
        if (!first.IsPlausibleUserPointer() || !last.IsPlausibleUserPointer() || last < first)
            return false;

        var length = last - first;
        if (length % ExplicitModStride != 0)
            return false;

        var observedCount = length / ExplicitModStride;
        // At most 8 entries, that is a span of 0x200 bytes. Nine entries (0x240) are rejected.
        if (observedCount is < 0 or > MaxExplicitModCount)
            return false;

        count = checked((int)observedCount);
        return true;
    }

    public static int RunSelfTest()
    {
        var failures = new List<string>();
        if (NormalizeRarity(0) != "Normal" || NormalizeRarity(1) != "Magic"
            || NormalizeRarity(2) != "Rare" || NormalizeRarity(3) != "Unique"
            || NormalizeRarity(-1) is not null || NormalizeRarity(4) is not null)
        {
            failures.Add("rarity normalization did not preserve raw 0..3 semantics");
        }

        if (ClassifyKind("Metadata/Items/Maps/MapKeyTier15") != "Waystone"
            || ClassifyKind("Metadata/Items/TowerAugment/RitualAugment") != "Tablet"
            || ClassifyKind("Metadata/Items/Currency/CurrencyAddModToRare") is not null)
        {
            failures.Add("Waystone/Tablet metadata classification was incorrect");
        }

        if (!TryDecodeBooleanByte(0, out var falseValue) || falseValue
            || !TryDecodeBooleanByte(1, out var trueValue) || !trueValue
            || TryDecodeBooleanByte(2, out _))
        {
            failures.Add("identified byte accepted values outside validated 0/1");
        }

        if (!TryMapOneToOneOwners([0x200000, 0x300000], [0x200000, 0x300000], out var owners)
            || !owners.SequenceEqual([1, 2])
            || !TryMapOneToOneOwners([0x300000, 0x200000], [0x200000, 0x300000], out var reversedOwners)
            || !reversedOwners.SequenceEqual([2, 1])
            || !TryMapOneToOneOwners([0x200000], [0x200000], out var singlePlayer)
            || !singlePlayer.SequenceEqual([1]))
        {
            failures.Add("fixed owner fields did not preserve one-to-one ordered-player identity");
        }

        if (TryMapOneToOneOwners([0x200000, 0x200000], [0x200000, 0x300000], out _)
            || TryMapOneToOneOwners([0x200000, 0x400000], [0x200000, 0x300000], out _)
            || TryMapOneToOneOwners([0x200000], [0x200000, 0x300000], out _)
            || TryMapOneToOneOwners([0], [0x200000], out _))
        {
            failures.Add("invalid, duplicate, unknown, or incomplete fixed owner mapping was accepted");
        }

        if (!OwnerFieldsMatchExpected([0x200000, 0x300000], [0x200000, 0x300000])
            || OwnerFieldsMatchExpected([0x200000, 0x400000], [0x200000, 0x300000])
            || OwnerFieldsMatchExpected([0x300000, 0x200000], [0x200000, 0x300000])
            || OwnerFieldsMatchExpected([0x200000], [0x200000, 0x300000]))
        {
            failures.Add("post-traversal fixed owner-field revalidation was not fail-closed");
        }

        var explicitMods = new byte[16];
        BitConverter.GetBytes(0x100000L).CopyTo(explicitMods, 0);
        BitConverter.GetBytes(0x100100L).CopyTo(explicitMods, 8);
        if (!TryDecodeExplicitModVector(explicitMods, out var decodedCount) || decodedCount != 4)
            failures.Add("valid four-entry explicit-mod vector was rejected");

        BitConverter.GetBytes(0x100001L).CopyTo(explicitMods, 8);
        if (TryDecodeExplicitModVector(explicitMods, out _))
            failures.Add("misaligned explicit-mod vector was accepted");

        Array.Clear(explicitMods);
        if (!TryDecodeExplicitModVector(explicitMods, out decodedCount) || decodedCount != 0)
            failures.Add("empty explicit-mod vector was rejected");

        BitConverter.GetBytes(0x200000L).CopyTo(explicitMods, 0);
        BitConverter.GetBytes(0x100000L).CopyTo(explicitMods, 8);
        if (TryDecodeExplicitModVector(explicitMods, out _))
            failures.Add("reversed explicit-mod vector was accepted");

        BitConverter.GetBytes(0x100000L).CopyTo(explicitMods, 0);
        BitConverter.GetBytes(0x100000L + (MaxExplicitModCount + 1) * ExplicitModStride).CopyTo(explicitMods, 8);
        if (TryDecodeExplicitModVector(explicitMods, out _) || TryDecodeExplicitModVector(explicitMods.AsSpan(0, 15), out _))
            failures.Add("oversized or truncated explicit-mod vector was accepted");

        var header = new StdVectorHeader(0x100000, 0x1001E0, 0x1001E0, 60);
        var layout = new ServerInventoryHeaderLayout(0x150, 0x154, 0x170, 0x1E8);
        var inventoryHeader = new ServerInventoryHeader(12, 5, 41, header, layout);
        var sameBeforeSecondToken = new ServerInventoryHeader(12, 5, 41, header, layout);
        var newCounter = new ServerInventoryHeader(12, 5, 42, header, layout);
        // One entry fewer with the same width, height and counter must still count as a change. So
        // the item-pointer vector is part of the comparison.
        var missingOneLoot = new ServerInventoryHeader(12, 5, 41, new StdVectorHeader(header.First, header.Last - 8, header.End, 59), layout);
        if (!InventoryHeadersMatch(inventoryHeader, sameBeforeSecondToken)
            || InventoryHeadersMatch(inventoryHeader, newCounter)
            || InventoryHeadersMatch(inventoryHeader, missingOneLoot))
        {
            failures.Add("inventory header mutation guard did not detect counter/vector changes");
        }

        if (failures.Count == 0)
        {
            Console.Error.WriteLine("Inventory feed decoder self-test passed.");
            return 0;
        }

        foreach (var failure in failures)
            Console.Error.WriteLine($"Inventory feed decoder self-test failed: {failure}");

        return 1;
    }
}
