using Microsoft.Win32.SafeHandles;
using TorraLix.Memory.Native;
using TorraLix.Memory.Reading;

namespace TorraLix.Memory.Processes;

/// <summary>
/// A raw read handle for callers that keep their own (the probe's cursor tracker and ground scan),
/// over the same kernel32 calls as ProcessMemoryReader. The handle is never closed.
/// </summary>
public static class NativeProcessMemory
{
    /// <summary>
    /// Opens the process with query and read rights only; 0 when it cannot be opened, so the caller
    /// can try again later.
    /// </summary>
    public static nint OpenReadHandle(int processId)
    {
        SafeProcessHandle handle = MemoryNative.OpenProcess(
            ProcessAccessFlags.QueryInformation | ProcessAccessFlags.VmRead,
            false,
            processId);
        if (handle.IsInvalid)
        {
            return 0;
        }

        nint raw = handle.DangerousGetHandle();
        // Released from the safe handle, so the raw value stays open for its holder.
        handle.SetHandleAsInvalid();
        return raw;
    }

    /// <summary>
    /// Fills buffer from address. False unless every byte was read; bytesRead still counts a prefix
    /// that was read before an unreadable page.
    /// </summary>
    public static bool TryRead(nint handle, long address, byte[] buffer, out int bytesRead)
    {
        using var process = new SafeProcessHandle(handle, ownsHandle: false);
        bool ok = MemoryNative.ReadProcessMemory(process, (nint)address, buffer, (nuint)buffer.Length, out nuint read);
        bytesRead = (int)read;
        return ok && read == (nuint)buffer.Length;
    }

    /// <summary>
    /// The committed, readable regions between the two addresses, as ProcessMemoryReader lists them.
    /// </summary>
    public static IReadOnlyList<MemoryRegionInfo> EnumerateReadableRegions(nint handle, long startAddress, long endAddress)
    {
        using var process = new SafeProcessHandle(handle, ownsHandle: false);
        return ProcessMemoryReader.EnumerateReadableRegions(process, startAddress, endAddress);
    }
}
