using TorraLix.Offsets.Reading;
using TorraLix.Offsets.Scanning;
using static Program.Tests.Offsets.InventoryRulesTests;

namespace Program.Tests.Offsets;

public class StashTargetSelectionTests
{
    private static ServerInventoryReadReport Report(IReadOnlyList<ServerInventoryEntry> inventories, IReadOnlyList<VisibleStashInventory>? visible = null, int? activeId = null)
        => new(0, 0, 0, default, default, inventories, visible ?? [], "", new ServerInventoryChainLayout(0, 0, false, 0, 0), activeId, null);

    [Fact]
    public void SelectedTabPairsWithTheLatestStashInventoryAndWinsTheSelection()
    {
        ServerInventoryEntry[] inventories = [Inventory(1, 12, 5, 0), Inventory(41, 12, 12, 5), Inventory(40, 12, 12, 9), Inventory(42, 12, 12, -1)];
        StashTabEntry[] tabs = [new(0, "Currency", 0), new(0, "Maps", 0)];

        var visible = ServerInventoryReader.CorrelateSelectedVisibleTab(inventories, tabs, 1);
        var targets = StashScanTargetSelector.Select(Report(inventories, visible, activeId: 41));

        var target = Assert.Single(targets);
        Assert.Equal((1, "Maps", 40), (target.Index, target.Name, target.InventoryId));
        Assert.Empty(ServerInventoryReader.CorrelateSelectedVisibleTab(inventories, tabs, 2));
    }

    [Fact]
    public void ActiveInventoryComesBeforeRecentTabsWhenItHasAStashShape()
    {
        ServerInventoryEntry[] inventories = [Inventory(40, 12, 12, 3), Inventory(41, 12, 12, 4), Inventory(1, 12, 5, 0)];

        Assert.Equal([(0, "inv#40", 3)], StashScanTargetSelector.Select(Report(inventories, activeId: 40))
            .Select(t => (t.Index, t.Name, t.InventoryVectorIndex ?? -1)));
        // An active inventory without a slot per cell falls through to the recent tabs.
        Assert.Equal([41, 40], StashScanTargetSelector.Select(Report([.. inventories, Inventory(50, 12, 5, 1, slots: 10)], activeId: 50))
            .Select(t => t.InventoryId ?? 0));
    }

    [Fact]
    public void RecentTabsKeepTheLast16SlotsHighestFirstWithSpecialNames()
    {
        ServerInventoryEntry[] inventories =
        [
            Inventory(40, 12, 12, 20),
            Inventory(41, 12, 12, 40),
            Inventory(42, 53, 4, 30),
            Inventory(43, 6, 6, 25, -1, Item(0x100_0000_0000, 0, 0, "Metadata/Items/MapFragments/Piece")),
        ];

        var withLabels = StashScanTargetSelector.Select(Report(inventories), ["/distilledemotion"]);
        Assert.Equal(["inv#41", "/distilledemotion", "Fragment/Beast"], withLabels.Select(t => t.Name));
        Assert.Equal([0, 1, 2], withLabels.Select(t => t.Index));
        Assert.Equal("inv#42", StashScanTargetSelector.Select(Report(inventories))[1].Name);
    }

    [Fact]
    public void ScanPipelineSearchesTheTargetTabForTheKeyword()
    {
        ServerInventoryEntry[] inventories =
        [
            Inventory(40, 12, 12, 1, -1, Item(0x100_0000_0000, 0, 0), Item(0x100_0000_0008, 1, 0, "Metadata/Items/Rings/Ring1")),
            Inventory(41, 12, 12, 2, -1, Item(0x100_0000_0010, 0, 0, "Metadata/Items/Rings/Ring2")),
        ];

        var result = StashScanPipeline.Build(Report(inventories), [], -1, "ring", "inv#40");

        Assert.Equal(["inv#40"], result.Targets.Select(t => t.Name));
        Assert.Equal(["Metadata/Items/Rings/Ring1"], result.Matches.Select(m => m.Item.MetadataPath));
        Assert.Equal(2, StashScanPipeline.Build(Report(inventories), [], -1, "RING", "").Matches.Count);
    }
}
