/*
 * Turns one text line into a seed result that is Exact, LegacyUntrusted or Invalid, always with a
 * readable status. Parse checks the fields in a fixed order and returns at the first failure, so
 * the status names only the first problem found. Only an Exact result carries a command, which
 * binds the player, inventory pointer, grid cell and epoch together. RunSelfTest feeds known lines
 * through Parse and reports pass or fail as an exit-style code.
 */
using System.Globalization;

internal sealed record CursorExactSeedCommand(int Player, long Inventory, int X, int Y, long Epoch);

internal sealed record CursorSeedLineResult(CursorSeedLineKind Kind, CursorExactSeedCommand? Exact, string Status);

internal sealed record CursorSeedInputState(long Revision, long ReceivedTickMs, string Status, int LegacyIgnoredCount, int InvalidCount);

internal static class CursorExactSeedProtocol
{
    public static CursorSeedLineResult Parse(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return new(CursorSeedLineKind.Invalid, null, "empty cursor-seed line ignored");

        // Trim does not treat U+FEFF as whitespace, so a leading byte-order mark has to be
        // stripped separately or the keyword compare would fail.
        string trimmed = line.Trim().TrimStart('\uFEFF');
        // Only spaces separate fields, and empty entries are dropped, so runs of spaces are
        // tolerated but tabs are not.
        string[] parts = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The legacy form is tested before the strict grammar so that `cell 2 4` gets its own
        // status instead of a generic grammar error; `cell` with any other field count falls
        // through to Invalid.
        if (parts.Length == 3 && parts[0].Equals("cell", StringComparison.OrdinalIgnoreCase))
            return new(CursorSeedLineKind.LegacyUntrusted, null,
                "legacy `cell x y` ignored: it is not an exact player/inventory/epoch-bound seed");
        if (parts.Length != 6 || !parts[0].Equals("cell-exact", StringComparison.OrdinalIgnoreCase))
            return new(CursorSeedLineKind.Invalid, null,
                "invalid cursor-seed grammar; expected `cell-exact <player> <inventoryHex> <x> <y> <epoch>`");
        if (!int.TryParse(parts[1], out int player) || player is not (1 or 2))
            return new(CursorSeedLineKind.Invalid, null, "exact cursor seed rejected: player must be 1 or 2");
        if (!TryParseInventoryHex(parts[2], out long inventory) || !CursorTracker.IsPlausiblePointer(inventory))
            return new(CursorSeedLineKind.Invalid, null, "exact cursor seed rejected: inventoryHex is not a plausible non-zero pointer");
        // Columns run 0..11 and rows 0..4, which gives a 12 by 5 grid.
        if (!int.TryParse(parts[3], out int x) || x is < 0 or > 11)
            return new(CursorSeedLineKind.Invalid, null, "exact cursor seed rejected: x must be in 0..11");
        if (!int.TryParse(parts[4], out int y) || y is < 0 or > 4)
            return new(CursorSeedLineKind.Invalid, null, "exact cursor seed rejected: y must be in 0..4");
        if (!long.TryParse(parts[5], out long epoch) || epoch <= 0)
            return new(CursorSeedLineKind.Invalid, null, "exact cursor seed rejected: epoch must be positive");
        return new(CursorSeedLineKind.Exact, new(player, inventory, x, y, epoch),
            $"accepted exact P{player} inventory 0x{inventory:X} cell ({x},{y}) epoch {epoch}");
    }

    /// <summary>
    /// Accepts an optional 0x prefix followed by hex digits only, so "0x10" and "10" both yield 16.
    /// Empty input, values above long.MaxValue and zero all return false.
    /// </summary>
    private static bool TryParseInventoryHex(string value, out long pointer)
    {
        pointer = 0;
        ReadOnlySpan<char> trimmed = value.AsSpan().Trim();
        if (trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed[2..];
        if (trimmed.Length == 0 ||
            !ulong.TryParse(trimmed, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out ulong unsigned) ||
            unsigned > long.MaxValue)
        {
            return false;
        }
        // This cannot throw, because values above long.MaxValue were already rejected.
        pointer = checked((long)unsigned);
        return pointer > 0;
    }

    /// <summary>
    /// Returns 0 on success and 1 on failure, and writes the message to standard error.
    /// </summary>
    public static int RunSelfTest()
    {
        CursorSeedLineResult player1 = Parse("cell-exact 1 0x284519BF790 2 4 17");
        CursorSeedLineResult player2 = Parse("cell-exact 2 28451012210 11 0 18");
        CursorSeedLineResult withBom = Parse("\uFEFFcell-exact 1 0x284519BF790 2 4 19");
        CursorSeedLineResult legacy = Parse("cell 2 4");
        // The x value of 12 is one past the last column, so this line must be rejected.
        CursorSeedLineResult invalidRange = Parse("cell-exact 1 0x284519BF790 12 4 17");
        CursorSeedLineResult invalidEpoch = Parse("cell-exact 1 0x284519BF790 2 4 0");
        if (player1.Kind != CursorSeedLineKind.Exact || player1.Exact is not { Player: 1, X: 2, Y: 4, Epoch: 17 } ||
            player2.Kind != CursorSeedLineKind.Exact || player2.Exact is not { Player: 2, X: 11, Y: 0, Epoch: 18 } ||
            withBom.Kind != CursorSeedLineKind.Exact || withBom.Exact is not { Player: 1, X: 2, Y: 4, Epoch: 19 } ||
            legacy.Kind != CursorSeedLineKind.LegacyUntrusted || legacy.Exact != null ||
            invalidRange.Kind != CursorSeedLineKind.Invalid ||
            invalidEpoch.Kind != CursorSeedLineKind.Invalid)
        {
            Console.Error.WriteLine("Cursor exact-seed protocol self-test failed: exact binding or fail-closed legacy/invalid handling was incorrect.");
            return 1;
        }
        Console.Error.WriteLine("Cursor exact-seed protocol self-test passed: only player/inventory/epoch-bound exact cells are accepted.");
        return 0;
    }
}
