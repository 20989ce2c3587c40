/*
 * Opens a read handle to the process and reads up to bytesToRead bytes at its base address into a
 * proof.
 */
using TorraLix.Memory.Processes;

namespace TorraLix.Memory.Reading;

public static class MemoryReadProofRunner
{
    public static MemoryReadProof Run(ProcessInfo process, int bytesToRead = 64)
    {
        using ProcessMemoryReader reader = ProcessMemoryReader.Attach(process);
        // A short read still yields a proof; only a read that returns no bytes throws a
        // Win32Exception.
        byte[] bytes = reader.ReadBytes(process.BaseAddress, bytesToRead);
        return new MemoryReadProof(process, process.BaseAddress, bytes);
    }
}
