using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Reflection.PortableExecutable;

internal readonly record struct CurrentLootCard(long Object, long Item, long Owner);

internal sealed class CurrentLootCardReader
{
    internal const int ManagerOffset = 0x310, SceneOffset = 0x688, ParentOffset = 0xb8, FlagsOffset = 0x168, ContextOffset = 0x2f0, ItemOffset = 0x2f8;
    /// <summary>
    /// Entries are kept for the process lifetime. A key includes length and write time, so a
    /// rewritten file gets a new scan.
    /// </summary>
    private static readonly ConcurrentDictionary<string, long> Layouts = new();
    /// <summary>
    /// "??" becomes -1 and matches any byte. Every other token is parsed as a hex byte.
    /// </summary>
    private static readonly int[] ConstructorPattern = "48 8D 05 ?? ?? ?? ?? 48 89 06 48 8D 05 ?? ?? ?? ?? 48 89 86 28 02 00 00 48 8D 05 ?? ?? ?? ?? 48 89 86 30 02 00 00 48 8D 05 ?? ?? ?? ?? 48 89 86 C8 02 00 00 48 89 BE D0 02 00 00 48 89 BE D8 02 00 00 48 89 BE E0 02 00 00 40 88 BE E8 02 00 00 48 89 9E F0 02 00 00 4C 89 B6 F8 02 00 00".Split(' ').Select(x => x == "??" ? -1 : Convert.ToInt32(x, 16)).ToArray();
    private long _scene;
    private long _nextDiscovery;
    private readonly List<long[]> _paths = new();
    public int LastVisited { get; private set; }
    public string Status { get; private set; } = "waiting for current UI";

    // Reuse only an exact file-versioned layout; a changed file repeats the scan.
    public static long ResolveVtable(string path)
    {
        try
        {
            var file = new FileInfo(path);
            return Layouts.GetOrAdd($"{path}|{file.Length}|{file.LastWriteTimeUtc.Ticks}", _ =>
            {
                using var stream = File.OpenRead(path);
                using var image = new PEReader(stream);
                var candidates = new HashSet<long>();
                foreach (var header in image.PEHeaders.SectionHeaders.Where(s => s.SectionCharacteristics.HasFlag(SectionCharacteristics.MemExecute)))
                {
                    var code = image.GetSectionData(header.VirtualAddress).GetContent().ToArray();
                    for (int at = 0; at <= code.Length - ConstructorPattern.Length;)
                    {
                        // Jump to the next 0x48 byte. The compare loop starts at index 1, so this
                        // search is what guarantees byte 0.
                        var candidate = code.AsSpan(at).IndexOf((byte)0x48);
                        if (candidate < 0) break;
                        int start = at + candidate; at = start + 1;
                        if (start + ConstructorPattern.Length > code.Length) break;
                        bool match = true; for (int i = 1; i < ConstructorPattern.Length; i++) if (ConstructorPattern[i] >= 0 && code[start + i] != ConstructorPattern[i]) { match = false; break; }
                        if (!match) continue;
                        // Target = section RVA + match offset + 7 + the signed 32-bit value at
                        // offset 3. A section at 0x1000, a match at 0x20 and a value of 0x100 give
                        // 0x1127.
                        long rva = header.VirtualAddress + start + 7 + BitConverter.ToInt32(code, start + 3);
                        // The section must hold all 24 bytes of the three 8-byte slots.
                        var vtable = image.PEHeaders.SectionHeaders.FirstOrDefault(s => rva >= s.VirtualAddress && rva + 24 <= s.VirtualAddress + s.VirtualSize);
                        // The vtable lies in non-executable data; its first three
                        // slots must point into executable sections.
                        if (vtable.VirtualSize == 0 || vtable.SectionCharacteristics.HasFlag(SectionCharacteristics.MemExecute)) continue;
                        var functions = image.GetSectionData((int)rva).GetContent(0, 24).ToArray();
                        bool good = true;
                        for (int i = 0; i < 3; i++)
                        {
                            // Slots hold absolute addresses, so subtracting ImageBase turns each
                            // one into an RVA for the section test.
                            long function = (long)(BitConverter.ToUInt64(functions, i * 8) - image.PEHeaders.PEHeader!.ImageBase);
                            if (!image.PEHeaders.SectionHeaders.Any(s => s.SectionCharacteristics.HasFlag(SectionCharacteristics.MemExecute) && function >= s.VirtualAddress && function < s.VirtualAddress + s.VirtualSize)) good = false;
                        }
                        if (good) candidates.Add(rva);
                    }
                }
                // No match or several distinct matches give 0, and that 0 is cached for this file
                // key. An exception returns 0 without caching.
                return candidates.Count == 1 ? candidates.Single() : 0L;
            });
        }
        catch { return 0; }
    }

    public IReadOnlyList<CurrentLootCard> Read(Func<long, int, byte[]?> read, long image, long imageSize, long ingameState, long cardRva, long now)
    {
        // A malformed node fails closed.
        var blocks = new Dictionary<long, byte[]>();
        // Each node is read once per call as 0x170 bytes. It is accepted only if offset 8 points
        // back at itself and its vtable lies inside the image.
        byte[]? At(long address) { if (!Pointer(address)) return null; if (!blocks.TryGetValue(address, out var data)) { data = read(address, 0x170)!; if (data == null || data.Length != 0x170) return null; blocks[address] = data; } long vtbl = BitConverter.ToInt64(data, 0); return BitConverter.ToInt64(data, 8) == address && vtbl >= image && vtbl < image + imageSize ? data : null; }
        long ReadPtr(long address) { var b = Pointer(address) ? read(address, 8) : null; return b == null || b.Length != 8 ? 0 : BitConverter.ToInt64(b); }
        // Nodes without flag 0x800 are rejected together with their whole subtree.
        bool Forward(byte[] n) { return (BitConverter.ToUInt32(n, FlagsOffset) & 0x0800) != 0; }
        long[]? Children(long node, byte[] b)
        {
            long begin = BitConverter.ToInt64(b, 0x10), end = BitConverter.ToInt64(b, 0x18);
            // The list must be whole 8-byte slots, not reversed, and at most 0x2000 bytes (1024
            // children). Otherwise the node is treated as unreadable.
            if (end < begin || (end - begin) % 8 != 0 || end - begin > 0x2000) return null;
            if (begin == end) return Array.Empty<long>();
            if (!Pointer(begin)) return null;
            var data = read(begin, (int)(end - begin)); if (data == null || data.Length != end - begin) return null;
            return Enumerable.Range(0, data.Length / 8).Select(i => BitConverter.ToInt64(data, i * 8)).ToArray();
        }

        long uiRoot = ReadPtr(ingameState + ManagerOffset);
        long scene = Pointer(uiRoot) ? ReadPtr(uiRoot + SceneOffset) : 0;
        var rootState = At(scene); if (rootState == null || BitConverter.ToInt64(rootState, 0x90) != uiRoot || !Forward(rootState)) { _paths.Clear(); _scene = 0; Status = "current UI root unavailable"; return Array.Empty<CurrentLootCard>(); }

        // Discovery runs at most every 100 or 500 ms. Between runs only the
        // discovered container paths are validated again and read.
        if (_scene != scene) { _scene = scene; _paths.Clear(); _nextDiscovery = 0; }
        long expected = image + cardRva;
        if (now >= _nextDiscovery)
        {
            // The short interval applies while no container is known, so an opening view is picked
            // up sooner.
            _nextDiscovery = now + (_paths.Count == 0 ? 100 : 500);
            _paths.Clear();
            var origin = new Stack<long[]>(); origin.Push(new[] { scene });
            var visited = new HashSet<long>();
            // Depth-first walk capped at 16000 visited nodes and paths of 25 nodes.
            while (origin.Count > 0 && visited.Count < 16000)
            {
                var path = origin.Pop(); long current = path[^1];
                if (path.Length > 24 || !visited.Add(current)) continue;
                var b = At(current); if (b == null || !Forward(b)) continue;
                var kids = Children(current, b); if (kids == null) continue;
                // A child counts only if its parent field points back. Card children mark this
                // node as a container and are not descended.
                bool card = false; foreach (long child in kids) { var c = At(child); if (c == null || BitConverter.ToInt64(c, ParentOffset) != current) continue; if (BitConverter.ToInt64(c, 0) == expected) card = true; else origin.Push(path.Concat(new[] { child }).ToArray()); }
                if (card) _paths.Add(path);
            }
            // Entries left on the stack mean the visit cap stopped the walk, so partial results
            // are discarded.
            LastVisited = visited.Count; if (origin.Count > 0) { _paths.Clear(); Status = "current UI traversal limit reached"; return Array.Empty<CurrentLootCard>(); }
        }

        var result = new List<CurrentLootCard>();
        foreach (var path in _paths)
        {
            bool alive = true;
            // Every node on a stored path must still be valid, point to its parent, and appear in
            // that parent's child list. The parent's block was cached one step earlier, so the !
            // holds.
            for (int i = 0; i < path.Length; i++) { var b = At(path[i]); if (b == null || !Forward(b) || (i > 0 && BitConverter.ToInt64(b, ParentOffset) != path[i - 1])) { alive = false; break; } if (i > 0 && !(Children(path[i - 1], At(path[i - 1])!) ?? Array.Empty<long>()).Contains(path[i])) { alive = false; break; } }
            if (!alive) continue;
            long viewport = path[^1];
            foreach (long child in Children(viewport, At(viewport)!) ?? Array.Empty<long>())
            {
                // The value at 0x88 must be at least 0x300, past the 0x2f0 and 0x2f8 fields read
                // next.
                var card = At(child); if (card == null || !Forward(card) || BitConverter.ToInt64(card, 0) != expected || BitConverter.ToInt64(card, ParentOffset) != viewport || BitConverter.ToInt64(card, 0x88) < 0x300) continue;
                long context = ReadPtr(child + ContextOffset), item = ReadPtr(child + ItemOffset), source = Pointer(context) ? ReadPtr(context + 0x300) : 0;
                // Fresh 8-byte reads must agree with the cached header and with the first reads of
                // context and item. A node rewritten meanwhile is dropped.
                if (!Pointer(item) || !Pointer(source) || ReadPtr(child) != expected || ReadPtr(child + 8) != child || ReadPtr(child + ParentOffset) != viewport || ReadPtr(child + ContextOffset) != context || ReadPtr(child + ItemOffset) != item) continue;
                result.Add(new(child, item, source));
            }
        }
        Status = $"current UI tree: {result.Count} attached item nodes, {_paths.Count} containers";
        return result;
    }
    /// <summary>
    /// Accepts only 0x10000 up to, but not including, 2^47. Null, low pages and larger values are
    /// refused.
    /// </summary>
    private static bool Pointer(long address) => address >= 0x10000 && address < 0x0000_8000_0000_0000;
}
