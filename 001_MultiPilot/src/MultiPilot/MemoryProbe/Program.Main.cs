using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MultiPilot.MemoryProbe;

internal static class Program
{
    /// <summary>
    /// Every self-test routine whose file is in the build; each returns 0 on success.
    /// </summary>
    private static readonly (string Name, Func<int> Run)[] SelfTests =
    [
        (nameof(CursorExactSeedProtocol), CursorExactSeedProtocol.RunSelfTest),
        (nameof(InventoryCardArrivalDetector), InventoryCardArrivalDetector.RunSelfTest),
        (nameof(InventorySelectionFailurePolicy), InventorySelectionFailurePolicy.RunSelfTest),
        (nameof(CurrentLootCardReaderTests), CurrentLootCardReaderTests.Run),
        (nameof(CurrentInventoryUiReaderTests), CurrentInventoryUiReaderTests.Run),
        (nameof(CampaignLandmarks), CampaignLandmarks.SelfTest),
        (nameof(StrictInventoryChainResolver), StrictInventoryChainResolver.RunSelfTest),
        (nameof(InventoryFeedDecoder), InventoryFeedDecoder.RunSelfTest),
    ];

    /// <summary>Flags that take a value: the value is never read as a flag.</summary>
    private static readonly string[] ValueFlags =
        ["--pid", "--radius", "--max-entities", "--expected-players", "--character-name", "--ticks", "--interval-ms", "--actor-watch"];

    /// <summary>The one-shot captures: each prints one JSON line and exits.</summary>
    private static readonly Dictionary<string, Func<ProbeSession, object>> OneShots = new()
    {
        ["--interaction"] = probe => probe.CaptureInteraction(),
        ["--inventory-card-diag"] = probe => probe.CaptureInventoryCardDiagnostics(),
        ["--character-select-diag"] = probe => probe.CaptureCharacterSelectDiagnostics(),
        ["--character-select-watch"] = probe => probe.CaptureCharacterSelectSelectionChange(),
        ["--character-select-state-watch"] = probe => probe.CaptureCharacterSelectStateChange(),
        ["--loot-metadata-diag"] = probe => probe.CaptureLootMetadataDiagnostics(),
        ["--skill-bar-discovery"] = probe => probe.CaptureSkillBarDiscovery(),
        ["--ui-skill-icons"] = probe => probe.CaptureUiSkillIcons(),
        ["--ui-bind-prompt"] = probe => probe.CaptureUiBindPrompt(),
    };

    /// <summary>
    /// Pointers are already hex text; fields (value tuples) are written, NaN and infinities are
    /// written as names, and member names stay as the payloads spell them.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        IncludeFields = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private static int Main(string[] args)
    {
        if (args.Contains("--self-test"))
            return RunSelfTests();
        return Run(args, Console.Out);
    }

    /// <summary>
    /// Exactly one mode: a one-shot capture (exit 0 when its payload says ok or Ready, else 1), or
    /// --stream, which runs the per-pass captures --ticks times (unbounded without it), one pass
    /// every --interval-ms, and prints one line per non-null payload. Usage errors exit 2.
    /// </summary>
    internal static int Run(string[] args, TextWriter output)
    {
        var modes = new List<string>();
        int? ticks = null, actorWatch = null;
        var intervalMs = 50;
        for (var i = 0; i < args.Length; i++)
        {
            if (!ValueFlags.Contains(args[i]))
            {
                if (args[i] == "--stream" || OneShots.ContainsKey(args[i]))
                    modes.Add(args[i]);
                continue;
            }

            if (++i >= args.Length || !int.TryParse(args[i], out var value))
                continue;
            if (args[i - 1] == "--ticks" && value > 0)
                ticks = value;
            else if (args[i - 1] == "--interval-ms" && value >= 0)
                intervalMs = value;
            else if (args[i - 1] == "--actor-watch" && value is 1 or 2)
                actorWatch = value;
        }

        var options = ProbeOptions.Parse(args);
        if (modes.Distinct().Count() != 1)
            return Usage("give exactly one mode");
        if (modes[0] is "--character-select-diag" or "--character-select-watch" && options.CharacterSelectName is null)
            return Usage($"{modes[0]} needs --character-name NAME");

        var probe = new ProbeSession(options);
        if (modes[0] != "--stream")
        {
            var line = Serialize(OneShots[modes[0]](probe));
            output.WriteLine(line);
            using var document = JsonDocument.Parse(line);
            return IsTrue(document.RootElement, "ok") || IsTrue(document.RootElement, "Ready") ? 0 : 1;
        }

        Console.Error.WriteLine($"STREAM_START pid={options.Pid} ticks={ticks?.ToString() ?? "unbounded"} intervalMs={intervalMs}");
        var uiWatch = args.Contains("--ui-watch");
        for (var pass = 0; ticks is null || pass < ticks; pass++)
        {
            var started = Environment.TickCount64;
            var (feed, selection) = probe.CaptureFeedTick(uiWatch, actorWatch);
            output.WriteLine(Serialize(feed));
            if (selection is not null && probe.ConsumeInventorySelectionEmission(Environment.TickCount64))
                output.WriteLine(Serialize(selection));
            if (probe.CaptureFastItemCard() is { } card)
                output.WriteLine(Serialize(card));
            output.WriteLine(Serialize(probe.CaptureInteraction()));
            output.Flush();
            var wait = intervalMs - (Environment.TickCount64 - started);
            if (wait > 0 && (ticks is null || pass + 1 < ticks))
                Thread.Sleep((int)wait);
        }

        return 0;
    }

    internal static string Serialize(object payload)
    {
        try
        {
            return JsonSerializer.Serialize(payload, payload.GetType(), Json);
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException or JsonException)
        {
            return JsonSerializer.Serialize(new { kind = "serialization-error", ok = false, error = ex.Message, payload = payload.GetType().Name }, Json);
        }
    }

    private static bool IsTrue(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    private static int Usage(string problem)
    {
        Console.Error.WriteLine($"{problem}. usage: MultiPilot.MemoryProbe --self-test | --pid N (--stream [--ticks N] [--interval-ms N] [--ui-watch] [--actor-watch SLOT] | "
            + string.Join(" | ", OneShots.Keys) + ") [--radius R] [--max-entities N] [--expected-players N] [--diagnostics] [--character-name NAME] [--interaction-reverse] [--interaction-prompt]");
        return 2;
    }

    /// <summary>
    /// Runs each routine with stdout routed to stderr, so stdout stays for JSON lines. A throw counts
    /// as a failure.
    /// </summary>
    private static int RunSelfTests()
    {
        TextWriter stdout = Console.Out;
        Console.SetOut(Console.Error);
        var failed = 0;
        try
        {
            foreach (var (name, run) in SelfTests)
            {
                int result;
                try
                {
                    result = run();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"{name}: {ex.GetType().Name}: {ex.Message}");
                    result = 1;
                }

                if (result != 0)
                    failed++;
                Console.Error.WriteLine($"self-test {name}: {(result == 0 ? "pass" : "FAIL")}");
            }
        }
        finally
        {
            Console.SetOut(stdout);
        }

        Console.Error.WriteLine($"self-test: {SelfTests.Length - failed} passed, {failed} failed");
        return failed == 0 ? 0 : 1;
    }
}
