using System.ComponentModel;
using TorraLix.Memory.Processes;
using TorraLix.Offsets;
using TorraLix.Runtime;

// Example for 002: export the stash of a running game as JSON, SQLite and an HTML viewer.
// Usage: --pid N FOLDER. Prints the three file paths, or the reason nothing was written.
int? pid = null;
string? folder = null;
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "--pid" && i + 1 < args.Length && int.TryParse(args[++i], out var value))
    {
        pid = value;
    }
    else if (!args[i].StartsWith("--"))
    {
        folder = args[i];
    }
}

if (pid is null || folder is null)
{
    Console.Error.WriteLine("usage: --pid N FOLDER");
    return 2;
}

// Only a verified (or unpinned) build may attach.
var integrity = IntegrityCheck.VerifyEmbedded();
if (!integrity.Allowed)
{
    Console.Error.WriteLine($"integrity check refused: {integrity.Status}");
    return 1;
}

try
{
    var result = StashExport.Export(ProcessInfo.FromProcessId(pid.Value), folder);
    if (!result.Success)
    {
        Console.Error.WriteLine(result.Error);
        return 1;
    }

    Console.WriteLine(result.JsonPath);
    Console.WriteLine(result.DbPath);
    Console.WriteLine(result.HtmlPath);
    return 0;
}
catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}
