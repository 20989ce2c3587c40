using System.Globalization;

/// <summary>
/// The probe's session options. The mode flags (--self-test, --stream, the one-shot captures) are
/// read by Main and are not kept here. Unknown arguments are ignored, and a repeated flag keeps its
/// last valid value.
/// </summary>
internal sealed record ProbeOptions(
    int? Pid,
    double Radius,
    int MaxEntities,
    int ExpectedPlayerCount,
    bool IncludeDiagnostics,
    string? CharacterSelectName,
    bool InteractionReverseDiagnostics,
    bool InteractionPromptDiagnostics)
{
    public static ProbeOptions Parse(string[] args)
    {
        int? pid = null;
        // Radius is in grid units around P1; MaxEntities caps the interaction candidates. Two
        // ordered players is the exact chain the strict inventory resolver expects.
        double radius = 150;
        var maxEntities = 64;
        var expectedPlayerCount = 2;
        var includeDiagnostics = false;
        string? characterSelectName = null;
        var interactionReverse = false;
        var interactionPrompt = false;

        // A flag that takes a value consumes the next argument even when it fails to parse, so
        // that argument is never read as a flag. A trailing flag with no value is ignored.
        for (var index = 0; index < args.Length; index++)
        {
            var arg = args[index];
            if (arg == "--pid" && index + 1 < args.Length && int.TryParse(args[++index], out var parsedPid))
                pid = parsedPid > 0 ? parsedPid : pid;
            else if (arg == "--radius" && index + 1 < args.Length
                     && double.TryParse(args[++index], NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedRadius))
                radius = parsedRadius > 0 && double.IsFinite(parsedRadius) ? parsedRadius : radius;
            else if (arg == "--max-entities" && index + 1 < args.Length && int.TryParse(args[++index], out var parsedMax))
                maxEntities = parsedMax > 0 ? parsedMax : maxEntities;
            else if (arg == "--expected-players" && index + 1 < args.Length && int.TryParse(args[++index], out var parsedPlayers))
                expectedPlayerCount = parsedPlayers is 1 or 2 ? parsedPlayers : expectedPlayerCount;
            else if (arg == "--character-name" && index + 1 < args.Length)
                characterSelectName = string.IsNullOrWhiteSpace(args[++index]) ? characterSelectName : args[index];
            else if (arg == "--diagnostics")
                includeDiagnostics = true;
            else if (arg == "--interaction-reverse")
                interactionReverse = true;
            else if (arg == "--interaction-prompt")
                interactionPrompt = true;
        }

        return new ProbeOptions(pid, radius, maxEntities, expectedPlayerCount, includeDiagnostics,
            characterSelectName, interactionReverse, interactionPrompt);
    }
}
