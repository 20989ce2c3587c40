/// <summary>
/// Follows one player's backpack cursor through the grids the UI reader returns. The latest exact
/// seed names the player and inventory; a seed confirms when its revision is new and its cell is
/// the grid's cursor cell. Two confirmations at two different cells of the same grid object lock
/// it, and a locked binding follows the grid's cursor without further seeds. An absence is bridged
/// only up to GapWindowMs after the last sample that had the grid, and only for the same address.
/// </summary>
internal sealed class CurrentInventoryCursorBinding
{
    public const long GapWindowMs = 250;

    /// <summary>Where a grid holds its cursor cell; the snapshot's Address points there.</summary>
    public const int CursorCellOffset = 856;

    private CursorExactSeed? _seed;
    private long _revision;
    private long _address;
    private (int X, int Y) _firstCell;
    private bool _locked;
    private bool _absent;
    private long _lastSeenAt;

    public CursorTrackerSnapshot Snapshot(IReadOnlyList<InventoryUiGrid> grids, CursorExactSeed? seed = null, long? at = null)
    {
        long now = at ?? Environment.TickCount64;
        if (seed is not null && (_seed is null || seed.Player != _seed.Player || seed.Inventory != _seed.Inventory))
            Recalibrate();
        bool fresh = seed is not null && seed.Revision > _revision;
        if (seed is not null)
        {
            _seed = seed;
            _revision = Math.Max(_revision, seed.Revision);
        }
        if (_seed is null)
            return Build("waiting for an exact cursor seed", null, 0);

        var matches = grids.Where(g => g.Binding.Player == _seed.Player && g.Binding.Inventory == _seed.Inventory).ToArray();
        if (matches.Length != 1)
        {
            _absent = true;
            return Build(matches.Length == 0 ? "backpack grid absent" : $"{matches.Length} backpack grids for one player", null, matches.Length);
        }

        var grid = matches[0];
        if (_absent && now - _lastSeenAt > GapWindowMs || _address != 0 && grid.Address != _address)
            Recalibrate();
        _absent = false;
        _lastSeenAt = now;
        if (fresh && seed!.X == grid.X && seed.Y == grid.Y)
        {
            if (_address == 0)
                (_address, _firstCell) = (grid.Address, (grid.X, grid.Y));
            else if (_firstCell != (grid.X, grid.Y))
                _locked = true;
        }
        return Build(_locked ? "locked" : $"calibrating: {(_address == 0 ? 0 : 1)} of 2 cells confirmed", grid, 1);
    }

    private void Recalibrate() => (_address, _locked, _absent) = (0, false, false);

    /// <summary>
    /// Without a lock nothing grants focus; a grid that is present is structurally valid and owned,
    /// since the reader only returns owner-joined grids.
    /// </summary>
    private CursorTrackerSnapshot Build(string status, InventoryUiGrid? grid, int candidates) => new(
        status, grid is not null && _locked, grid is not null, grid?.Address + CursorCellOffset, grid?.Address,
        grid is not null && _locked && grid.BackpackFocused, grid?.X, grid?.Y, grid?.Binding.Player, grid?.Binding.Inventory,
        _seed?.Epoch, _seed?.X, _seed?.Y, _seed?.AcceptedTickMs, _seed?.Revision ?? 0, candidates, false,
        0, 0, 0, 0, 0, 0, "n/a", "n/a", 0, 0, 0, 0,
        grid is not null, grid?.Binding.PlayerData, grid?.Binding.PlayerEntity);
}
