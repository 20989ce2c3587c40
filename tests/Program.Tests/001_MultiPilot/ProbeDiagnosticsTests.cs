using System.Text.Json;
using TorraLix.Offsets.Example;
using E = TorraLix.Offsets.Reading.AreaEntityOffsets;
using O = TorraLix.Offsets.Reading.GameHelperInventoryOffsets;
using ProbeProgram = global::MultiPilot.MemoryProbe.Program;
using static Program.Tests.MultiPilot.ProbeFeedTests;

namespace Program.Tests.MultiPilot;

/// <summary>
/// The probe's character-select captures and reverse-engineering diagnostics, each through its mode
/// flag against the stand-in game, on the two-player area with what the mode reads added to it.
/// </summary>
public class ProbeDiagnosticsTests
{
    private static (int Exit, JsonElement Line) Run(params string[] args)
    {
        var output = new StringWriter();
        var exit = ProbeProgram.Run(args, output);
        return (exit, JsonDocument.Parse(output.ToString().Split('\n')[0]).RootElement);
    }

    /// <summary>Runs a blocking watch and makes the change once its ready marker is on stderr.</summary>
    private static (int Exit, JsonElement Line) Watch(string marker, Action change, params string[] args)
    {
        var error = new StringWriter();
        var synchronized = TextWriter.Synchronized(error);
        var original = Console.Error;
        Console.SetError(synchronized);
        try
        {
            var run = Task.Run(() => Run(args));
            while (!run.IsCompleted && !Read(synchronized, error).Contains(marker))
                Thread.Sleep(20);
            change();
            return run.Result;
        }
        finally
        {
            Console.SetError(original);
        }
    }

    private static string Read(TextWriter synchronized, StringWriter error)
    {
        lock (synchronized)
            return error.ToString();
    }

    private static JsonElement[] Items(JsonElement element, string name) => element.GetProperty(name).EnumerateArray().ToArray();

    [Fact]
    public void CharacterSelectFindsTheNamedRowListAndWatchesReportALastingChange()
    {
        var area = AreaImage.TwoPlayers(out _, out _);
        var rows = area.AddCharacterRows("Cora", "Cora", "Dana", "Enzo");
        using var game = new StandInGame(area.Records.AsImageRecords());
        var pid = game.ProcessId.ToString();

        var (exit, diag) = Run("--character-select-diag", "--pid", pid, "--character-name", "Dana");
        Assert.Equal((0, "True"), (exit, Text(diag, "ok")));
        var list = Assert.Single(Items(diag.GetProperty("report"), "structuredLists"));
        Assert.Equal(["0 Cora", "1 Dana", "2 Enzo"], Items(list, "Cards").Select(card => $"{card.GetProperty("Index")} {card.GetProperty("Name")}"));
        Assert.Equal(rows.Select(row => ProbeSession.Hex((nint)row)), Items(list, "Cards").Select(card => Text(card, "Owner")));
        var flag = Assert.Single(Items(diag.GetProperty("report"), "flags"));
        Assert.Equal(("Cora", 456, 1), (Text(flag, "Name"), flag.GetProperty("SelectedOffsetFromName").GetInt32(), flag.GetProperty("Flag").GetInt32()));

        // Selecting Dana after the ready marker shows as one byte of her row, at the flag offset (the
        // other rows' windows reach it too, at their own distance).
        var (watchExit, watch) = Watch("CHARACTER_SELECT_WATCH_READY", () => game.Apply([new(rows[1] + AreaImage.CharacterRowSelectedOffset, [1])]),
            "--character-select-watch", "--pid", pid, "--character-name", "Dana");
        Assert.Equal((0, 3), (watchExit, watch.GetProperty("rows").GetInt32()));
        var row = Assert.Single(Items(watch, "changes"), row => Text(row, "Name") == "Dana");
        Assert.Equal("456 0 1", string.Join(",", Items(row, "Changes").Select(c => $"{c.GetProperty("OffsetFromName")} {c.GetProperty("Before")} {c.GetProperty("After")}")));

        // A byte of the IngameState flipping after the ready marker shows in that root's block.
        var (stateExit, state) = Watch("CHARACTER_SELECT_STATE_WATCH_READY", () => game.Apply([new(area.Image.IngameState + 0x1F8, [1])]),
            "--character-select-state-watch", "--pid", pid);
        Assert.Equal(0, stateExit);
        var block = Assert.Single(Items(state, "Blocks"));
        Assert.Equal(("IngameState candidate", ProbeSession.Hex((nint)area.Image.IngameState), "504 0 1"),
            (Text(block, "Label"), Text(block, "Address"), string.Join(",", Items(block, "Changes").Select(c => $"{c.GetProperty("OffsetFromName")} {c.GetProperty("Before")} {c.GetProperty("After")}"))));
    }

    [Fact]
    public void LootMetadataAndSkillBarDiscoveryReadThePlayersData()
    {
        var area = AreaImage.TwoPlayers(out var p1, out _);
        var skills = area.AddSkills(p1, (1, "FrostboltPlayer"), (2, "BasicAttackPlayer"));
        area.AddBindSlots(area.Image.PlayerData, (0x40, ProbeSession.BindSlotFirstInventoryId), ProbeSession.BindSlotIdTableOffset,
            ProbeSession.InventoryByIdTableOffset, (0, 1, "Flask1"), (35, 2, "Flask2"), (36, 3, "Weapon"));
        // A third skill container whose readable page ends 16 bytes in, so its read is partial.
        const long shortContainer = 0x101_0000_0FF0;
        area.Image.WriteVector(p1["Actor"] + E.ActorSkillsVectorOffset, area.Image.Store([.. skills, shortContainer]), 3, 8);
        using var game = new StandInGame(area.Records.AsImageRecords().Append(new ImageRecord(shortContainer, new byte[16])));
        var pid = game.ProcessId.ToString();

        var loot = Run("--loot-metadata-diag", "--pid", pid).Line.GetProperty("result");
        Assert.Equal(("True", 8, 4), (Text(loot, "readable"), loot.GetProperty("stashTabs").GetInt32(), loot.GetProperty("uniqueItems").GetInt32()));
        Assert.Equal(["CurrencyAddModToRare Currency", "Ring1 Rings", "CurrencyModValues Currency", "BodyStr1 Armours"],
            Items(loot, "samples").Select(sample => $"{sample.GetProperty("baseId")} {sample.GetProperty("category")}"));

        var (exit, line) = Run("--skill-bar-discovery", "--pid", pid);
        Assert.Equal(0, exit);
        var player = Items(line.GetProperty("result"), "players")[0];
        var ids = Items(player, "ids").Select(id => id.GetInt32()).ToArray();
        var names = Items(player, "names").Select(name => name.GetString()).ToArray();
        // The name table's last slot (36) is read at the window's end, not 8 bytes past it.
        Assert.Equal((1, 2, 3, "Flask1", "Flask2", "Weapon"), (ids[0], ids[35], ids[36], names[0], names[35], names[36]));
        var cluster = Assert.Single(Items(player, "clusters"));
        Assert.Equal(("-0x2E0", "1,2,3"), (Text(cluster, "dataOffset"), string.Join(",", Items(cluster, "entries").Select(e => e.GetProperty("id").GetInt32()).Where(id => id != 0))));
        // The skills hold bind ids 1 and 2 at +0x10; the short container gives its 16 bytes and no bind slot.
        var containers = Items(Assert.Single(Items(player, "actorContainerClusters"), c => Text(c, "vectorOffset") == "0x20"), "containers");
        Assert.Equal(["1", "2", ""], containers.Select(c => Text(c, "firstBindSlot")));
        Assert.Equal(32, Text(containers[2], "firstBytes").Length);
        var direct = Assert.Single(Items(player, "actorDirectLocations"), location => Text(location, "vectorOffset") == "0x20");
        Assert.Equal(["+0x20:FrostboltPlayer", "+0x20:BasicAttackPlayer"], Items(direct, "containers").SelectMany(c => Items(c, "names")).Select(n => n.GetString()));
    }

    [Fact]
    public void UiDiagnosticsFindTheSkillIconAndTheBindPromptWithItsAncestor()
    {
        var area = AreaImage.TwoPlayers(out _, out _);
        var prompt = area.AddUiNode("Select button to bind this skill");
        area.SetUiRoot(area.AddUiNode(null, area.AddUiNode("Art/2DArt/SkillIcons/frostbolt.dds"), area.AddUiNode(null, prompt)));
        using var game = new StandInGame(area.Records.AsImageRecords());
        var pid = game.ProcessId.ToString();

        var icons = Run("--ui-skill-icons", "--pid", pid).Line.GetProperty("result");
        var icon = Assert.Single(Items(icons, "nodes"));
        Assert.Equal((4, "/0", "+0x100:Art/2DArt/SkillIcons/frostbolt.dds"), (icons.GetProperty("clusters").GetInt32(), Text(icon, "path"), Items(icon, "strings")[0].GetString()));

        var bind = Run("--ui-bind-prompt", "--pid", pid).Line.GetProperty("result");
        Assert.Equal("/1/0", Text(Assert.Single(Items(bind, "nodes")), "path"));
        var ancestor = Assert.Single(Items(bind, "ancestors"));
        Assert.Equal(("/1", 2, ProbeSession.Hex((nint)prompt)), (Text(ancestor, "ancestorPath"), ancestor.GetProperty("count").GetInt32(), Text(Items(ancestor, "nodes")[1], "node")));
    }

    [Fact]
    public void StreamWatchesTakeABaselineThenReportWhatChangedBetweenPasses()
    {
        var area = AreaImage.TwoPlayers(out var p1, out _);
        var icon = area.AddUiNode("Art/2DArt/SkillIcons/frostbolt.dds");
        area.SetUiRoot(area.AddUiNode(null, icon));
        area.AddSkills(p1, (0, "BasicAttackPlayer"), (1, "FrostboltPlayer"), (16, "HiddenPlayer"), (2, "Walk"));
        using var game = new StandInGame(area.Records.AsImageRecords());
        var pid = game.ProcessId.ToString();

        var streamed = Run("--stream", "--pid", pid, "--ticks", "1", "--ui-watch", "--actor-watch", "1").Line;
        Assert.Equal((2, 1), (streamed.GetProperty("uiWatch").GetProperty("baselineNodes").GetInt32(), streamed.GetProperty("actorWatch").GetProperty("slot").GetInt32()));
        // Slots 0-15 with credible ids: the catalogue's name, else the id in words.
        Assert.Equal(["0 Basic Attack", "1 Frostbolt"], Items(Items(streamed, "skills")[0], "skills").Select(s => $"{s.GetProperty("Slot")} {s.GetProperty("Name")}"));

        var probe = new ProbeSession(ProbeOptions.Parse(["--pid", pid]));
        JsonElement Pass() => JsonDocument.Parse(ProbeProgram.Serialize(probe.CaptureFeedTick(true, 1).Feed)).RootElement;
        var baseline = Pass();
        Assert.True(baseline.GetProperty("actorWatch").GetProperty("baselineRegions").GetInt32() > 0);
        Assert.Empty(Items(baseline.GetProperty("actorWatch"), "events"));
        game.Apply([new(icon + 0x80, BitConverter.GetBytes(0x1234L)), new(p1["Life"] + E.LifeHealthOffset, BitConverter.GetBytes(30))]);

        var next = Pass();
        var uiEvent = Assert.Single(Items(next.GetProperty("uiWatch"), "events"));
        Assert.Equal(("/0", "0x80", "0x0", "0x1234"), (Text(uiEvent, "path"), Text(uiEvent, "rva"), Text(uiEvent, "old"), Text(uiEvent, "new")));
        Assert.Contains(Items(next.GetProperty("actorWatch"), "events"), e => (Text(e, "region"), Text(e, "rva"), Text(e, "new")) == ("Life", "0x100", "0x1E"));
    }

    [Fact]
    public void EachDiagnosticSaysWhatItCouldNotRead()
    {
        var area = AreaImage.TwoPlayers(out var p1, out var p2);
        area.AddCharacterRows(null, "Cora");
        using var game = new StandInGame(area.Records.AsImageRecords());
        var probe = new ProbeSession(ProbeOptions.Parse(["--pid", game.ProcessId.ToString(), "--character-name", "Brin"]));
        JsonElement Line(object payload) => JsonDocument.Parse(ProbeProgram.Serialize(payload)).RootElement;

        // Brin's name is only a player's text, in no row list.
        var diag = Line(probe.CaptureCharacterSelectDiagnostics());
        Assert.Equal(("False", 1), (Text(diag, "ok"), diag.GetProperty("report").GetProperty("textBuffers").GetArrayLength()));
        Assert.Equal("No character row records were resolved.", Text(Line(probe.CaptureCharacterSelectSelectionChange()), "error"));
        Assert.Equal("ui tree unavailable", Text(Line(probe.CaptureUiSkillIcons()), "result", "query"));
        Assert.Equal("ui tree unavailable", Text(Line(probe.CaptureUiBindPrompt()), "result", "query"));

        area.SetLocalPlayers(p1, p1);
        game.Apply(area.Records.AsImageRecords());
        var query = Line(probe.CaptureSkillBarDiscovery()).GetProperty("result");
        Assert.Equal(("ordered player identity was not reliable", false), (Text(query, "query"), query.TryGetProperty("players", out _)));
        area.SetLocalPlayers(p1, p2);

        area.Image.WriteInt64(area.Image.IngameState + O.InGameStateAreaInstanceOffset, 0);
        game.Apply(area.Records.AsImageRecords());
        Assert.Equal("False", Text(Line(probe.CaptureLootMetadataDiagnostics()), "result", "readable"));

        // A game without the GameState anchor is not attached, so the state watch never starts.
        using var bare = new StandInGame([]);
        var (exit, state) = Run("--character-select-state-watch", "--pid", bare.ProcessId.ToString());
        Assert.Equal((1, "IngameState was not resolved."), (exit, Text(state, "error")));
    }
}
