using System.Diagnostics;
using TorraLix.Memory.Processes;
using TorraLix.Offsets.Example;

namespace Program.Tests;

/// <summary>
/// One record of a stand-in game image: bytes at a fixed address, with a Win32 PAGE_* protection.
/// </summary>
public sealed record ImageRecord(long Address, byte[] Bytes, uint Protection = StandInGame.PageReadWrite);

/// <summary>
/// Runs the stand-in game (stubs/game) on an image written from records, and kills it on Dispose.
/// Module addresses from ModuleBase + 0x10000 to ModuleBase + 0x4600000 lie in its writable image
/// section; other records are mapped at their own address (heap data at or above 0x100_0000_0000).
/// </summary>
public sealed class StandInGame : IDisposable
{
    public const long ModuleBase = 0x1000_0000;
    public const uint PageNoAccess = 0x01;
    public const uint PageReadOnly = 0x02;
    public const uint PageReadWrite = 0x04;

    private readonly Process game;
    private readonly string imagePath = Path.GetTempFileName();

    public StandInGame(IEnumerable<ImageRecord> records)
    {
        WriteImage(imagePath, records);
        var start = new ProcessStartInfo(FindExecutable(), [imagePath])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        game = System.Diagnostics.Process.Start(start)!;
        WaitUntilReady();
        Process = ProcessInfo.FromProcessId(game.Id);
    }

    public ProcessInfo Process { get; }

    public int ProcessId => Process.ProcessId;

    /// <summary>
    /// Applies a further image to the running game, for jobs that read it again after a change.
    /// </summary>
    public void Apply(IEnumerable<ImageRecord> records)
    {
        WriteImage(imagePath, records);
        game.StandardInput.WriteLine(imagePath);
        WaitUntilReady();
    }

    /// <summary>The image file, written as the 005 example writes it (DemoImage.WriteRecords).</summary>
    public static void WriteImage(string path, IEnumerable<ImageRecord> records)
        => DemoImage.WriteRecords(path, records.Select(record => (record.Address, record.Bytes, record.Protection)));

    public void Dispose()
    {
        game.Kill();
        game.WaitForExit();
        game.Dispose();
        File.Delete(imagePath);
    }

    private void WaitUntilReady()
    {
        string? line = game.StandardOutput.ReadLine();
        if (line is null || !line.StartsWith("ready "))
        {
            throw new InvalidOperationException($"the stand-in game did not apply {imagePath}: {line}");
        }
    }

    private static string FindExecutable()
    {
        for (DirectoryInfo? directory = new(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            string path = Path.Combine(directory.FullName, "stubs", "game", "bin", "game");
            if (File.Exists(path))
            {
                return path;
            }
        }

        throw new FileNotFoundException("stubs/game/bin/game is built with TorraLix.Memory on Linux");
    }
}

public static class ImageRecordExtensions
{
    /// <summary>An example image's records (address, bytes) as read-write stand-in records.</summary>
    public static IEnumerable<ImageRecord> AsImageRecords(this IEnumerable<(long Address, byte[] Bytes)> records)
        => records.Select(record => new ImageRecord(record.Address, record.Bytes));
}
