using TorraLix.Offsets.Example;

// --write-image FILE writes the stand-in game's memory image with two filled inventories;
// --write-area-image FILE writes one with an area holding two local players and their backpacks,
// monsters awake and asleep, and terrain tiles,
// with what the probe's diagnostics read, and FILE.next with that area a moment later;
// --pid N reads the inventories of the running (stand-in) game.
for (var i = 0; i + 1 < args.Length; i++)
{
    if (args[i] is "--write-image" or "--write-area-image")
    {
        if (args[i] == "--write-image")
            new DemoImage().WriteFile(args[i + 1]);
        else
            AreaImage.WriteProbeSample(args[i + 1]);
        Console.WriteLine($"wrote {args[i + 1]}");
        return 0;
    }

    if (args[i] == "--pid" && int.TryParse(args[i + 1], out var pid))
    {
        return OffsetsExample.Run(pid, Console.Out);
    }
}

Console.Error.WriteLine("usage: --write-image FILE | --write-area-image FILE | --pid N");
return 2;
