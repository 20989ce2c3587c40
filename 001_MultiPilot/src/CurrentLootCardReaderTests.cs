/*
 * Builds a fake little-endian address space in a dictionary, lays out a three-level node tree with
 * two leaf cards, and runs CurrentLootCardReader.Read against it. Each check changes one pointer
 * or field, asserts the reader's output, then restores the value so the next check starts from the
 * valid layout. Run returns 0 when every check passes, or prints the first failure and returns 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal static class CurrentLootCardReaderTests
{
    public static int Run()
    {
        try
        {
            var memory = new Dictionary<long, byte>();
            Action<long, byte[]> write = (a, d) => { for (var i = 0; i < d.Length; i++) memory[a + i] = d[i]; };
            Action<long, long> long64 = (a, v) => write(a, BitConverter.GetBytes(v));
            // Returns null only when the first address is unmapped; any later missing byte reads
            // as zero.
            Func<long, int, byte[]> read = (a, n) => memory.ContainsKey(a) ? Enumerable.Range(0, n).Select(i => memory.GetValueOrDefault(a + i)).ToArray() : null;
            Action<long, long> node = (at, value) => long64(at, value);
            // Each node is 864 zeroed bytes with its class pointer at 0, a self pointer at 8, its
            // parent at 184, and a begin/end pointer pair at 16 and 24 over a child array at 512.
            Action<long, long, long, long[]> tree = (at, vtable, parent, children) =>
            {
                write(at, new byte[864]);
                long64(at, vtable);
                long64(at + 8, at);
                long64(at + 136, 848);
                long64(at + 144, 0x30000);
                long64(at + 184, parent);
                long64(at + 360, 2048);
                long64(at + 16, at + 512);
                long64(at + 24, at + 512 + children.Length * 8L);
                for (var i = 0; i < children.Length; i++) long64(at + 512 + i * 8L, children[i]);
            };
            // Root chain: 0x20000 plus 0x310 leads to 0x30000, and 0x30000 plus 0x688 leads to the
            // root tree at 0x40000.
            node(0x20310, 0x30000);
            node(0x30688, 0x40000);
            tree(0x40000, 0x10002000, 0, new[] { 0x50000L });
            tree(0x50000, 0x10002000, 0x40000, new[] { 0x60000L, 0x61000L });
            tree(0x60000, 0x10001000, 0x50000, Array.Empty<long>());
            tree(0x61000, 0x10001000, 0x50000, Array.Empty<long>());
            // Each leaf points at +0x2F0 to a record whose +0x300 holds the owner, and at +0x2F8
            // to the item.
            node(0x602F0, 0x70000); node(0x602F8, 0x90000); node(0x70300, 0x80000);
            node(0x612F0, 0x71000); node(0x612F8, 0x91000); node(0x71300, 0x81000);
            var reader = new CurrentLootCardReader();

            IReadOnlyList<CurrentLootCard> Read(long time = 1) => reader.Read(read,
                0x10000000, 0x10000, 0x20000, 0x1000, time);

            // Expects one card per leaf, with owners 0x80000 and 0x81000 kept apart.
            var cards = Read(1);
            Assert(cards.Count == 2 && cards[0].Owner == 0x80000 && cards[1].Owner == 0x81000, "Separate player ownership was lost.");

            node(0x602F8, 0x92000);
            Assert(Read(2)[0].Item == 0x92000, "A cached container failed to read its current item.");
            node(0x600B8, 0);
            Assert(Read(3).Count == 1, "Detached cached item was accepted.");
            node(0x600B8, 0x50000);
            node(0x60000, 0x10003000);
            Assert(Read(4).Count == 1, "Recycled node with another class was accepted.");
            node(0x60000, 0x10001000);
            node(0x50168, 0);
            Assert(Read(5).Count == 0, "Hidden parent still authorized pickup.");
            node(0x50168, 0x800);
            // Setting the root's end pointer equal to its begin (0x40200) empties its child list,
            // so 0x50000 is no longer reachable.
            node(0x40018, 0x40200);
            Assert(Read(6).Count == 0, "Parent removed from the current tree remained authoritative.");
            node(0x40018, 0x40208);
            node(0x61008, 0);
            Assert(Read(7).Count == 1, "Invalid self identity was accepted.");
            node(0x61008, 0x61000);
            // With end 0x150000 and begin 0x50200 the span is 0xFFE00 bytes, far more than the two
            // real children.
            node(0x50018, 0x150000);
            Assert(Read(8).Count == 0, "Unbounded child vector was accepted.");
            node(0x50018, 0x50210);

            Func<long, int, byte[]> changingRead = (a, n) =>
            {
                var data = read(a, n);
                // Reading the first leaf's owner field rewrites that leaf's item to 0x93000, so
                // the item changes partway through the reader's pass.
                if (a == 0x70300) long64(0x602F8, 0x93000);
                return data;
            };
            var changing = reader.Read(changingRead, 0x10000000, 0x10000, 0x20000, 0x1000, 9);
            Assert(changing.All(c => c.Object != 0x60000), "Payload changed during a read but was still accepted.");
            node(0x30688, 0);
            Assert(Read(10).Count == 0, "Missing current UI root retained old pickup authority.");

            Console.WriteLine("Current loot-card tests passed: live tree, per-player identity, hidden/detached/recycled nodes, bounds and changing payloads.");
            return 0;
        }
        catch (Exception error) { Console.Error.WriteLine(error.Message); return 1; }
    }

    internal static void Assert(bool value, string message) { if (!value) throw new InvalidOperationException(message); }
}
