using System.Text.Json;
using ProbeProgram = global::MultiPilot.MemoryProbe.Program;
using TorraLix.Offsets;
using TorraLix.Offsets.Example;
using O = TorraLix.Offsets.Reading.GameHelperInventoryOffsets;

namespace Program.Tests.MultiPilot;

/// <summary>The probe's streaming feed against the stand-in game: two local players and their backpacks.</summary>
public class ProbeFeedTests
{
    internal static JsonElement[] Run(params string[] args)
    {
        var output = new StringWriter();
        Assert.Equal(0, ProbeProgram.Run(args, output));
        return output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => JsonDocument.Parse(line).RootElement).ToArray();
    }

    internal static JsonElement Feed(ProbeSession probe) => JsonDocument.Parse(ProbeProgram.Serialize(probe.CaptureFeedTick().Feed)).RootElement;

    internal static string Text(JsonElement element, params string[] path) => path.Aggregate(element, (at, name) => at.GetProperty(name)).ToString();

    [Fact]
    public void AStreamPassListsBothPlayersInSlotOrderWithTheirBackpacks()
    {
        var area = AreaImage.TwoPlayers(out var p1, out var p2);
        using var game = new StandInGame(area.Records.AsImageRecords());

        var feeds = Run("--stream", "--pid", game.ProcessId.ToString(), "--ticks", "2", "--interval-ms", "0")
            .Where(line => line.TryGetProperty("kind", out var kind) && kind.GetString() == "feed").ToArray();

        Assert.Equal(2, feeds.Length);
        var players = feeds[1].GetProperty("players").EnumerateArray().ToArray();
        Assert.Equal([("Alda", 1, 100.0, 200.0), ("Brin", 2, 104.0, 203.0)],
            players.Select(p => (p.GetProperty("Name").GetString(), p.GetProperty("LocalPlayerSlot").GetInt32(), p.GetProperty("GridX").GetDouble(), p.GetProperty("GridY").GetDouble())));
        Assert.Equal([ProbeSession.Hex(p1), ProbeSession.Hex(p2)], players.Select(p => p.GetProperty("Entity").GetString()));
        var inventory = feeds[1].GetProperty("inventory");
        Assert.Equal(("True", "True"), (Text(inventory, "Ok"), Text(inventory, "Fresh")));
        var backpacks = inventory.GetProperty("Players").EnumerateArray().Select(player => (
            Player: player.GetProperty("Player").GetInt32(),
            Fresh: player.GetProperty("Fresh").GetBoolean(),
            Items: string.Join(", ", player.GetProperty("MainInventory").GetProperty("Items").EnumerateArray()
                .Select(item => $"{item.GetProperty("Name")}@{item.GetProperty("X")},{item.GetProperty("Y")}x{item.GetProperty("StackSize")}"))));
        Assert.Equal([(1, true, "Exalted Orb@0,0x12, Ring1@3,1x1"), (2, true, "Chaos Orb@0,0x2, Claw1@5,2x1")], backpacks);
    }

    [Fact]
    public void TheFeedFailsClosedWhenItCannotProveWhatItReads()
    {
        var refusing = new ProbeSession(ProbeOptions.Parse([]));
        Assert.Null(refusing.RefuseAttach(new IntegrityCheck.Result(IntegrityCheck.IntegrityStatus.Ok)));
        Assert.Contains("attach refused: integrity OffsetsMismatch", ProbeProgram.Serialize(refusing.RefuseAttach(new IntegrityCheck.Result(IntegrityCheck.IntegrityStatus.OffsetsMismatch))!));
        Assert.Equal("no process id: pass --pid N", Text(Feed(refusing), "error"));

        var area = AreaImage.TwoPlayers(out var p1, out var p2);
        var records = area.Records.AsImageRecords().ToList();
        using var game = new StandInGame(records);
        var probe = new ProbeSession(ProbeOptions.Parse(["--pid", game.ProcessId.ToString()]));
        Assert.Equal("True", Text(Feed(probe), "inventory", "Ok"));

        // Without a readable area every pass says so, and the next pass goes on once it is back.
        area.Image.WriteInt64(area.Image.IngameState + O.InGameStateAreaInstanceOffset, 0);
        game.Apply(records);
        Assert.Equal("IngameState resolved, but AreaInstance was not readable.", Text(Feed(probe), "error"));
        area.Image.WriteInt64(area.Image.IngameState + O.InGameStateAreaInstanceOffset, area.Area);
        game.Apply(records);
        Assert.Equal("True", Text(Feed(probe), "inventory", "Ok"));

        // A local-player vector naming one player twice gives no order, so no backpack is read.
        area.SetLocalPlayers(p1, p1);
        game.Apply(records);
        var unordered = Feed(probe);
        Assert.Equal(("False", "False", "ordered player identity was not reliable", 0),
            (Text(unordered, "playerOrderReliable"), Text(unordered, "inventory", "Ok"), Text(unordered, "inventory", "Status"), unordered.GetProperty("inventory").GetProperty("Players").GetArrayLength()));
        area.SetLocalPlayers(p1, p2);

        // Both PlayerData naming P1 as their owner cannot be joined one to one.
        area.Image.WriteInt64(area.Image.AllPlayerData[1] + AreaImage.PlayerDataOwnerOffset, p1.Address);
        game.Apply(records);
        Assert.Equal(("False", "no exact two-player owner-joined inventory chain was found"), (Text(Feed(probe), "inventory", "Ok"), Text(Feed(probe), "inventory", "Status")));
    }

    [Fact]
    public void ABackpackHeaderChangedBetweenItsTwoReadsMakesThePassStale()
    {
        var area = AreaImage.TwoPlayers(out _, out _);
        using var game = new StandInGame(area.Records.AsImageRecords());
        var probe = new ProbeSession(ProbeOptions.Parse(["--pid", game.ProcessId.ToString()]));
        var backpack = Feed(probe).GetProperty("inventory").GetProperty("Players")[0].GetProperty("MainInventory").GetProperty("Pointer").GetString()!;
        var counter = Convert.ToInt64(backpack, 16) + O.InventoryServerRequestCounterOffset;

        // The server request counter flips while passes run; a pass that reads it on both sides of
        // a flip must not be trusted.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var flips = Task.Run(() =>
        {
            for (var value = 8; !stop.IsCancellationRequested; value ^= 15)
                game.Apply([new ImageRecord(counter, BitConverter.GetBytes(value))]);
        });
        JsonElement? stale = null;
        while (stale is null && !stop.IsCancellationRequested)
            if (Feed(probe).GetProperty("inventory") is var inventory && Text(inventory, "Status").StartsWith("stale:"))
                stale = inventory;
        stop.Cancel();
        flips.Wait();

        Assert.NotNull(stale);
        Assert.Equal(("False", "False"), (Text(stale.Value, "Ok"), Text(stale.Value, "Fresh")));
        Assert.Contains(stale.Value.GetProperty("Players").EnumerateArray(), player => !player.GetProperty("Fresh").GetBoolean());
    }

    [Fact]
    public void MainTakesExactlyOneModeAndCharacterSelectNeedsAName()
    {
        var output = new StringWriter();
        Assert.Equal(2, ProbeProgram.Run(["--pid", "1"], output));
        Assert.Equal(2, ProbeProgram.Run(["--stream", "--interaction", "--pid", "1"], output));
        Assert.Equal(2, ProbeProgram.Run(["--character-select-diag", "--pid", "1"], output));
        // A value flag consumes its value, so "--stream" here is a character name and no mode is left.
        Assert.Equal(2, ProbeProgram.Run(["--character-name", "--stream"], output));
        Assert.Empty(output.ToString());
        // A one-shot capture that cannot attach prints its refusal and exits 1.
        Assert.Equal(1, ProbeProgram.Run(["--interaction"], output));
        Assert.Contains("no process id", output.ToString());
    }
}
