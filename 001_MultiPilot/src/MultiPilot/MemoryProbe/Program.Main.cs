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

    private static int Main(string[] args)
    {
        if (args.Contains("--self-test"))
            return RunSelfTests();

        Console.Error.WriteLine("usage: MultiPilot.MemoryProbe --self-test");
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
