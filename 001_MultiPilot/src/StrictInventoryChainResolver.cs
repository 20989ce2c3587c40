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
        var falseFourEntryVector = new long[]
        {
            0x3073A3F19C0L, 0x0b, 0x10, 0x0058000400000000L
        };
        if (TryValidatePlayerVectorEntries(
                falseFourEntryVector,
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
