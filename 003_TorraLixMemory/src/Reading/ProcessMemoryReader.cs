/*
 * Reads another process's memory through a handle opened with query and read rights. Attach must
 * run first; every read and region walk then goes through that handle until Dispose releases it.
 * Reads come in three strengths: exact, which needs the whole range; partial, which keeps whatever
 * prefix was copied; and the throwing ReadBytes built on the partial one. The region walk queries
 * pages from a clamped start and keeps committed ranges that are neither no-access nor guard
 * pages.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using TorraLix.Memory.Native;
using TorraLix.Memory.Processes;

namespace TorraLix.Memory.Reading;

public sealed class ProcessMemoryReader : IDisposable
{
    /// <summary>Skip the null page and very low pseudo-addresses.</summary>
    private const long MinPlausibleBaseAddress = 0x10000L;

    /// <summary>
    /// Upper bound on addresses the region walk will visit.
    /// </summary>
    private const long MaxPlausibleBaseAddress = 0x7FF0_0000_0000L;

    private const uint MemCommit = 0x1000;
    private const uint PageNoAccess = 0x01;
    private const uint PageGuard = 0x0100;

    /// <summary>
    /// Owned by this reader and released in Dispose.
    /// </summary>
    private readonly SafeProcessHandle processHandle;

    private ProcessMemoryReader(ProcessInfo process, SafeProcessHandle handle)
    {
        Process = process;
        processHandle = handle;
    }

    public ProcessInfo Process { get; }

    public static ProcessMemoryReader Attach(ProcessInfo process)
    {
        SafeProcessHandle handle = MemoryNative.OpenProcess(
            ProcessAccessFlags.QueryInformation | ProcessAccessFlags.VmRead,
            false,
            process.ProcessId);

        // The parameterless Win32Exception takes the last Win32 error that OpenProcess set.
        if (handle.IsInvalid)
        {
            throw new Win32Exception();
        }

        return new ProcessMemoryReader(process, handle);
    }

    public bool TryRead(nint address, Span<byte> destination)
    {
        // An empty span counts as a full read without calling the native function.
        if (destination.IsEmpty)
        {
            return true;
        }

        bool ok = MemoryNative.ReadProcessMemory(
            processHandle,
            address,
            ref MemoryMarshal.GetReference(destination),
            (nuint)destination.Length,
            out nuint bytesRead);

        // A read that copied fewer bytes than asked for still counts as a failure.
        return ok && bytesRead == (nuint)destination.Length;
    }

    public bool TryRead<T>(nint address, out T value) where T : unmanaged
    {
        Unsafe.SkipInit(out value);
        // Views the value's own storage as a byte span, so the read fills it in place.
        if (TryRead(address, MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1))))
        {
            return true;
        }

        // A failed read may have written part of the value, so it is reset.
        value = default;
        return false;
    }

    public byte[] ReadBytes(nint address, int length)
    {
        // Throws only when no bytes at all came back. A partial read returns a shorter array, and
        // a length of zero or less returns an empty array.
        if (!TryReadBytesPartial(address, length, out byte[] bytes, out int errorCode))
        {
            throw new Win32Exception(errorCode);
        }

        return bytes;
    }

    /// <summary>
    /// Reads <paramref name="length"/> bytes from an address that must be readable for the entire range.
    /// </summary>
    public bool TryReadBytesExact(nint address, int length, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        if (length <= 0)
        {
            // Zero length succeeds with an empty array; a negative length fails.
            return length == 0;
        }

        byte[] buffer = new byte[length];
        bool ok = MemoryNative.ReadProcessMemory(
            processHandle,
            address,
            buffer,
            (nuint)buffer.Length,
            out nuint bytesRead);

        if (!ok || bytesRead != (nuint)length)
        {
            return false;
        }

        bytes = buffer;
        return true;
    }

    /// <summary>
    /// Reads as much as possible from a range that may cross into GP or invalid memory.
    /// </summary>
    public bool TryReadBytesPartial(nint address, int length, out byte[] bytes, out int errorCode)
    {
        bytes = Array.Empty<byte>();
        errorCode = 0;

        if (length <= 0)
        {
            return true;
        }

        byte[] buffer = new byte[length];
        bool ok = MemoryNative.ReadProcessMemory(
            processHandle,
            address,
            buffer,
            (nuint)buffer.Length,
            out nuint bytesRead);

        if (!ok)
        {
            // Even on failure some bytes may have been copied; in that case the prefix is returned
            // with success and the error code is still reported.
            errorCode = Marshal.GetLastWin32Error();
            if (bytesRead > 0)
            {
                bytes = buffer.AsSpan(0, (int)bytesRead).ToArray();
                return true;
            }

            return false;
        }

        // The buffer is returned as is only when it was filled; otherwise a trimmed copy is made.
        bytes = bytesRead == (nuint)buffer.Length
            ? buffer
            : buffer.AsSpan(0, (int)bytesRead).ToArray();
        return true;
    }

    public IReadOnlyList<MemoryRegionInfo> EnumerateReadableRegions()
        => EnumerateReadableRegions(0L, long.MaxValue);

    public IReadOnlyList<MemoryRegionInfo> EnumerateReadableRegions(long startAddress, long endAddress)
        => EnumerateReadableRegions(processHandle, startAddress, endAddress);

    /// <summary>
    /// The region walk over any handle with query rights; NativeProcessMemory uses it for raw handles.
    /// </summary>
    internal static IReadOnlyList<MemoryRegionInfo> EnumerateReadableRegions(SafeProcessHandle processHandle, long startAddress, long endAddress)
    {
        var regions = new List<MemoryRegionInfo>();

        // Clamps the range so the null page and addresses at or above the upper bound are never
        // queried.
        long start = Math.Max(MinPlausibleBaseAddress, startAddress);
        long end = Math.Min(MaxPlausibleBaseAddress, endAddress);

        long address = start;
        nuint memoryInformationLength = (nuint)Marshal.SizeOf<MemoryBasicInformation64>();
        // Distance to skip past an address the query could not describe.
        const long fallbackRegionStep = 0x100000;

        while (address > 0 && address < end)
        {
            nuint queryResult = MemoryNative.VirtualQueryEx(
                processHandle,
                (nint)address,
                out MemoryBasicInformation64 info,
                memoryInformationLength);

            if (queryResult == 0)
            {
                address += fallbackRegionStep;
                continue;
            }

            // A region can start before end but run past it; it is kept whole, not trimmed.
            if (IsReadableCommitted(info) && info.BaseAddress.ToInt64() < end)
            {
                regions.Add(new MemoryRegionInfo(
                    info.BaseAddress,
                    info.RegionSize,
                    info.State,
                    info.Protect,
                    info.Type));
            }

            long regionStart = info.BaseAddress.ToInt64();
            long regionCheckedLength = checked((long)info.RegionSize);
            // Moves to the end of the region, but always at least one page ahead. Example: address
            // 0x10000 in a region based at 0x10000 of size 0x20000 gives next 0x30000.
            long next = Math.Max(
                address + 0x1000L,
                regionStart + regionCheckedLength);

            // Stops if the step wrapped around instead of moving forward.
            if (next <= address)
            {
                break;
            }

            address = next;
        }

        return regions;
    }

    public void Dispose()
    {
        processHandle.Dispose();
    }

    private static bool IsReadableCommitted(MemoryBasicInformation64 info)
    {
        if (info.State != MemCommit)
        {
            return false;
        }

        // Regions marked no-access or guard are skipped, since reading them fails or disturbs the
        // guard.
        if ((info.Protect & PageNoAccess) != 0 || (info.Protect & PageGuard) != 0)
        {
            return false;
        }

        return info.RegionSize > nuint.Zero;
    }
}
