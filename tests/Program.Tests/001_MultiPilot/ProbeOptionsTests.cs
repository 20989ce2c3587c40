namespace Program.Tests.MultiPilot;

/// <summary>The probe's option parser, in the launch-option style: value flags consume the next argument.</summary>
public class ProbeOptionsTests
{
    [Fact]
    public void EveryOptionFlagIsReadAndModeFlagsAreLeftToMain()
    {
        var options = ProbeOptions.Parse(["--stream", "--pid", "42", "--radius", "80.5", "--max-entities", "10",
            "--expected-players", "1", "--diagnostics", "--character-name", "Ayla", "--interaction-reverse", "--interaction-prompt"]);

        Assert.Equal(new ProbeOptions(42, 80.5, 10, 1, true, "Ayla", true, true), options);
    }

    [Fact]
    public void InvalidValuesAreConsumedAndTheLastValidValueWins()
    {
        var options = ProbeOptions.Parse(["--pid", "7", "--pid", "abc", "--pid", "-3", "--radius", "-5", "--max-entities", "0",
            "--expected-players", "3", "--character-name", " ", "--unknown", "--pid"]);

        // Every rejected value leaves the default (or the earlier valid value) in place.
        Assert.Equal(new ProbeOptions(7, 150, 64, 2, false, null, false, false), options);
        // The value flag swallows the next argument, so it is not read as a flag.
        Assert.False(ProbeOptions.Parse(["--pid", "--diagnostics"]).IncludeDiagnostics);
    }
}
