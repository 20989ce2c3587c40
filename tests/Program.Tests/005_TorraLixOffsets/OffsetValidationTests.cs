using System.Buffers.Binary;
using System.Text;
using TorraLix.Offsets;
using TorraLix.Offsets.Reading;
using TorraLix.Offsets.Scanning;
using TorraLix.Offsets.Validation;
using static Program.Tests.Offsets.InventoryRulesTests;

namespace Program.Tests.Offsets;

public class OffsetValidationTests
{
    [Fact]
    public void HealthCountsFixedAndMovedLayoutsAndUnreadablePaths()
    {
        var fixedLayout = new ServerInventoryHeaderLayout(0x150, 0x154, 0x170, 0x1E8);
        ServerInventoryEntry[] inventories =
        [
            Inventory(1, 12, 5, 0, -1, Item(0x100_0000_0000, 0, 0) with { Layout = new(0, 8, 12, 16, 20) }) with { HeaderLayout = fixedLayout },
            Inventory(40, 12, 12, 1, -1, Item(0x100_0000_0008, 0, 0, "") with { Layout = new(16, 0, 4, 8, 12) }, Item(0x100_0000_0010, 1, 0)),
        ];
        var report = new ServerInventoryReadReport((nint)0x100_0000_0000, 8, 16, default, default, inventories, [], "",
            new ServerInventoryChainLayout(0x98, 0x5D0, true, 0x48, 0x328), null, null);

        var health = ServerInventoryOffsetHealth.Analyze(report);

        Assert.Equal((1, 1), (health.FixedHeaderLayoutCount, health.MovedHeaderLayoutCount));
        Assert.Equal((1, 2), (health.FixedItemLayoutCount, health.MovedItemLayoutCount));
        Assert.Equal((2, 1, false), (health.ReadableMetadataPathCount, health.UnreadableMetadataPathCount, health.MetadataPathsHealthy));
        Assert.False(health.ChainUsesExpectedOffsets);
        Assert.Contains("playerServerData+0x328", health.ChainSummary);

        var snapshot = ServerInventoryOffsetHealthSnapshot.From(report, health, ["Maps"], 0);
        Assert.Equal((3, false, false, "not scanned"), (snapshot.ItemCount, snapshot.OffsetCanariesScanned, snapshot.OffsetCanariesHealthy, snapshot.OffsetCanarySummary));
        Assert.Equal(0x100_0000_0000, snapshot.AreaInstance);
        Assert.Equal(["inv#40"], snapshot.EffectiveScanTargets.Select(t => t.Name));
    }

    [Fact]
    public void GateTrustsOnlyAScannedReportWhoseCanariesAllHeld()
    {
        Assert.False(OffsetCanaryGate.CanTrustInventoryOffsets(new OffsetCanaryReport([], "")));
        Assert.False(OffsetCanaryGate.CanTrustInventoryOffsets(new OffsetCanaryReport([new("a", true, ""), new("b", false, "")], "")));
        Assert.True(OffsetCanaryGate.CanTrustInventoryOffsets(new OffsetCanaryReport([new("a", true, "")], "")));
    }

    [Fact]
    public void PricesComeFromTheEmbeddedSnapshotUnderTheNameTablesNames()
    {
        var prices = PriceCatalog.Default;
        var divine = ItemNameCatalog.Default.Resolve("Metadata/Items/Currency/CurrencyModValues");

        Assert.Equal("Divine Orb", divine);
        Assert.Equal(("Standard", 150d), (prices.League, prices.DivinePrice));
        Assert.Equal("1div", prices.Value(divine)?.Display);
        Assert.Equal("12ex", prices.Value("exalted orb", 12)?.Display);
        Assert.Null(prices.Value("Orb of Alchemy"));
        Assert.Equal(0.2, prices.Value("Orb of Alchemy", 4)!.Value.Exalted, 6);
        Assert.Null(prices.Value("Unknown Thing"));
        Assert.Equal("", ItemNameCatalog.Default.Resolve("Metadata/Items/Rings/Ring1"));
    }

    [Fact]
    public void EmbeddedPinVerifiesThisBuildAndRefusesAChangedBlob()
    {
        var result = IntegrityCheck.VerifyEmbedded();
        Assert.Equal(IntegrityCheck.IntegrityStatus.Ok, result.Status);
        Assert.True(result.Allowed);

        var pin = IntegrityCheck.TryReadPinResource(typeof(IntegrityCheck).Assembly)!;
        var blob = OffsetCatalogSeal.ReadEmbeddedBlob();
        blob[^2] ^= 1;
        var changed = IntegrityCheck.Verify(pin, IntegrityCheck.ComputeSha256Hex(blob), null);
        Assert.Equal(IntegrityCheck.IntegrityStatus.OffsetsMismatch, changed.Status);
        Assert.False(changed.Allowed);
    }

    [Fact]
    public void PinStatusesFailClosed()
    {
        var offsets = IntegrityCheck.ComputeSha256Hex("a"u8);
        Assert.Null(IntegrityCheck.TryReadPinResource(typeof(OffsetValidationTests).Assembly));
        Assert.Equal(IntegrityCheck.IntegrityStatus.NotEnforced, IntegrityCheck.Verify(null, offsets, null).Status);
        Assert.Equal(IntegrityCheck.IntegrityStatus.OffsetsMismatch, IntegrityCheck.Verify(new(offsets.ToUpperInvariant(), ""), offsets, null).Status);
        Assert.Equal(IntegrityCheck.IntegrityStatus.NativeMissing, IntegrityCheck.Verify(new(offsets, offsets), offsets, null).Status);
        Assert.Equal(IntegrityCheck.IntegrityStatus.NativeMismatch, IntegrityCheck.Verify(new(offsets, offsets), offsets, "00").Status);
        Assert.Equal(IntegrityCheck.IntegrityStatus.Ok, IntegrityCheck.Verify(new(offsets, offsets), offsets, offsets).Status);
    }

    [Fact]
    public void CatalogueHoldsTheAnchorsItsCallersLookUp()
    {
        var anchors = OffsetCatalog.Active.Anchors.ToDictionary(a => a.Name, a => a.ToPattern());

        Assert.Contains("GameState", anchors.Keys);
        var inventory = anchors[OffsetCanaryScanner.InventoryAnchorName];
        Assert.Equal([(byte?)0x48, 0x8B, 0x05, null], inventory.Bytes.Take(4));
        Assert.Empty(OffsetCatalog.Parse("{"u8.ToArray()).Anchors);
    }

    [Fact]
    public void VtableIsFoundThroughTheTypeInformationOfItsName()
    {
        const long moduleBase = 0x1000_0000;
        var image = new byte[0x400];
        Encoding.ASCII.GetBytes(".?AVStack@@\0").CopyTo(image, 0x110);
        BinaryPrimitives.WriteInt32LittleEndian(image.AsSpan(0x200), 1);
        BinaryPrimitives.WriteInt32LittleEndian(image.AsSpan(0x20C), 0x100);
        BinaryPrimitives.WriteInt32LittleEndian(image.AsSpan(0x214), 0x200);
        BinaryPrimitives.WriteInt64LittleEndian(image.AsSpan(0x2F8), moduleBase + 0x200);

        Assert.True(ComponentVtableResolver.TryFindVtable(image, (nint)moduleBase, "Stack", out var vtable));
        Assert.Equal(moduleBase + 0x300, vtable);
        Assert.False(ComponentVtableResolver.TryFindVtable(image, (nint)moduleBase, "Mods", out _));
    }
}
