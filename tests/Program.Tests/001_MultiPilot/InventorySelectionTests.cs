using System.Diagnostics;
using System.Text.Json;
using TorraLix.Offsets.Example;
using ProbeProgram = global::MultiPilot.MemoryProbe.Program;
using static Program.Tests.MultiPilot.ProbeFeedTests;

namespace Program.Tests.MultiPilot;

/// <summary>
/// The backpack selection payload and its cursor through the stand-in game, on the area image whose two
/// backpacks are open in the UI: P1's cursor focused on its ring at (3,1), P2's grid unfocused at (0,0).
/// </summary>
public class InventorySelectionTests
{
    private static JsonElement Selection(ProbeSession probe) => JsonDocument.Parse(ProbeProgram.Serialize(probe.CaptureFeedTick().Selection!)).RootElement;

    private static long Address(JsonElement element, string name) => Convert.ToInt64(element.GetProperty(name).GetString(), 16);

    [Fact]
    public void ThePayloadFollowsTheFocusedGridsSelectedCardAndTheGateSetsItsPace()
    {
        var area = AreaImage.TwoPlayers(out _, out _);
        var records = area.Records.AsImageRecords().ToList();
        using var game = new StandInGame(records);
        var probe = new ProbeSession(ProbeOptions.Parse(["--pid", game.ProcessId.ToString()]));
        string orb = ProbeSession.Hex((nint)area.Image.Entities[0]), ring = ProbeSession.Hex((nint)area.Image.Entities[1]);
        (string, string, string, string) Arrival(JsonElement selection)
            => (Text(selection, "selectionArrival", "Player"), Text(selection, "selectionArrival", "Entity"), Text(selection, "selectionArrival", "X"), Text(selection, "selectionArrival", "Y"));

        var first = Selection(probe);
        var grids = first.GetProperty("grids").EnumerateArray().OrderBy(g => Text(g, "player")).ToArray();
        Assert.Equal([("1", "3", "1", "True", "2"), ("2", "0", "0", "False", "2")],
            grids.Select(g => (Text(g, "player"), Text(g, "x"), Text(g, "y"), Text(g, "backpackFocused"), Text(g, "joinedCards"))));
        Assert.Equal(("1", ring, "3", "1"), Arrival(first));
        Assert.Equal(("Ring1", ring), (Text(first, "selectionArrival", "Name"), Text(first, "inventoryContext", "Ui", "Selected", "Entity")));
        Assert.Equal([("True", "2"), ("False", "2")],
            first.GetProperty("pairedUis").EnumerateArray().Select(p => (Text(p, "hasSelectionBaseline"), Text(p, "tracking", "JoinedCardCount"))));
        Assert.Equal("no cursor candidate; waiting for an exact seed", Text(first, "ui", "Status"));

        // The cursor moves onto the orb: a new arrival. Unfocused, nothing is selected and the arrival is dropped.
        area.SetBackpackCursor(Address(grids[0], "address"), 0, 0);
        game.Apply(records);
        var moved = Selection(probe);
        Assert.Equal(("1", orb, "0", "0"), Arrival(moved));
        Assert.NotEqual(Text(first, "selectionArrival", "Sequence"), Text(moved, "selectionArrival", "Sequence"));
        area.SetBackpackCursor(Address(grids[0], "address"), 0, 0, focused: false);
        game.Apply(records);
        var unfocused = Selection(probe);
        Assert.Equal(("False", "", 2), (Text(unfocused, "hasSelectionBaseline"), Text(unfocused, "selectionArrival"), unfocused.GetProperty("grids").GetArrayLength()));

        // With grids open the pending change goes out at once, then every 100 ms; with nothing open every second,
        // and a last send at tick 0 counts as never sent.
        Assert.Equal([true, false, true], new long[] { 5000, 5080, 5100 }.Select(probe.ConsumeInventorySelectionEmission));
        var idle = new ProbeSession(ProbeOptions.Parse([]));
        Assert.Equal([true, true, true, false, true], new long[] { 0, 50, 5000, 5900, 6000 }.Select(idle.ConsumeInventorySelectionEmission));
    }

    [Fact]
    public void SeedLinesOnStdinDriveTheStreamedCursorUnlessAcquisitionIsSwitchedOff()
    {
        var area = AreaImage.TwoPlayers(out _, out _);
        var records = area.Records.AsImageRecords().ToList();
        using var game = new StandInGame(records);
        string Ui(JsonElement selection, string name) => Text(selection, "ui", name);

        string inventory;
        using (var probe = new StreamedProbe(game.ProcessId, acquisition: null))
        {
            var grid = probe.Next(_ => true).GetProperty("grids").EnumerateArray().Single(g => Text(g, "player") == "1");
            inventory = Text(grid, "inventory");
            probe.Send($"cell-exact 1 {inventory} 3 1 7");
            var calibrating = probe.Next(s => Ui(s, "cursorSeedRevision") == "1" && Ui(s, "Status").StartsWith("calibrating"));
            Assert.Equal(($"accepted exact P1 inventory {inventory} cell (3,1) epoch 7", "1", "3", "1", "False"),
                (Ui(calibrating, "cursorSeedStatus"), Ui(calibrating, "Player"), Ui(calibrating, "X"), Ui(calibrating, "Y"), Ui(calibrating, "Locked")));

            // A second seed at the cell the cursor moved to locks it, and the locked cursor is owner-joined.
            area.SetBackpackCursor(Address(grid, "address"), 0, 0);
            game.Apply(records);
            probe.Send($"cell-exact 1 {inventory} 0 0 8");
            var locked = probe.Next(s => Ui(s, "Locked") == "True");
            Assert.Equal(("2", "0", "0", "True", ProbeSession.Hex((nint)Address(grid, "address"))), (Ui(locked, "cursorSeedRevision"), Ui(locked, "X"), Ui(locked, "Y"), Ui(locked, "OwnershipJoined"), Ui(locked, "owner")));

            // Legacy and invalid lines are counted; they move neither the revision nor the cursor.
            probe.Send("cell 3 1");
            probe.Send($"cell-exact 3 {inventory} 0 0 9");
            var counted = probe.Next(s => Ui(s, "invalidCursorSeedCount") == "1");
            Assert.Equal(("1", "2", "True"), (Ui(counted, "legacyCursorSeedIgnoredCount"), Ui(counted, "cursorSeedRevision"), Ui(counted, "Locked")));
            Assert.StartsWith("exact cursor seed rejected: player", Ui(counted, "cursorSeedStatus"));
        }

        using (var probe = new StreamedProbe(game.ProcessId, acquisition: "0"))
        {
            probe.Send($"cell-exact 1 {inventory} 0 0 10");
            var disabled = probe.Next(s => Ui(s, "cursorSeedRevision") == "1");
            Assert.Equal(("acquisition-disabled", "False", "disabled"), (Ui(disabled, "status"), Ui(disabled, "locked"), Ui(disabled, "lastScanStatus")));
        }
    }

    /// <summary>The probe program in --stream mode against a pid, with stdin for seed lines; killed on Dispose.</summary>
    private sealed class StreamedProbe : IDisposable
    {
        private readonly Process _process;

        public StreamedProbe(int pid, string? acquisition)
        {
            var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "MultiPilot.MemoryProbe.dll"), "--pid", pid.ToString(), "--stream", "--interval-ms", "20"])
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            start.Environment.Remove(ProbeSession.CursorAcquireVariable);
            if (acquisition is not null)
                start.Environment[ProbeSession.CursorAcquireVariable] = acquisition;
            _process = Process.Start(start)!;
        }

        public void Send(string line)
        {
            _process.StandardInput.WriteLine(line);
            _process.StandardInput.Flush();
        }

        /// <summary>The next inventory-selection line that satisfies the condition, within 60 s.</summary>
        public JsonElement Next(Func<JsonElement, bool> condition)
        {
            var deadline = Environment.TickCount64 + 60_000;
            while (Environment.TickCount64 < deadline)
            {
                var read = _process.StandardOutput.ReadLineAsync();
                if (!read.Wait(TimeSpan.FromMilliseconds(Math.Max(1, deadline - Environment.TickCount64))) || read.Result is not { } line)
                    break;
                if (line.Contains("\"schema\":\"inventory-selection\"") && JsonDocument.Parse(line).RootElement is var selection && condition(selection))
                    return selection;
            }

            throw new TimeoutException("no inventory-selection line met the condition");
        }

        public void Dispose()
        {
            _process.Kill(entireProcessTree: true);
            _process.WaitForExit();
            _process.Dispose();
        }
    }
}
