internal static class CurrentInventoryUiReaderTests
{
    public static int Run()
    {
        try
        {
            var blocks = new Dictionary<long, byte[]>();
            // V makes a zero-filled block at address a. Simulated reads succeed only inside a
            // single allocated block.
            void V(long a, int size) => blocks[a] = new byte[size];
            void W64(long a, int o, long v) => BitConverter.GetBytes(v).CopyTo(blocks[a], o);
            void W32(long a, int o, int v) => BitConverter.GetBytes(v).CopyTo(blocks[a], o);
            void Node(long a, int size, long vt)
            {
                // Node writes the header layout that CurrentLootCardReader checks: vtable at 0, a
                // self pointer at 8, the size at 136 (0x88), and flag 2048 (0x800) at 360 (0x168).
                V(a, size); W64(a, 0, vt); W64(a, 8, a); W64(a, 136, size); W32(a, 360, 2048);
            }

            // A read that crosses a block edge, or lies outside every block, returns null like
            // unmapped memory.
            byte[]? ReadMemory(long a, int n)
            {
                foreach (var pair in blocks)
                    if (a >= pair.Key && a + n <= pair.Key + pair.Value.Length)
                        return pair.Value.AsSpan((int)(a - pair.Key), n).ToArray();
                return null;
            }

            var reader = new CurrentInventoryUiReader();
            // With image base 0x1000_0000 and size 0x10_0000, every vtable written here lies
            // inside the image. 0x1000_0000 + 0x1230 gives the card vtable 0x1000_1230.
            InventoryUiGrid[] Read(InventoryUiOwner owner) => reader.Read(ReadMemory, 0x1000_0000, 0x10_0000, 0x20_0000, 0x1230, 10, new[] { owner }).ToArray();

            const long state = 0x20_0000, root = 0x21_0000, scene = 0x22_0000, grid = 0x23_0000, card = 0x24_0000, player = 0x25_0000, bag = 0x26_0000, item = 0x27_0000, backpack = 0x28_0000;
            // 784 (0x310) and 1672 (0x688) are ManagerOffset and SceneOffset. The scene's field at
            // 144 (0x90) must point back at root.
            V(state, 1024); V(root, 1792); W64(state, 784, root); W64(root, 1672, scene);
            Node(scene, 768, 0x1000_0020); W64(scene, 144, root);
            Node(grid, 1992, 0x1000_0040); W64(grid, 184, scene);
            Node(card, 1912, 0x1000_1230); W64(card, 184, grid);
            // Each child list is a begin/end pair at 16 and 24 that spans exactly one 8-byte
            // pointer.
            V(0x30_0000, 8); W64(0x30_0000, 0, grid); W64(scene, 16, 0x30_0000); W64(scene, 24, 0x30_0008);
            V(0x31_0000, 8); W64(0x31_0000, 0, card); W64(grid, 16, 0x31_0000); W64(grid, 24, 0x31_0008);
            V(player, 1024); W64(player, 768, backpack);
            W64(grid, 792, player); W64(grid, 1784, bag); W64(grid, 848, card);
            // 856/860 and 864/868 hold the same 2,3 pair. The mirror check below sets 864 to 9,
            // and the mismatch removes the grid.
            W32(grid, 856, 2); W32(grid, 860, 3); W32(grid, 864, 2); W32(grid, 868, 3); W32(grid, 992, 1);
            W64(card, 1248, item); W64(card, 1256, player); W64(card, 1856, bag); W32(card, 1576, 1);
            var inventory = new InventoryUiItem(item, "CurrencyIdentification", "Wisdom", 2, 3, 3, 4);
            var owner = new InventoryUiOwner(1, player, backpack, bag, new[] { inventory });
            var read = Read(owner);
            Assert(read.Length == 1 && read[0].Selected.Count == 1 && read[0].JoinedCards == 1, "exact attached card must join backpack owner and cell");
            // Only the low byte of the highlight counts, so 0x2D42_5501 selects and 0x2D42_5500
            // does not.
            W32(card, 1576, 0x2D42_5501);
            Assert(Read(owner).Single().Selected.Count == 1, "one-byte highlight must ignore live Lesser Jeweller padding bytes");
            W32(card, 1576, 0x2D42_5500);
            Assert(Read(owner).Single().Selected.Count == 0, "nonzero padding must not activate an unselected card");

            // Stash focus retains the open root/stack only when cached focus still owns the root.
            W64(grid, 848, 0); W32(card, 1576, 0); W32(grid, 992, 0);
            read = Read(owner);
            Assert(read.Length == 1 && read[0].JoinedCards == 1 && read[0].Selected.Count == 0 && read[0].Owner == 0, "stash focus must retain open surface without selection authority");
            W32(grid, 992, 1);

            // A focused empty backpack cell is a legitimate player state.
            Assert(Read(owner).Single() is { BackpackFocused: true, Owner: 0, Selected.Count: 0 }, "empty backpack cell remains focused without an item child");

            // Wrong-player, wrong-inventory, detached, closed and inconsistent
            // cursor mirrors are rejected.
            W64(grid, 848, card); W32(card, 1576, 1); W64(card, 1856, bag + 8); Assert(Read(owner).Single().Selected.Count == 0, "wrong-inventory card rejected");
            W64(card, 1856, bag); W64(card, 1256, player + 8); Assert(Read(owner).Single().Selected.Count == 0, "wrong-player card rejected");
            W64(card, 1256, player); W32(grid, 864, 9); Assert(Read(owner).Length == 0, "inconsistent cursor mirrors rejected");
            W32(grid, 864, 2); W32(card, 1576, 0); Assert(Read(owner).Single().Selected.Count == 0, "cached item pointer without highlight rejected");
            W32(card, 1576, 1); W64(grid, 184, 0); Assert(Read(owner).Length == 0, "detached UI rejected");
            W64(grid, 184, scene); W32(scene, 360, 0); Assert(Read(owner).Length == 0, "closed UI rejected");
            W32(scene, 360, 2048);

            read = Read(owner);
            var binding = new CurrentInventoryCursorBinding();
            // A lock needs seeds with new revisions at two different positions. A new revision at
            // the same cell does not count.
            var seed = new CursorExactSeed(1, bag, 2, 3, 4, 100, 1);
            Assert(!binding.Snapshot(read, seed).Locked, "first exact seed must not lock");
            Assert(!binding.Snapshot(read, seed with { Revision = 2 }).Locked, "same position cannot satisfy second seed");
            var item3 = inventory with { X = 3, EndX = 4 };
            var second = read[0] with { X = 3, Selected = new[] { new InventoryUiSelection(card, item3) } };
            var moved = binding.Snapshot(new[] { second }, seed with { X = 3, Revision = 3 });
            Assert(moved.Locked && moved.BackpackFocused && moved.OwnershipJoined, "two positions lock the attached cursor");
            // Once locked, seedless snapshots keep the lock and report the grid address as owner
            // even with nothing selected.
            var navigated = binding.Snapshot(new[] { second with { Owner = 0, Selected = Array.Empty<InventoryUiSelection>() } });
            Assert(navigated.Locked && navigated.BackpackFocused && navigated.Owner == grid, "empty-cell navigation retains verified backpack focus");
            var backgrounded = binding.Snapshot(new[] { second with { Owner = 0, Selected = Array.Empty<InventoryUiSelection>(), BackpackFocused = false } });
            Assert(backgrounded.Locked && backgrounded.StructuralValid && !backgrounded.BackpackFocused, "off-backpack cursor acknowledges safely without granting deposit focus");
            Assert(!binding.Snapshot(Array.Empty<InventoryUiGrid>()).Locked, "missing UI invalidates cursor lock");
            Assert(!binding.Snapshot(new[] { second }, seed with { Player = 2, Revision = 4 }).Locked, "player change cannot reuse lock");

            // A measured exchange or tooltip occlusion may only be bridged
            // while the same UI object and verified cursor identity persist.
            // Closing, absence beyond the short window, and any address change
            // require fresh discovery.
            var gapped = new CurrentInventoryCursorBinding();
            // Samples at 20, 40 and 100 fit the short window. The absence recorded at 1000 does
            // not, so 1001 must calibrate again.
            gapped.Snapshot(read, seed, at: 0);
            Assert(gapped.Snapshot(new[] { second }, seed with { X = 3, Revision = 2 }, at: 20).Locked, "gap-test setup must calibrate two positions");
            var bridged = gapped.Snapshot(Array.Empty<InventoryUiGrid>(), at: 40);
            Assert(!bridged.Locked && !bridged.StructuralValid && !bridged.BackpackFocused && !bridged.OwnershipJoined, "a missing UI sample must never grant input authority");
            Assert(gapped.Snapshot(new[] { second with { X = 4, Selected = Array.Empty<InventoryUiSelection>(), Owner = 0 } }, at: 100).Locked, "a short UI gap may resume only the same verified backpack/cursor binding at its actual new cell");
            gapped.Snapshot(Array.Empty<InventoryUiGrid>(), at: 1000);
            Assert(!gapped.Snapshot(new[] { second }, at: 1001).Locked, "a prolonged gap requires calibration again");
            var replaced = new CurrentInventoryCursorBinding();
            replaced.Snapshot(read, seed, at: 0);
            replaced.Snapshot(new[] { second }, seed with { X = 3, Revision = 2 }, at: 20);
            // The address 0x23_1000 is a different object from grid, so it gets no calibration
            // even inside the window.
            Assert(!replaced.Snapshot(new[] { second with { Address = 0x23_1000 } }, at: 50).Locked, "a different UI object cannot inherit calibration through a gap");

            // Two exact focused cards, with opposite-order discovery, calibrate
            // independently. There is no shared active-owner collection.
            var cursors = new[] { new CurrentInventoryCursorBinding(), new CurrentInventoryCursorBinding() };
            // ownerB is a second grid with its own address, card, player 2 and inventory, sharing
            // the same item.
            var left = read[0]; var ownerB = left with { Address = 0x23_1000, Owner = 0x24_1000, Binding = left.Binding with { Player = 2, Inventory = 0x26_1000 }, Selected = new[] { new InventoryUiSelection(0x24_1000, inventory) } };
            var seedB = seed with { Player = 2, Inventory = 0x26_1000 };
            cursors[0].Snapshot(new[] { left, ownerB }, seed, at: 0);
            cursors[1].Snapshot(new[] { left, ownerB }, seedB, at: 0);
            var leftMovedNode = left with { X = 3, Selected = new[] { new InventoryUiSelection(card, item3) } };
            Assert(cursors[0].Snapshot(new[] { leftMovedNode, ownerB }, seed with { X = 3, Revision = 2 }, at: 20).Locked, "P1 locks independently");
            Assert(!cursors[1].Snapshot(new[] { leftMovedNode, ownerB }, at: 20).Locked, "P1 movement cannot calibrate P2");
            var ownerMoved = ownerB with { X = 3, Selected = new[] { new InventoryUiSelection(0x24_1000, item3) } };
            Assert(cursors[1].Snapshot(new[] { leftMovedNode, ownerMoved }, seedB with { X = 3, Revision = 3 }, at: 40).Locked, "P2 locks independently");
            Assert(cursors[0].Snapshot(new[] { leftMovedNode, ownerMoved }, at: 40).Locked, "P2 calibration preserves P1");
            // Each binding follows only its own grid. Removing the left grid unlocks P1 and leaves
            // P2 locked.
            Assert(!cursors[0].Snapshot(new[] { ownerMoved }, at: 100).Locked && cursors[1].Snapshot(new[] { ownerMoved }, at: 100).Locked, "closing P1 cannot invalidate P2");
            Console.Error.WriteLine("Current inventory UI tests passed: owner/item joins, highlight, open surface, stale/closed UI, mirrors and two-position cursor binding.");
            return 0;
        }
        catch (Exception exception) { Console.Error.WriteLine(exception); return 1; }
    }
    /// <summary>
    /// Throwing stops the run at the first failed check, and Run then returns 1.
    /// </summary>
    internal static void Assert(bool ok, string why) { if (!ok) throw new InvalidOperationException(why); }
}
