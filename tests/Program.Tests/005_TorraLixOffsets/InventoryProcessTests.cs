using TorraLix.Memory.Reading;
using TorraLix.Offsets.Example;
using TorraLix.Offsets.Reading;
using TorraLix.Offsets.Scanning;
using TorraLix.Offsets.Validation;
using O = TorraLix.Offsets.Reading.GameHelperInventoryOffsets;

namespace Program.Tests.Offsets;

/// <summary>The readers against the stand-in game running the example's image of eight inventories.</summary>
public class InventoryProcessTests
{
    private static StandInGame Start(DemoImage image) => new(image.Records.AsImageRecords());

    private static nint IngameState(StandInGame game)
        => AnchorScanRunner.Run(game.Process).Anchors.Single(a => a.Name == OffsetCanaryScanner.InventoryAnchorName).ResolvedPointer;

    [Fact]
    public void InventoriesAreReadThroughTheAnchoredChain()
    {
        var image = new DemoImage();
        using var game = Start(image);
        var scan = AnchorScanRunner.Run(game.Process);
        Assert.All(scan.Anchors, anchor => Assert.NotEqual(0, anchor.ResolvedPointer));
        var ingameState = scan.Anchors.Single(a => a.Name == OffsetCanaryScanner.InventoryAnchorName).ResolvedPointer;
        Assert.Equal(image.IngameState, ingameState);

        using var reader = ProcessMemoryReader.Attach(game.Process);
        var report = ServerInventoryReader.TryRead(reader, ingameState)!;

        Assert.Equal(image.PlayerData, report.PlayerData);
        Assert.Equal(new ServerInventoryChainLayout(O.InGameStateAreaInstanceOffset, O.AreaInstancePlayerInfoOffset, false,
            O.ServerDataPlayerServerDataVectorOffset, O.PlayerDataInventoriesVectorOffset), report.ChainLayout);
        Assert.Equal("Server inventories: 8 total via areaInstance+0x5D0 -> serverData+0x48 -> playerServerData+0x320", report.Summary);
        Assert.Equal([1, 2, 3, 4, 5, 6, 7, 40], report.Inventories.Select(i => i.InventoryId));
        var stash = report.Inventories[^1];
        Assert.Equal((12, 12, 144, 2, 7), (stash.Width, stash.Height, stash.ItemPointerSlots, stash.OccupiedSlots, stash.VectorIndex));
        Assert.Equal(report.InventoryArray.First + 7 * O.InventoryArrayStructSize, stash.ArrayEntryAddress);
        Assert.Equal(
            [("Metadata/Items/Currency/CurrencyModValues", "Divine Orb", 0, 0, 1, 1), ("Metadata/Items/Armours/BodyArmours/BodyStr1", "", 8, 0, 2, 3)],
            stash.Items.Select(i => (i.MetadataPath, i.DisplayName, i.StartX, i.StartY, i.Width, i.Height)));
        Assert.Null(ServerInventoryReader.TryRead(reader, ingameState + 8));
    }

    [Fact]
    public void OneInventoryIsReReadByItsId()
    {
        using var game = Start(new DemoImage());
        var ingameState = IngameState(game);
        using var reader = ProcessMemoryReader.Attach(game.Process);

        var backpack = ServerInventoryReader.TryReadInventoryById(reader, ingameState, 1)!;

        Assert.Equal((12, 5, 0), (backpack.Width, backpack.Height, backpack.VectorIndex));
        Assert.Equal(["Exalted Orb", ""], backpack.Items.Select(i => i.DisplayName));
        Assert.Null(ServerInventoryReader.TryReadInventoryById(reader, ingameState, 99));
    }

    [Fact]
    public void StackAndRarityComeFromTheComponentWithTheVtable()
    {
        var image = new DemoImage();
        var ring = image.Entities[1];
        var ringMods = image.ReadInt64(image.ReadInt64(ring + O.EntityComponentListOffset) + 8);
        image.WriteInt32(ringMods + O.ModsComponentRarityOffset, 4);
        using var game = Start(image);
        using var reader = ProcessMemoryReader.Attach(game.Process);
        var stackVtable = ComponentVtableResolver.ResolveOrFallback(reader, game.Process, O.StackComponentTypeName, O.StackComponentVtableRva).Address;
        var modsVtable = game.Process.BaseAddress + O.ModsComponentVtableRva;

        Assert.Equal(game.Process.BaseAddress + O.StackComponentVtableRva, stackVtable);
        Assert.Equal(12, ServerInventoryReader.ReadStackSize(reader, (nint)image.Entities[0], stackVtable));
        Assert.Equal(ItemRarity.Rare, ServerInventoryReader.ReadRarity(reader, (nint)image.Entities[3], modsVtable));
        Assert.Null(ServerInventoryReader.ReadRarity(reader, (nint)ring, modsVtable));
        Assert.Equal(new ComponentFieldProbe(true, false), ServerInventoryReader.SampleRarityField(reader, (nint)ring, modsVtable));
        Assert.Equal(new ComponentFieldProbe(true, true), ServerInventoryReader.SampleStackField(reader, (nint)ring, stackVtable));
        Assert.Null(ServerInventoryReader.ReadStackSize(reader, (nint)image.Entities[0], stackVtable + 8));
        Assert.Equal(new ComponentFieldProbe(false, false), ServerInventoryReader.SampleStackField(reader, (nint)image.Entities[0], stackVtable + 8));
    }

    [Fact]
    public void CanariesHoldOnTheFixedOffsetsAndFailWhenOneMoved()
    {
        var image = new DemoImage();
        using var game = Start(image);
        using var reader = ProcessMemoryReader.Attach(game.Process);
        var module = OffsetCanaryScanner.FindGameModule(game.ProcessId)!;

        var canaries = OffsetCanaryScanner.Scan(reader, module);
        var health = ServerInventoryOffsetHealth.Analyze(ServerInventoryReader.TryRead(reader, (nint)image.IngameState)!);

        Assert.True(OffsetCanaryGate.CanTrustInventoryOffsets(canaries), canaries.Summary);
        Assert.Equal(7, canaries.Results.Count);
        Assert.Equal((true, 8, 0, 4, 0, true), (health.ChainUsesExpectedOffsets, health.FixedHeaderLayoutCount, health.MovedHeaderLayoutCount,
            health.FixedItemLayoutCount, health.UnreadableMetadataPathCount, health.MetadataPathsHealthy));

        // The inventory vector moves 8 bytes: the reader still finds it, but the canary no longer holds.
        var vector = image.PlayerData + O.PlayerDataInventoriesVectorOffset;
        var (first, last, end) = (image.ReadInt64(vector), image.ReadInt64(vector + 8), image.ReadInt64(vector + 16));
        image.WriteInt64(vector, 0);
        image.WriteInt64(vector + 8, first);
        image.WriteInt64(vector + 16, last);
        image.WriteInt64(vector + 24, end);
        game.Apply(image.Records.AsImageRecords());

        var moved = OffsetCanaryScanner.Scan(reader, module);
        var report = ServerInventoryReader.TryRead(reader, (nint)image.IngameState)!;

        Assert.False(OffsetCanaryGate.CanTrustInventoryOffsets(moved));
        Assert.Contains(moved.Results, r => r.Name == nameof(O.PlayerDataInventoriesVectorOffset) && !r.Valid);
        Assert.Equal(O.PlayerDataInventoriesVectorOffset + 8, report.ChainLayout.PlayerDataInventoriesVectorOffset);
        Assert.False(ServerInventoryOffsetHealth.Analyze(report).ChainUsesExpectedOffsets);
        Assert.Null(OffsetCanaryScanner.FindGameModule(-1));
    }

    [Fact]
    public void ExamplePrintsTheChainTheInventoriesAndTheStashTarget()
    {
        using var game = Start(new DemoImage());
        var output = new StringWriter();

        Assert.Equal(0, OffsetsExample.Run(game.ProcessId, output));

        var text = output.ToString();
        Assert.Contains("inventory 1: 12x5, slot 0, 2 items", text);
        Assert.Contains("(0,0) 1x1 Metadata/Items/Currency/CurrencyAddModToRare \"Exalted Orb\" stack 12 rarity Normal", text);
        Assert.Contains("(8,0) 2x3 Metadata/Items/Armours/BodyArmours/BodyStr1 \"\" stack 1 rarity Rare", text);
        Assert.Contains("stash target 0: inv#40 (inventory 40, slot 7), 2 items", text);
    }
}

public class StashStateProcessTests
{
    [Fact]
    public void TabLabelsAndTheActiveInventoryAreReadFromTheStashState()
    {
        const long root = 0x100_0000_0000;
        var heap = new byte[0x400];
        void Put(int offset, long value) => BitConverter.GetBytes(value).CopyTo(heap, offset);
        Put(0x40, root + 0x100);
        Put(0x48, root + 0x110);
        Put(0x50, root + 0x110);
        Put(0x80, root + 0x380);
        Put(0x100, root + 0x200);
        Put(0x108, root + 0x300);
        foreach (var (tab, label) in new[] { (0x200, "Maps"), (0x300, "Gems") })
        {
            System.Text.Encoding.Unicode.GetBytes(label).CopyTo(heap, tab + 0x20);
            Put(tab + 0x30, label.Length);
            Put(tab + 0x38, 7);
        }

        using var game = new StandInGame([new ImageRecord(root, heap)]);
        using var reader = ProcessMemoryReader.Attach(game.Process);

        var tabs = StashTabReader.TryReadFromIngameUi(reader, (nint)root)!;
        var active = StashActiveInventoryResolver.TryResolve(reader, (nint)root,
            [InventoryRulesTests.Inventory(40, 12, 12, 0) with { InventoryPointer = (nint)(root + 0x380) }, InventoryRulesTests.Inventory(41, 12, 12, 1)]);

        Assert.Equal([(0x20, "Maps", root + 0x200), (0x20, "Gems", root + 0x300)], tabs.Tabs.Select(t => (t.ScanOffset, t.Name, t.StructAddress)));
        Assert.Equal(-1, tabs.VisibleStashIndex);
        Assert.Equal((40, 0x80), (active!.InventoryId, active.StateOffset));
        Assert.Null(StashTabReader.TryReadVisibleLabelsNear(reader, (nint)(root + 0x200)));
    }
}
