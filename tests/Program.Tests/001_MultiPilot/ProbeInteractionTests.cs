using System.Text.Json;
using ProbeProgram = global::MultiPilot.MemoryProbe.Program;
using TorraLix.Offsets.Example;
using E = TorraLix.Offsets.Reading.AreaEntityOffsets;
using O = TorraLix.Offsets.Reading.GameHelperInventoryOffsets;

namespace Program.Tests.MultiPilot;

/// <summary>
/// The interaction snapshot, the fast ground item-card feed and the backpack card diagnostic against
/// the stand-in game: two players, two ground items, a stash and item cards (AreaImage.WithLoot).
/// </summary>
public class ProbeInteractionTests
{
    private static JsonElement Json(object? payload) => JsonDocument.Parse(ProbeProgram.Serialize(payload!)).RootElement;

    private static string[] Names(JsonElement list, string name = "Name") => list.EnumerateArray().Select(item => item.GetProperty(name).ToString()).ToArray();

    private static string[] Cards(JsonElement payload) => payload.GetProperty("objects").EnumerateArray().Select(card => $"P{card.GetProperty("Player")} {card.GetProperty("BaseId")}").ToArray();

    [Fact]
    public void InteractionListsTheLootAndStashNearP1ByDistanceAndRefusesAnUncertainP1()
    {
        var area = AreaImage.WithLoot(out var p1, out var p2);
        using var game = new StandInGame(area.Records.AsImageRecords());
        var pid = game.ProcessId.ToString();

        var snapshot = ProbeFeedTests.Run("--interaction", "--pid", pid).Single();
        Assert.Equal("100, 200", $"{snapshot.GetProperty("Player").GetProperty("X")}, {snapshot.GetProperty("Player").GetProperty("Y")}");
        var loot = snapshot.GetProperty("Loot");
        Assert.Equal(["Ring2 Rings 1.41 WorldItemComponent", "Orb of Alchemy Currency 5 WorldItemComponent", "Stash Stash 10 Interactable"],
            loot.EnumerateArray().Select(item => $"{item.GetProperty("Name")} {item.GetProperty("ItemClass")} {item.GetProperty("Distance")} {item.GetProperty("Source")}"));
        Assert.NotEqual(JsonValueKind.Null, snapshot.GetProperty("Canaries").ValueKind);
        // P1's interaction client names the ring as its world entity and its target.
        var ring = loot[0].GetProperty("Entity").GetString();
        Assert.Equal([$"40 {ring}", $"304 {ring}"], snapshot.GetProperty("FocusedLiveTarget").EnumerateArray().Select(field => $"{field.GetProperty("Offset")} {field.GetProperty("Pointer")}"));
        Assert.Equal([ring!], Names(snapshot.GetProperty("Graph").GetProperty("ShapeCandidates"), "ActionTarget"));

        var probe = new ProbeSession(ProbeOptions.Parse(["--pid", pid, "--radius", "4"]));
        Assert.Equal(["Ring2"], Names(Json(probe.CaptureInteraction()).GetProperty("Loot")));
        area.SetLocalPlayers(p1, p1);
        game.Apply(area.Records.AsImageRecords());
        var refused = Json(probe.CaptureInteraction());
        Assert.Equal("False P1 could not be resolved safely.", $"{refused.GetProperty("Ready")} {refused.GetProperty("Error")}");

        // Without P1's position the distances would be measured from the map origin.
        area.SetLocalPlayers(p1, p2);
        area.Floats(p1["Positioned"] + E.PositionedGridOffset, float.NaN, float.NaN);
        game.Apply(area.Records.AsImageRecords());
        Assert.Equal("P1 position could not be read.", Json(probe.CaptureInteraction()).GetProperty("Error").GetString());
    }

    [Fact]
    public void StreamPrintsEachNewSetOfGroundItemCardsTwiceThenThrottlesAndCoalescesFailures()
    {
        var area = AreaImage.WithLoot(out _, out _);
        using var game = new StandInGame(area.Records.AsImageRecords());
        var pid = game.ProcessId.ToString();

        var lines = ProbeFeedTests.Run("--stream", "--pid", pid, "--ticks", "2", "--interval-ms", "0");
        var cards = lines.Where(line => line.TryGetProperty("kind", out var kind) && kind.GetString() == "item-card-fast").ToArray();
        Assert.Equal(2, cards.Length);
        Assert.All(cards, card => Assert.Equal(["P1 Ring2", "P2 CurrencyUpgradeToRare"], Cards(card)));
        Assert.Equal(2, lines.Count(line => line.TryGetProperty("Action", out var action) && action.GetString() == "interaction" && line.GetProperty("Ready").GetBoolean()));

        // The first call finds the cards' slab with the full pass; later calls read that slab alone.
        var probe = new ProbeSession(ProbeOptions.Parse(["--pid", pid]));
        var first = Json(probe.CaptureFastItemCard());
        Assert.Equal(("cached-slab pass", 1), (first.GetProperty("mode").GetString(), first.GetProperty("allocatorSlabs64K").GetInt32()));
        var before = Environment.TickCount64;
        Assert.NotNull(probe.CaptureFastItemCard());
        var unchanged = probe.CaptureFastItemCard();
        if (Environment.TickCount64 - before < 250)
            Assert.Null(unchanged);

        // The ring's card closes: the new set is sent at once.
        var ringCard = first.GetProperty("objects").EnumerateArray().Single(card => card.GetProperty("BaseId").GetString() == "Ring2").GetProperty("Object").GetString()!;
        game.Apply([new ImageRecord(Convert.ToInt64(ringCard, 16), new byte[8])]);
        Assert.Equal(["P2 CurrencyUpgradeToRare"], Cards(Json(probe.CaptureFastItemCard())));

        // Once the area is gone the next check, a second after the last, says so; repeats stay quiet.
        game.Apply([new ImageRecord(area.Image.IngameState + O.InGameStateAreaInstanceOffset, new byte[8])]);
        var stop = Environment.TickCount64 + 3_000;
        var failure = default(JsonElement);
        while (failure.ValueKind != JsonValueKind.Object && Environment.TickCount64 < stop)
        {
            Thread.Sleep(20);
            if (probe.CaptureFastItemCard() is { } payload && Json(payload) is var line && line.TryGetProperty("error", out _))
                failure = line;
        }
        Assert.Equal("IngameState resolved, but AreaInstance was not readable.", failure.GetProperty("error").GetString());
        Assert.Null(probe.CaptureFastItemCard());
    }

    [Fact]
    public void InventoryCardDiagnosticMapsEveryBackpackCardToItsItemAndPlayer()
    {
        var area = AreaImage.WithLoot(out _, out _);
        using var game = new StandInGame(area.Records.AsImageRecords());
        var pid = game.ProcessId.ToString();

        var report = ProbeFeedTests.Run("--inventory-card-diag", "--pid", pid).Single();
        // Each of the four backpack items is known by its entity and by its inventory item.
        Assert.Equal((8, 8), (report.GetProperty("identityPointerCount").GetInt32(), report.GetProperty("inventoryPointerCount").GetInt32()));
        var inventoryMap = report.GetProperty("inventoryMap");
        Assert.Equal((4, 4), (inventoryMap.GetProperty("AliasMatchCount").GetInt32(), inventoryMap.GetProperty("OwnedCardCount").GetInt32()));
        string[] cards = ["1 Exalted Orb", "1 Ring1", "2 Chaos Orb", "2 Claw1"];
        Assert.Equal(cards, inventoryMap.GetProperty("Objects").EnumerateArray().Select(card => $"{card.GetProperty("Player")} {card.GetProperty("Alias").GetProperty("Name")}"));
        Assert.All(inventoryMap.GetProperty("Objects").EnumerateArray(), card => Assert.True(card.GetProperty("OwnerMatchesAliasPlayer").GetBoolean()));
        Assert.Equal(cards, report.GetProperty("broadMap").GetProperty("Objects").EnumerateArray().Select(card => $"{card.GetProperty("Player")} {card.GetProperty("Name")}"));
        Assert.Equal(cards, report.GetProperty("sharedCells").EnumerateArray().Select(cell => $"{cell.GetProperty("player")} {cell.GetProperty("Name")}"));
        Assert.All(report.GetProperty("sharedCells").EnumerateArray(), cell => Assert.Equal(800, cell.GetProperty("subobjectOffset").GetInt32()));
        Assert.Equal(4, report.GetProperty("fiftySix").GetArrayLength());
        Assert.Equal(4, report.GetProperty("reverse").GetProperty("References").EnumerateArray().Count(reference => reference.GetProperty("OwnerOffset").ToString() == "256"));

        // A card of Alda's item owned by Brin's PlayerData belongs to Brin and contradicts its item;
        // a card may name its item by the inventory item instead of the entity.
        long Card(int index) => Convert.ToInt64(inventoryMap.GetProperty("Objects")[index].GetProperty("Object").GetString(), 16);
        var chaosOrb = Convert.ToInt64(report.GetProperty("inventoryFeed").GetProperty("Players")[1].GetProperty("MainInventory").GetProperty("Items")[0].GetProperty("InventoryItem").GetString(), 16);
        game.Apply([new ImageRecord(Card(0) + 0x10, BitConverter.GetBytes(area.Image.AllPlayerData[1])), new ImageRecord(Card(2) + 0x100, BitConverter.GetBytes(chaosOrb))]);
        var changed = ProbeFeedTests.Run("--inventory-card-diag", "--pid", pid).Single();
        var moved = changed.GetProperty("inventoryMap").GetProperty("Objects");
        Assert.Equal("2 False inventory-item", $"{moved[0].GetProperty("Player")} {moved[0].GetProperty("OwnerMatchesAliasPlayer")} {moved[2].GetProperty("Alias").GetProperty("PointerKind")}");
        Assert.Equal(["2 Exalted Orb", .. cards[1..]], changed.GetProperty("sharedCells").EnumerateArray().Select(cell => $"{cell.GetProperty("player")} {cell.GetProperty("Name")}"));
    }
}
