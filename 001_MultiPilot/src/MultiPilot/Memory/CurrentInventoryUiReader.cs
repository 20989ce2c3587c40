/*
 * Scans an executable file for a byte pattern to find one table address, then walks a tree of
 * nodes in another memory space to find grids whose child cards begin with that table. For each
 * grid it reports the cursor and highlighted cards, matched against known owners. ResolveVtable is
 * static and caches its result per file. Read keeps the discovered node paths and the current
 * scene between calls. The caller passes the image base and size, plus ResolveVtable's offset as
 * cardRva, and a clock value in now that decides when rediscovery runs.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.PortableExecutable;
using System.Reflection.Metadata;
using System.Runtime.InteropServices;
using TorraLix.Memory;

namespace MultiPilot.Memory;

internal sealed class CurrentInventoryUiReader
{
    /// <summary>
    /// Distinct nodes visited by the most recent discovery pass.
    /// </summary>
    public int LastVisited { get; private set; }
    public string Status { get; private set; } = "waiting for current backpack UI";
    /// <summary>
    /// Keyed by path, length and last write time, so a changed file is rescanned; a result of 0 is
    /// cached too.
    /// </summary>
    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, long> Layouts = new();
    /// <summary>
    /// Returns 0 when the file can't be read or when zero or several candidates match.
    /// </summary>
    public static long ResolveVtable(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return Layouts.GetOrAdd($"{path}|{info.Length}|{info.LastWriteTimeUtc.Ticks}", _ =>
            {
                using var stream = File.OpenRead(path);
                using var pe = new PEReader(stream);
                var matches = new HashSet<long>();
                foreach (var section in pe.PEHeaders.SectionHeaders.Where(s => (s.SectionCharacteristics & SectionCharacteristics.MemExecute) != 0))
                {
                    var raw = pe.GetSectionData(section.VirtualAddress).GetContent().ToArray();
                    // The first byte is compared to 0x48 directly for a quick reject; Pattern
                    // entries of -1 match any byte.
                    for (int i = 0; i <= raw.Length - Pattern.Length; i++)
                    {
                        if (raw[i] != 0x48) continue;
                        bool hit = true;
                        for (int p = 1; p < Pattern.Length; p++)
                            if (Pattern[p] >= 0 && raw[i + p] != Pattern[p]) { hit = false; break; }
                        if (!hit) continue;
                        // Target = section start + match index + 7 + signed 32-bit value at index
                        // 3; for example, section 0x1000, match 0x20 and value 0x500 give 0x1527.
                        long rva = section.VirtualAddress + i + 7L + BitConverter.ToInt32(raw, i + 3);
                        var target = pe.PEHeaders.SectionHeaders.FirstOrDefault(s => rva >= s.VirtualAddress && rva + 24 <= s.VirtualAddress + s.VirtualSize);
                        // FirstOrDefault returns a header with VirtualSize 0 when no section holds
                        // all 24 bytes, so that case is skipped, as are targets inside executable
                        // sections.
                        if (target.VirtualSize == 0 || (target.SectionCharacteristics & SectionCharacteristics.MemExecute) != 0) continue;
                        var table = pe.GetSectionData((int)rva).GetContent(0, 24).ToArray();
                        // Accepted only if each of the first three 8-byte entries, minus the image
                        // base, lands inside some executable section.
                        if (Enumerable.Range(0, 3).All(j => pe.PEHeaders.SectionHeaders.Any(s => (s.SectionCharacteristics & SectionCharacteristics.MemExecute) != 0
                            && BitConverter.ToUInt64(table, j * 8) - pe.PEHeaders.PEHeader!.ImageBase >= (ulong)s.VirtualAddress
                            && BitConverter.ToUInt64(table, j * 8) - pe.PEHeaders.PEHeader.ImageBase < (ulong)(s.VirtualAddress + s.VirtualSize)))) matches.Add(rva);
                    }
                }
                return matches.Count == 1 ? matches.Single() : 0;
            });
        }
        catch { return 0; }
    }

    public IReadOnlyList<InventoryUiGrid> Read(
        Func<long, int, byte[]?> read, long image, long imageSize, long ingame, long cardRva,
        long now, IReadOnlyList<InventoryUiOwner> owners)
    {
        // The cache lives for one call only, so ReadNode sees one snapshot per node, while
        // ReadInt64 always rereads live memory.
        var cache = new Dictionary<long, byte[]?>();
        // Yields 0 for non-pointer addresses and short reads, so a chain of reads through a bad
        // pointer keeps giving 0 instead of throwing.
        long ReadInt64(long a) { var b = Pointer(a) ? read(a, 8) : null; return b?.Length == 8 ? BitConverter.ToInt64(b) : 0; }
        byte[]? ReadNode(long a)
        {
            if (!Pointer(a)) return null;
            // Only full 368-byte reads are cached; a failed read is retried on its next use within
            // this call.
            if (!cache.TryGetValue(a, out var b)) { b = read(a, 368); if (b is null || b.Length != 368) return null; cache[a] = b; }
            long vtable = BitConverter.ToInt64(b);
            // A node counts only if its second word holds its own address, its first word lies
            // inside the image, and bit 0x800 at offset 360 is set.
            return BitConverter.ToInt64(b, 8) != a || vtable < image || vtable >= image + imageSize
                || (BitConverter.ToUInt32(b, 360) & 0x800u) == 0 ? null : b;
        }
        long[] Children(long a)
        {
            var e = ReadNode(a); if (e is null) return Array.Empty<long>();
            long h = BitConverter.ToInt64(e, 16), t = BitConverter.ToInt64(e, 24);
            // The children are the range between the pointers at 16 and 24; ranges that are empty,
            // over 8192 bytes (1024 children) or not 8-byte multiples give no children.
            if (t <= h || t - h > 8192 || (t - h) % 8 != 0 || !Pointer(h)) return Array.Empty<long>();
            var data = read(h, (int)(t - h)); return data is null || data.Length != t - h ? Array.Empty<long>() : Enumerable.Range(0, data.Length / 8).Select(i => BitConverter.ToInt64(data, i * 8)).ToArray();
        }
        long gui = ReadInt64(ingame + 784);
        long scene = ReadInt64(gui + 1672);
        // The scene must be a valid node whose offset 144 points back to gui; otherwise all cached
        // state is reset.
        if (ReadNode(scene) is null || ReadInt64(scene + 144) != gui)
        { _paths.Clear(); _scene = 0; Status = "backpack UI closed or unavailable"; return Array.Empty<InventoryUiGrid>(); }
        // A new scene drops the old paths and forces discovery on this call.
        if (_scene != scene) { _scene = scene; _paths.Clear(); _nextDiscovery = 0; }
        if (now >= _nextDiscovery)
        {
            // Rediscovery runs every 150 units of now while no path is known, and every 500 once
            // some are.
            _nextDiscovery = now + (_paths.Count == 0 ? 150 : 500);
            var old = _paths.ToArray();
            _paths.Clear();
            var pending = new Stack<long[]>();
            pending.Push([scene]);
            var seen = new HashSet<long>();
            // Depth-first search, limited to 16000 distinct nodes and 24 nodes per path.
            while (pending.Count > 0 && seen.Count < 16000)
            {
                var path = pending.Pop();
                long node = path[^1];
                if (path.Length > 24 || !seen.Add(node) || ReadNode(node) is null) continue;
                bool card = false;
                foreach (var child in Children(node))
                {
                    var c = ReadNode(child);
                    // Children whose parent field at 184 doesn't name this node are ignored; card
                    // children aren't descended into, and a node with any card child is recorded
                    // as a grid path.
                    if (c is null || BitConverter.ToInt64(c, 184) != node) continue;
                    if (BitConverter.ToInt64(c) == image + cardRva) card = true;
                    else pending.Push([.. path, child]);
                }
                if (card) _paths.Add(path);
            }
            LastVisited = seen.Count;
            // If the node limit stopped the search with work left, no partial result is returned.
            if (pending.Count > 0) { _paths.Clear(); Status = "backpack UI traversal limit"; return Array.Empty<InventoryUiGrid>(); }
            // Old paths whose final node wasn't found again are kept; the loop below revalidates
            // them before use.
            foreach (var path in old)
                if (!_paths.Any(p => p[^1] == path[^1])) _paths.Add(path);
        }
        var grids = new List<InventoryUiGrid>();
        foreach (var path in _paths)
        {
            // Every node on the path must still be valid, name its predecessor at 184, and appear
            // among that predecessor's children.
            if (path.Where((a, i) => ReadNode(a) is null || i > 0 && (ReadInt64(a + 184) != path[i - 1] || !Children(path[i - 1]).Contains(a))).Any())
                continue;
            long grid = path[^1];
            if (ReadInt64(grid + 136) < 1792) continue;
            long data = ReadInt64(grid + 792), inventory = ReadInt64(grid + 1784);
            // Exactly one owner must match on player data and inventory, with data+768 holding
            // that owner's entity.
            var candidates = owners.Where(o => o.PlayerData == data && o.Inventory == inventory && ReadInt64(data + 768) == o.PlayerEntity).ToArray();
            if (candidates.Length != 1) continue;
            var owner = candidates[0];
            var cursor = read(grid + 848, 24); if (cursor is null || cursor.Length != 24) continue;
            var focus = read(grid + 992, 1); if (focus is null || focus.Length != 1 || focus[0] > 1) continue;
            bool focused = focus[0] == 1;
            long selectedEntity = BitConverter.ToInt64(cursor);
            int bx = BitConverter.ToInt32(cursor, 8), by = BitConverter.ToInt32(cursor, 12);
            // The cursor holds an entity and then two copies of x,y; both copies must agree, with
            // x in 0..11 and y in 0..4.
            if (bx is < 0 or > 11 || by is < 0 or > 4 || BitConverter.ToInt32(cursor, 16) != bx || BitConverter.ToInt32(cursor, 20) != by) continue;
            var children = Children(grid);
            var selected = new List<InventoryUiSelection>();
            int joined = 0;
            foreach (var child in children)
            {
                var c = ReadNode(child); if (c is null || BitConverter.ToInt64(c) != image + cardRva || ReadInt64(child + 136) < 1864 || ReadInt64(child + 184) != grid || ReadInt64(child + 1256) != data || ReadInt64(child + 1856) != inventory) continue;
                long entity = ReadInt64(child + 1248);
                // joined counts cards tied to exactly one owner item, highlighted or not.
                var item = owner.Items.Where(i => i.Entity == entity).ToArray(); if (item.Length != 1) continue;
                joined++;
                var sel = read(child + 1576, 1); if (sel is null || sel.Length != 1 || sel[0] != 1) continue;
                // A card is selected only if the backpack is focused, the cursor names this card,
                // and its fields reread unchanged. The cursor cell must also lie in the item's
                // half-open rectangle: with X=2 and EndX=4, only bx 2 or 3 qualify.
                if (focused && selectedEntity == child && bx >= item[0].X && bx < item[0].EndX && by >= item[0].Y && by < item[0].EndY &&
                    ReadInt64(child + 1248) == entity && ReadInt64(child + 1256) == data && ReadInt64(child + 1856) == inventory && read(child + 1576, 1) is { Length: 1 } s && s[0] == 1)
                    selected.Add(new(child, item[0]));
            }
            if (selectedEntity != 0 && (!children.Contains(selectedEntity) || ReadNode(selectedEntity) is null || ReadInt64(selectedEntity + 184) != grid)) continue;
            // Rereading the cursor and owner fields rejects the grid if any changed during the
            // card loop; offset 856 is compared as one 64-bit value with cursor bytes 8..15.
            if (ReadInt64(grid + 848) != selectedEntity || ReadInt64(grid + 856) != BitConverter.ToInt64(cursor, 8) || ReadInt64(grid + 792) != data || ReadInt64(grid + 1784) != inventory) continue;
            var after = read(grid + 992, 1); if (after?.Length != 1 || after[0] != focus[0]) continue;
            grids.Add(new(grid, selectedEntity, owner, bx, by, selected) { JoinedCards = joined, BackpackFocused = focused });
        }
        // A player with more than one grid is dropped entirely.
        grids = grids.GroupBy(g => g.Binding.Player).Where(g => g.Count() == 1).Select(g => g.Single()).ToList();
        Status = $"current backpack UI: {grids.Count} owned grids, {grids.Sum(g => g.Selected.Count)} highlighted cards";
        return grids;
    }
    /// <summary>
    /// Accepts addresses from 0x10000 up to, but not including, 0x800000000000.
    /// </summary>
    static bool Pointer(long a) => a >= 0x00001_0000 && a < 0x0000800000000000;
    readonly List<long[]> _paths = new();
    long _scene, _nextDiscovery;
    /// <summary>
    /// Space-separated hex bytes become ints, with ?? becoming -1.
    /// </summary>
    static readonly int[] Pattern = "48 8D 05 ?? ?? ?? ?? 48 89 07 48 8D 05 ?? ?? ?? ?? 48 89 87 28 02 00 00 48 8D 05 ?? ?? ?? ?? 48 89 87 30 02 00 00 48 8D 05 ?? ?? ?? ?? 48 89 87 C8 02 00 00 48 8D 05 ?? ?? ?? ?? 48 89 87 38 07 00 00 48 89 B7 40 07 00 00"
        .Split(' ').Select(x => x == "??" ? -1 : Convert.ToInt32(x, 16)).ToArray();
}
