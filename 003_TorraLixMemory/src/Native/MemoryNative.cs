using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TorraLix.Memory.Native;

/// <summary>
/// The kernel32 calls the reader needs. On Linux the library is the stand-in built from stubs/kernel32.
/// </summary>
internal static class MemoryNative
{
    [DllImport("kernel32", SetLastError = true)]
    public static extern SafeProcessHandle OpenProcess(ProcessAccessFlags desiredAccess, bool inheritHandle, int processId);

    [DllImport("kernel32", SetLastError = true)]
    public static extern bool ReadProcessMemory(SafeProcessHandle process, nint baseAddress, ref byte buffer, nuint size, out nuint bytesRead);

    [DllImport("kernel32", SetLastError = true)]
    public static extern bool ReadProcessMemory(SafeProcessHandle process, nint baseAddress, [Out] byte[] buffer, nuint size, out nuint bytesRead);

    /// <summary>Returns the size written, or 0 on failure.</summary>
    [DllImport("kernel32", SetLastError = true)]
    public static extern nuint VirtualQueryEx(SafeProcessHandle process, nint address, out MemoryBasicInformation64 info, nuint length);
}

/// <summary>
/// Win32 MEMORY_BASIC_INFORMATION64, 48 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct MemoryBasicInformation64
{
    public IntPtr BaseAddress;
    public IntPtr AllocationBase;
    public uint AllocationProtect;
    private uint alignment1;
    public nuint RegionSize;
    public uint State;
    public uint Protect;
    public uint Type;
    private uint alignment2;
}

[Flags]
internal enum ProcessAccessFlags : uint
{
    VmRead = 0x0010,
    QueryInformation = 0x0400,
}
