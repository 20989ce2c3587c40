/*
 * Holds bytes read at a process address; non-empty means success, preview shows at most 16 bytes.
 */
using TorraLix.Memory.Processes;

namespace TorraLix.Memory.Reading;

public sealed record MemoryReadProof(ProcessInfo Process, IntPtr Address, byte[] Bytes)
{
    public bool Succeeded => Bytes.Length > 0;

    public string HexPreview => BitConverter.ToString(Bytes.Take(16).ToArray());
}
