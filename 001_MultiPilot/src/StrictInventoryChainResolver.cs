using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Metadata;
using System.Runtime.InteropServices;
using System.Text.Json;
using TorraLix.Memory;
using TorraLix.Memory.Reading;
using TorraLix.Offsets;
using TorraLix.Offsets.Reading;

/// <summary>
/// Every check here fails closed. Any mismatch or doubtful pointer rejects the candidate chain
/// rather than guessing between layouts.
/// </summary>
internal static class StrictInventoryChainResolver
{
    /// <summary>
    /// A cached chain may be reused only while the area pointer and the player count (1 or 2) are
    /// both unchanged. A change in either forces a fresh resolve.
    /// </summary>
    public static bool CacheIdentityMatches(
        long cachedArea,
        long currentArea,
        int cachedPlayerCount,
        int currentPlayerCount)
        => cachedArea.IsPlausibleUserPointer()
           && cachedArea == currentArea
           && cachedPlayerCount is >= 1 and <= 2
           && cachedPlayerCount == currentPlayerCount;

    public static bool TryValidatePlayerVectorEntries(
        IReadOnlyList<long> playerDataPointers,
        IReadOnlyList<long> ownerFields,
        IReadOnlyList<long> orderedPlayers,
        out IReadOnlyList<int> mappedPlayers,
        out string status)
    {
        mappedPlayers = [];
        status = "strict player-data vector was invalid";

        // The ordered area players set the expected count. A vector with more entries than
        // players, such as the four-entry sample below, is rejected here before any pointer is
        // inspected.
        var playerCount = orderedPlayers.Count;
        if (playerCount is not (1 or 2) || playerDataPointers.Count != orderedPlayers.Count)
        {
            status = $"strict player-data vector required one or two entries, found {playerDataPointers.Count}";
            return false;
        }

        // Duplicate player-data pointers would let one player's data stand in for both, so they
        // are rejected before the owner join.
        if (playerDataPointers.Distinct().Count() != playerDataPointers.Count
            || playerDataPointers.Any(pointer => !pointer.IsPlausibleUserPointer()))
        {
            status = "strict player-data vector contained an invalid or duplicate pointer";
            return false;
        }

        // On success mappedPlayers[i] is the 1-based ordinal of the player who owns entry i. For
        // example, owners [P2, P1] give [2, 1].
        if (!InventoryFeedDecoder.TryMapOneToOneOwners(ownerFields, orderedPlayers, out mappedPlayers))
        {
            status = "strict player-data owners did not map one-to-one to ordered P1/P2";
            return false;
        }

        status = "strict player-data vector and owner mapping were valid";
        return true;
    }

    public static StrictInventoryChainCandidate? SelectUnique(
        IReadOnlyList<StrictInventoryChainCandidate> candidates,
        int preferredAreaPointerOffset,
        out string status)
    {
        // Alias fields such as area+0x5D0 vs area+0x6A0+0x8 can produce
        // identical downstream chains. Deduplicate by the validated downstream
        // identity while preferring the historically traversed direct field.
        var semantic = candidates
            .GroupBy(SemanticIdentity, StringComparer.Ordinal)
            .Select(group => group
                .OrderBy(candidate => candidate.Nested)
                .ThenBy(candidate => candidate.AreaPointerOffset == preferredAreaPointerOffset ? 0 : 1)
                .ThenBy(candidate => candidate.AreaPointerOffset)
                .First())
            .ToArray();
        if (semantic.Length == 0)
        {
            status = "no exact two-player owner-joined inventory chain was found";
            return null;
        }

        // Two or more distinct chains are treated as unresolved, never as a choice.
        if (semantic.Length != 1)
        {
            status = $"ambiguous: {semantic.Length} distinct exact inventory chains remained";
            return null;
        }

        status = "uniquely resolved one exact two-player owner-joined inventory chain";
        return semantic[0];
    }

    // Compares the structured decomposition rather than only Last/Count.
    // Replacing the backing block can preserve those two fields while changing
    // First or End; both must match before accepting the cheap local reinterpretation.
    public static bool VectorHeadersMatch(StdVectorHeader observed, StdVectorHeader expected)
        => observed.First == expected.First
           && observed.Last == expected.Last
           && observed.End == expected.End
           && observed.Count == expected.Count;

    private static string SemanticIdentity(StrictInventoryChainCandidate candidate)
    {
        // A candidate with mismatched list lengths gets a key built from its own offset, server
        // data and source. It therefore never merges with a well-formed candidate.
        if (candidate.PlayerDataPointers.Count != candidate.MappedPlayers.Count
            || candidate.PlayerDataPointers.Count != candidate.InventoryVectors.Count
            || candidate.PlayerDataPointers.Count != candidate.MainInventoryPointers.Count)
        {
            return $"invalid:{candidate.AreaPointerOffset:X}:{candidate.ServerData.ToInt64():X}:{candidate.Source}";
        }

        // Pairs are sorted by player ordinal so the key does not depend on vector order. The
        // main-inventory pointer is part of the key, so chains that differ only there stay
        // distinct.
        var pairs = Enumerable.Range(0, candidate.PlayerDataPointers.Count)
            .Select(index => new
            {
                Player = candidate.MappedPlayers[index],
                PlayerData = candidate.PlayerDataPointers[index].ToInt64(),
                InventoryVector = candidate.InventoryVectors[index],
                MainInventory = candidate.MainInventoryPointers[index].ToInt64()
            })
            .OrderBy(entry => entry.Player)
            .Select(entry => $"{entry.Player}:{entry.PlayerData:X}:{entry.InventoryVector.First.ToInt64():X}:{entry.InventoryVector.Last.ToInt64():X}:{entry.InventoryVector.End.ToInt64():X}:{entry.MainInventory:X}");
        // The inventories-vector offset leads the key, so the same per-player data reached through
        // different vector offsets counts as different chains.
        return $"{candidate.InventoriesVectorOffset:X}|{string.Join('|', pairs)}";
    }

    public static int RunSelfTest()
    {
        var failures = new List<string>();

        // Real failed-read sample: a different inventories vector decoded as four
        // entries. It is rejected before first-player identity can be trusted.
        var p1 = 0x306B7181580L;
        var p2 = 0x306B718B300L;
        var playerData1 = 0x3073AFB6000L;
        var playerData2 = 0x3073AF98000L;

        // Four entries against two ordered players, with small non-pointer values mixed in. This
        // must fail on the count check.
        var inventoriesField64Falsefour = new long[]
        {
            0x3073A3F19C0L, 0x0b, 0x10, 0x0058000400000000L
        };
        if (TryValidatePlayerVectorEntries(
                inventoriesField64Falsefour,
                [p1, p2, p1, p2],
                [p1, p2],
                out _, out _))
        {
            failures.Add("the observed false four-entry area+0x410 vector was accepted");
        }

        if (!TryValidatePlayerVectorEntries(
                [playerData1, playerData2],
                [p1, p2],
                [p1, p2],
                out var mapped,
                out _)
            || !mapped.SequenceEqual([1, 2])
            || !TryValidatePlayerVectorEntries(
                [playerData2, playerData1],
                [p2, p1],
                [p1, p2],
                out var reversed,
                out _)
            || !reversed.SequenceEqual([2, 1]))
        {
            failures.Add("the exact two-entry one-to-one owner join was rejected or reordered");
        }

        // The first call fails because both owners are P1. The second fails because 11 is not a
        // plausible user pointer.
        if (TryValidatePlayerVectorEntries([playerData1, playerData2], [p1, p1], [p1, p2], out _, out _)
            || TryValidatePlayerVectorEntries([playerData1, 11], [p1, p2], [p1, p2], out _, out _))
        {
            failures.Add("duplicate owners or a non-pointer player-data entry were accepted");
        }

        var playerVectorHeader = new StdVectorHeader(
            new nint(0x3073AF00000L), new nint(0x3073AF00010L), new nint(0x3073AF00010L), 2);
        var invHeaderP1 = new StdVectorHeader(new nint(0x3073B000000L), new nint(0x3073B000B88L), new nint(0x3073B000B88L), 123);
        var invHeaderP2 = new StdVectorHeader(new nint(0x3073B001000L), new nint(0x3073B001B88L), new nint(0x3073B001B88L), 123);

        var fromNormal = Candidate(1440, 0x306B70FF000L, 0x3073B100000L,
            "real", playerVectorHeader,
            p1, p2, playerData1, playerData2, invHeaderP1, invHeaderP2);
        var fromNested = Candidate(1696, 0x306B70FE000L, 0x3073B100000L,
            "alias", playerVectorHeader,
            p1, p2, playerData1, playerData2, invHeaderP1, invHeaderP2);
        var deduplicated = StrictInventoryChainResolver.SelectUnique(
            [fromNormal, fromNested], 1408, out _);
        if (deduplicated is null || deduplicated.Source != "real")
            failures.Add("duplicate area aliases of the same downstream chain were not deduplicated");

        // This differs from fromNormal only in P1's main-inventory pointer. That is enough to make
        // a second semantic identity, so SelectUnique must return null.
        var differentChain = Candidate(1952, 0x306B70FD000L, 0x3073B200000L,
            "ambiguous", playerVectorHeader,
            p1, p2, playerData1, playerData2, invHeaderP1, invHeaderP2);
        if (StrictInventoryChainResolver.SelectUnique([fromNormal, differentChain], 1408, out _) is not null)
            failures.Add("two distinct valid downstream inventory chains did not fail closed");

        if (StrictInventoryChainResolver.SelectUnique([], 1408, out _) is not null)
            failures.Add("an empty strict candidate set resolved successfully");

        // Dropping one 8-byte entry changes both Last and Count, so the comparison must report a
        // mismatch.
        var shrunkPlayerVector = playerVectorHeader with { Last = playerVectorHeader.Last - 8, Count = 1 };
        if (!VectorHeadersMatch(playerVectorHeader, playerVectorHeader)
            || VectorHeadersMatch(playerVectorHeader, shrunkPlayerVector))
        {
            failures.Add("strict vector-header mutation comparison was incorrect");
        }

        if (!CacheIdentityMatches(0x306B7000000L, 0x306B7000000L, 2, 2)
            || CacheIdentityMatches(0x306B7000000L, 0x306B7001000L, 2, 2)
            || CacheIdentityMatches(0x306B7000000L, 0x306B7000000L, 2, 1))
        {
            failures.Add("strict inventory-chain cache identity did not invalidate on area/player-count change");
        }

        // Returns 0 or 1 so callers can use it as an exit status. All messages go to stderr.
        if (failures.Count == 0)
        {
            Console.Error.WriteLine("Strict inventory-chain self-test passed: false four-entry candidates are rejected and one exact P1/P2 chain is required.");
            return 0;
        }

        foreach (var failure in failures)
            Console.Error.WriteLine($"Strict inventory-chain self-test failed: {failure}");

        return 1;
    }

    private static StrictInventoryChainCandidate Candidate(
        int areaOffset,
        long serverData,
        long p1MainInventory,
        string source,
        StdVectorHeader playerVectorHeader,
        long p1,
        long p2,
        long playerData1,
        long playerData2,
        StdVectorHeader invP1,
        StdVectorHeader invP2)
    {
        // Every candidate shares P2's main-inventory pointer and the constant fields. Only the
        // area offset, server data, P1 main inventory and source vary between test candidates.
        return new StrictInventoryChainCandidate(
            areaOffset,
            false,
            new nint(serverData),
            new nint(serverData),
            72,
            playerVectorHeader,
            [new nint(playerData1), new nint(playerData2)],
            [p1, p2],
            [1, 2],
            800,
            [invP1, invP2],
            [new nint(p1MainInventory), new nint(0x3073B101000L)],
            source);
    }
}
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

/// <summary>
/// Conservative continuity rules for the generation-counted expedition entries.
/// An entry retires when its source is removed, when it is opened, or when an
/// opened completion companion is present.
/// </summary>
internal static class ExpeditionLifecycleRules
{
    internal const double SameNodeRadius = 3.0;
    private const string CompletionCompanionPath = "Metadata/Chests/LeagueExpedition2/HiddenEncounterChest";

    /// <summary>
    /// Any one condition retires the entry. An entry with a live source that is not opened and has
    /// no companion is kept.
    /// </summary>
    public static bool ShouldRetire(bool sourceAlive, bool opened, bool hasCompletionCompanion = false)
        => !sourceAlive || opened || hasCompletionCompanion;

    public static bool IsCompletionCompanion(string? path, bool opened)
    {
        if (!opened || string.IsNullOrWhiteSpace(path)) return false;
        // Backslashes and a trailing slash are normalised, and the comparison ignores case. A
        // companion that is not yet opened never matches.
        return string.Equals(
            path.Replace('\\', '/').TrimEnd('/'),
            CompletionCompanionPath,
            StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsSameNode(double ax, double ay, double bx, double by)
    {
        var dx = ax - bx;
        var dy = ay - by;
        // Squared distances are compared to avoid a square root. The boundary is inclusive: dx =
        // 2, dy = 2 gives 8, which is within 9, so it is the same node. NaN coordinates always
        // compare false.
        return dx * dx + dy * dy <= SameNodeRadius * SameNodeRadius;
    }
}
