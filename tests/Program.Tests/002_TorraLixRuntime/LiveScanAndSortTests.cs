using TorraLix.Offsets.Example;
using TorraLix.Offsets.Reading;
using TorraLix.Offsets.Scanning;
using TorraLix.Offsets.Validation;
using TorraLix.Runtime;
using O = TorraLix.Offsets.Reading.GameHelperInventoryOffsets;

namespace Program.Tests.Runtime;

/// <summary>
/// The live stash scan and the live sort session against the stand-in game running the 005
/// example's image. The hidden strings come from the placeholder table (stubs/hidden-strings).
/// </summary>
public class LiveScanAndSortTests
{
    [Fact]
    public void ScanStopsAtItsAnchorLookupWithThePlaceholderStrings()
    {
        using var game = new StandInGame(new DemoImage().Records.AsImageRecords());

        var result = LiveStashScanner.Scan(game.Process, new LiveStashScanOptions("orb", ""));

        Assert.Equal((false, "aN", null, game.ProcessId), (result.Success, result.Error, result.Scan, result.ProcessId));
        Assert.Equal(AnchorScanRunner.Run(game.Process).Summary, result.AnchorSummary);
        Assert.Equal(("an", "LA", "La", false), (result.TabSummary, result.CanarySummary, result.PathHealthSummary, result.OffsetCanariesHealthy));
    }

    [Fact]
    public void TabReportChoiceAndTheInventoryReadGate()
    {
        static StashTabReadReport Report(int visible, params string[] names)
            => new(0, names.Select((name, i) => new StashTabEntry(i * 8, name, 0)).ToArray(), visible, "");
        var named = Report(0, "Maps", "Gems", "Currency", "4", "5");
        var numeric = Report(-1, "1", "2", "3", "4", "5", "6");

        // 5 tabs, 3 named and a visible index score 585; 6 numeric tabs score 600.
        Assert.Same(numeric, LiveStashScanner.SelectBestTabReport(named, numeric));
        Assert.Same(named, LiveStashScanner.SelectBestTabReport(named, Report(0, "A", "B", "C", "4", "5")));
        Assert.Same(named, LiveStashScanner.SelectBestTabReport(named, Report(-1)));
        Assert.Same(numeric, LiveStashScanner.SelectBestTabReport(null, numeric));
        Assert.Equal([true, true, true, false],
            new[] { null, Report(-1), numeric, named }.Select(LiveStashScanner.ShouldReadSecondaryTabReport));

        var held = new OffsetCanaryReport([new("anchor", true, "")], "1/1");
        var broken = new OffsetCanaryReport([new("anchor", true, ""), new("chain", false, "")], "1/2");
        Assert.Equal([true, true, true, false],
            new[] { null, new OffsetCanaryReport([], ""), broken, held }.Select(LiveStashScanner.ShouldBlockInventoryRead));
        Assert.Equal(("LN1/2", "Ln"), (LiveStashScanner.InventoryCanaryBlockSummary(broken), LiveStashScanner.InventoryCanaryBlockSummary(null)));
    }

    [Fact]
    public void LiveSortNeedsAllFourConditions()
    {
        for (var bits = 0; bits < 16; bits++)
        {
            Assert.Equal(bits == 15, LiveSortSafety.CanExecuteLiveSort((bits & 1) != 0, (bits & 2) != 0, (bits & 4) != 0, (bits & 8) != 0));
        }
    }

    [Fact]
    public void OpenedSessionPlansAndRereadsTheBackpackUntilDisposed()
    {
        using var game = new StandInGame(new DemoImage().Records.AsImageRecords());

        var session = LiveInventorySortScanner.Open(game.Process);

        Assert.True(session.Ok, session.Error);
        Assert.Equal([("Exalted Orb", 12, ItemRarity.Normal), ("", 1, ItemRarity.Magic)],
            session.Plan!.Items.Select(i => (i.DisplayName, i.StackSize, i.Rarity)));
        Assert.Equal([("Metadata/Items/Currency/CurrencyAddModToRare", 0, 0, 1, 1, null, null), ("Metadata/Items/Rings/Ring1", 3, 1, 1, 1, null, null)],
            session.RereadBackpack()!.Select(i => (i.MetadataPath, i.StartX, i.StartY, i.Width, i.Height, i.StackSize, (ItemRarity?)i.Rarity)));
        Assert.Equal((true, true, true, true, true),
            (session.OffsetCanariesScanned, session.OffsetCanariesHealthy, session.MetadataPathsScanned, session.MetadataPathsHealthy, session.OffsetSelfTestHealthy));
        Assert.Equal(("an", "offset canaries: 7/7 valid", "LB4Lb0"), (session.Error, session.CanarySummary, session.PathHealthSummary));
        Assert.Equal("offset self-test: areaInstance+0x5D0 -> serverData+0x48 -> playerServerData+0x320 (expected offsets); headers moved 0/8, item entries moved 0/4",
            session.SelfTestSummary);
        Assert.True(LiveSortSafety.CanExecuteLiveSort(true, session.OffsetCanariesHealthy, session.MetadataPathsHealthy, true));

        session.Dispose();
        Assert.Throws<ObjectDisposedException>(() => session.RereadBackpack());
    }

    [Fact]
    public void BrokenChainBlocksTheExportAndTheSession()
    {
        var image = new DemoImage();
        image.WriteInt64(image.IngameState + O.InGameStateAreaInstanceOffset, 0);
        using var game = new StandInGame(image.Records.AsImageRecords());
        var folder = StashExportTests.NewFolder();

        var export = StashExport.Export(game.Process, folder);
        using var session = LiveInventorySortScanner.Open(game.Process);

        Assert.False(export.Success);
        Assert.Matches("^LNoffset canaries: 2/7 valid; failed: .+ Update offsets before exporting\\.$", export.Error);
        Assert.False(Directory.Exists(folder));
        Assert.Equal((false, export.Error.Replace(" Update offsets before exporting.", "")), (session.Ok, session.Error));
        Assert.Equal((true, false, null, 0), (session.OffsetCanariesScanned, session.OffsetCanariesHealthy, session.Plan, session.RereadBackpack()!.Count));
        Assert.Equal(("La", "LC", true, true), (session.PathHealthSummary, session.SelfTestSummary, session.MetadataPathsHealthy, session.OffsetSelfTestHealthy));
        Assert.False(LiveSortSafety.CanExecuteLiveSort(true, session.OffsetCanariesHealthy, session.MetadataPathsHealthy, true));
    }
}
