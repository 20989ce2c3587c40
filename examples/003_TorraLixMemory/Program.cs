using System.Globalization;
using TorraLix.Memory.Processes;
using TorraLix.Memory.Reading;

// Example for 003: attach to a process by id, prove a read, list the readable regions and walk
// the pointers of one structure. Usage: --pid N [--address 0xHEX] (the walk starts at the main
// module's base when no address is given).
int? pid = null;
long? address = null;
for (int i = 0; i < args.Length - 1; i++)
{
    if (args[i] == "--pid" && int.TryParse(args[i + 1], out int value))
    {
        pid = value;
    }
    else if (args[i] == "--address" && long.TryParse(args[i + 1].Replace("0x", ""), NumberStyles.HexNumber, null, out long hex))
    {
        address = hex;
    }
}

if (pid is null)
{
    Console.Error.WriteLine("usage: --pid N [--address 0xHEX]");
    return 2;
}

ProcessInfo process = ProcessInfo.FromProcessId(pid.Value);
Console.WriteLine($"process {process.ProcessId} {process.Name} base 0x{process.BaseAddress:X} size 0x{process.ModuleSize:X}");

MemoryReadProof proof = MemoryReadProofRunner.Run(process);
Console.WriteLine($"read proof: succeeded={proof.Succeeded} {proof.HexPreview}");

using ProcessMemoryReader reader = ProcessMemoryReader.Attach(process);
foreach (MemoryRegionInfo region in reader.EnumerateReadableRegions())
{
    Console.WriteLine($"region 0x{region.BaseAddress:X}-0x{region.EndAddress:X} protect 0x{region.Protect:X} type 0x{region.Type:X}");
}

nint start = (nint)(address ?? process.BaseAddress);
Console.WriteLine($"bytes at 0x{start:X}: {BitConverter.ToString(reader.ReadBytes(start, 32))}");
Console.WriteLine(StructureWalker.Walk(reader, start).Format());
return 0;
