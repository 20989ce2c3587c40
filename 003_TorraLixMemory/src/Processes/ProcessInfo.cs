using System.Diagnostics;

namespace TorraLix.Memory.Processes;

/// <summary>
/// A process and its main module: BaseAddress and ModuleSize cover the game's image.
/// </summary>
public sealed record ProcessInfo(int ProcessId, string Name, nint BaseAddress, int ModuleSize)
{
    /// <summary>
    /// Throws ArgumentException when no process has that id; reading its main module can throw
    /// Win32Exception, and a process without one gives InvalidOperationException.
    /// </summary>
    public static ProcessInfo FromProcessId(int processId)
    {
        using Process process = Process.GetProcessById(processId);
        ProcessModule module = process.MainModule
            ?? throw new InvalidOperationException($"process {processId} has no main module");
        return new ProcessInfo(process.Id, process.ProcessName, module.BaseAddress, module.ModuleMemorySize);
    }
}
