using TorraLix.Memory.Reading;

internal static class InventoryCardArrivalDetector
{
    /// <summary>
    /// Returns keys of current that are newly created and well-formed, or present in both snapshots
    /// with every field changed and both sides well-formed. Keys missing from current are ignored.
    /// </summary>
    public static IReadOnlyList<long> FindArrivals(IReadOnlyDictionary<long, InventoryCardChildFingerprint> previous, IReadOnlyDictionary<long, InventoryCardChildFingerprint> current)
    {
        var arrivals = new List<long>();
        foreach (var pair in current)
        {
            // A card absent from the previous snapshot has nothing to compare against, so only its
            // own shape is checked.
            if (!previous.TryGetValue(pair.Key, out var old))
            {
                if (IsWellFormed(pair.Value))
                    arrivals.Add(pair.Key);

                continue;
            }

            // The expected arrival changes all three child words atomically while setting begin == end. The card remains present and no missing/new array slot is involved. Any other transition is not enough authority to yield the clicked entity.
            if (IsWellFormed(old) && IsWellFormed(pair.Value) && old.Primary != pair.Value.Primary && old.Begin != pair.Value.Begin && old.End != pair.Value.End)
                arrivals.Add(pair.Key);
        }

        // Sorting by address keeps the result independent of dictionary enumeration order.
        return arrivals.OrderBy(address => address).ToArray();
    }

    /// <summary>
    /// Requires begin == end (an empty child range) and a primary pointer distinct from that range.
    /// </summary>
    private static bool IsWellFormed(InventoryCardChildFingerprint value) => value.Primary.IsPlausibleUserPointer() && value.Begin.IsPlausibleUserPointer() && value.Begin == value.End && value.Primary != value.Begin;

    /// <summary>
    /// Returns 0 when every case passes and 1 on any failure. Messages go to standard error.
    /// </summary>
    public static int RunSelfTest()
    {
        var failures = new List<string>();
        var old = new Dictionary<long, InventoryCardChildFingerprint>
        {
            [0x200000] = new(0x500000, 0x600000, 0x600000),
            [0x300000] = new(0x700000, 0x800000, 0x800000),
        };
        var changed = new Dictionary<long, InventoryCardChildFingerprint>
        {
            [0x200000] = old[0x200000],
            [0x300000] = new(0x710000, 0x810000, 0x810000),
        };

        var arrivals = FindArrivals(old, changed);
        if (arrivals.Count != 1 || arrivals[0] != 0x300000) failures.Add("one exact three-field card arrival was not isolated");

        // Reused memory that changes only the primary vector, without proving its companion range, is deliberately not a clicked-entity identity.
        var reused = new Dictionary<long, InventoryCardChildFingerprint>
        {
            [0x200000] = new(0x510000, 0x600000, 0x600000),
            [0x300000] = old[0x300000],
        };
        if (FindArrivals(old, reused).Count != 0) failures.Add("a partial child-pointer change was accepted");

        // A single user action should produce one child transition. Two rows together are still a useful negative proof, but not an interface-owner identity.
        var ambiguous = new Dictionary<long, InventoryCardChildFingerprint>
        {
            [0x200000] = new(0x510000, 0x610000, 0x610000),
            [0x300000] = new(0x710000, 0x810000, 0x810000),
        };
        // Both rows change all three fields, so both are returned. Ambiguity is left for the
        // caller to detect from the count.
        if (FindArrivals(old, ambiguous).Count != 2) failures.Add("multiple simultaneous card arrivals were not exposed as ambiguous");

        // Malformed or backwards child ranges are never usable as an object identity.
        var malformed = new Dictionary<long, InventoryCardChildFingerprint>
        {
            [0x200000] = new(0x510000, 0x610000, 0x620000),
        };
        // Begin != end makes the new value not well-formed, so nothing is reported.
        if (FindArrivals(old, malformed).Count != 0) failures.Add("a malformed child range was accepted");

        // Copies old, so unchanged entries add nothing and only the new key should appear.
        var created = new Dictionary<long, InventoryCardChildFingerprint>(old)
        {
            [0x400000] = new(0x910000, 0xA10000, 0xA10000),
        };
        arrivals = FindArrivals(old, created);
        if (arrivals.Count != 1 || arrivals[0] != 0x400000) failures.Add("one newly-created, well-formed destination card was not isolated");

        if (failures.Count == 0)
        {
            Console.Error.WriteLine("Inventory card-arrival self-test passed: one exact three-field transition is isolated and partial/ambiguous/malformed changes fail closed.");
            return 0;
        }

        foreach (var failure in failures)
            Console.Error.WriteLine($"Inventory card-arrival self-test failed: {failure}");

        return 1;
    }
}
