using TorraLix.Memory.Processes;

/// <summary>
/// The attached process as payloads show it: the base address goes out as hex text, never as nint.
/// </summary>
internal sealed record ProcessDto(int Pid, string Name, string BaseAddress, int ModuleSize)
{
    public static ProcessDto From(ProcessInfo process)
        => new(process.ProcessId, process.Name, $"0x{(long)process.BaseAddress:X}", process.ModuleSize);
}

/// <summary>
/// One ordered local player's position for the motion feed; Slot is 1-based.
/// </summary>
internal sealed record MotionPlayerDto(int Slot, double GridX, double GridY, double WorldX, double WorldY, double WorldZ);

/// <summary>
/// One skill of a player's actor skill bar. Verified stays false until a second source confirms
/// the slot; Source names where the id was read.
/// </summary>
internal sealed record PartySkillDto(int Slot, string InternalId, string Name, bool Verified, string Confidence, string Source, string Note);
